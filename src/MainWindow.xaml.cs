/*
 * Runs a desktop lyrics window that a browser page drives through a small HTTP server on the
 * loopback address. HandleAsync routes each request by path: some routes forward to
 * LocalMusicRuntime, some proxy allowlisted remote music endpoints or audio streams, and the rest
 * read or change window state through the Dispatcher. Lyric updates arrive on /state and pass
 * through ApplyState and AnimateTo, which keep at most one queued state while a transition runs. A
 * session id claimed on /session gates /state, /commands and /restore, and must be re-claimed at
 * least every four seconds or a one-second watchdog drops it and hides the window. Button clicks
 * queue commands for the page to poll, and window size, mode and lock are saved to a JSON settings
 * file.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace LemonLyrics;

public partial class MainWindow
{
    /// <summary>
    /// Exact-host allowlist for /music/fetch, compared case-insensitively; a URL passes only if it
    /// is https and its host equals one of these entries.
    /// </summary>
    private static readonly HashSet<string> MusicHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "c.y.qq.com", "u.y.qq.com", "search.kuwo.cn", "antiserver.kuwo.cn", "music.163.com",
        "interface.music.163.com", "music-api.gdstudio.xyz", "songsearch.kugou.com", "m.kugou.com",
        "wwwapi.kugou.com", "trackercdn.kugou.com"
    };
    /// <summary>
    /// Suffix allowlist for /music/resource and for every redirect hop in SendMusicResourceAsync. A
    /// host matches if it equals a suffix without its leading dot or ends with the whole suffix, so
    /// "x.163.com" and "163.com" pass while "a163.com" does not, because the dot is part of the
    /// suffix.
    /// </summary>
    private static readonly string[] MusicResourceHostSuffixes =
    {
        ".qq.com", ".qqmusic.qq.com", ".gtimg.cn", ".qpic.cn", ".163.com", ".126.net",
        ".kuwo.cn", ".kuwo.com", ".kugou.com", ".kgimg.com", ".kugou.net", ".gdstudio.xyz"
    };
    /// <summary>
    /// Shared client for JSON and text lookups with an 8-second timeout and the handler's default
    /// redirect following; static so every request reuses it.
    /// </summary>
    private static readonly HttpClient MusicHttp = new(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.All }) { Timeout = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// Redirects are off so each hop can be checked before it is followed; the 10-minute timeout
    /// leaves room for whole audio files to stream through.
    /// </summary>
    private static readonly HttpClient MusicResourceHttp = new(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.All, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(10) };
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _shutdown = new();
    private readonly LocalMusicRuntime _musicRuntime = new();
    /// <summary>
    /// Maps a random hex id to an upstream audio URI and its UTC expiry; /music/resolve adds
    /// entries and /music/stream reads them, so the page only ever sees loopback stream links.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (Uri Uri, DateTime Expires)> _resolvedMusic = new();
    private readonly Forms.NotifyIcon _tray;
    private readonly Forms.ToolStripMenuItem _minimalMenuItem;
    /// <summary>
    /// Filled by the playback buttons and drained by /commands; both sides lock the queue itself so
    /// a drain and an enqueue never interleave.
    /// </summary>
    private readonly Queue<string> _commands = new();
    private readonly string _settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LemonLyrics", "settings.json");
    /// <summary>
    /// The state the three lyric lines currently show; it stays null until the first state, which
    /// makes AnimateTo place text without animating, and is replaced only when a transition
    /// completes.
    /// </summary>
    private LyricsState? _displayedState;
    /// <summary>
    /// Last width used in full mode, restored when leaving minimal mode; 840 holds until settings
    /// or a resize replace it.
    /// </summary>
    private double _fullWidth = 840;
    private bool _minimal;
    private bool _locked;
    private bool _animating;
    /// <summary>
    /// The state the running transition moves towards, used to drop repeat reports of the same line
    /// while animating.
    /// </summary>
    private LyricsState? _animationTarget;
    /// <summary>
    /// Only the newest state reported during a transition is kept; each later report overwrites an
    /// earlier queued one.
    /// </summary>
    private LyricsState? _queuedState;
    /// <summary>
    /// Refreshed only by ClaimSession; the watchdog and ClaimSession treat a session as live while
    /// this is at most four seconds old.
    /// </summary>
    private DateTime _lastSessionHeartbeat = DateTime.MinValue;
    private string _managedSessionId = "";
    /// <summary>
    /// While false, IsSessionOwner accepts every request whatever its session header.
    /// </summary>
    private bool _hasManagedSession;
    private readonly DispatcherTimer _sessionWatchdog;

    /// <summary>
    /// Used only by SetLocked to read the extended window style before changing it.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    private static extern int GetWindowLong(nint hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

    /// <summary>
    /// The tray is built before any handler can run, since the menu, /exit and Closed all use
    /// _tray. Settings are restored on Loaded before the server starts, and Closing saves them
    /// before Closed cancels the listener loop and disposes the runtime and tray.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        (_tray, _minimalMenuItem) = BuildTray();
        _sessionWatchdog = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _sessionWatchdog.Tick += (_, _) => CheckManagedSession();
        _sessionWatchdog.Start();

        Loaded += async (_, _) =>
        {
            RestoreSettings();
            // The readiness task is started without waiting on it, so server startup is not held
            // back by it.
            _ = _musicRuntime.IsReadyAsync();
            // StartServerAsync loops until shutdown, so this handler stays pending for the life of
            // the window.
            await StartServerAsync();
        };
        Closing += (_, _) => SaveSettings();
        Closed += (_, _) =>
        {
            // Cancelling before closing the listener makes the exception from the pending
            // GetContextAsync match the shutdown filter in StartServerAsync and be ignored.
            _shutdown.Cancel();
            _listener.Close();
            _musicRuntime.Dispose();
            _tray.Dispose();
        };
        MouseEnter += (_, _) => SetChromeOpacity(true);
        MouseLeave += (_, _) => SetChromeOpacity(false);
    }

    /// <summary>
    /// Tray menu events arrive from the WinForms side, so each handler goes through
    /// Dispatcher.Invoke to touch the WPF window. The minimal-mode item is returned with the icon
    /// so ToggleMinimal can flip its text. Exit hides the icon before closing so it does not remain
    /// in the notification area.
    /// </summary>
    private (Forms.NotifyIcon Tray, Forms.ToolStripMenuItem MinimalItem) BuildTray()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("显示歌词", null, (_, _) => Dispatcher.Invoke(ShowLyrics));
        var minimalItem = new Forms.ToolStripMenuItem("进入纯净模式");
        minimalItem.Click += (_, _) => Dispatcher.Invoke(ToggleMinimal);
        menu.Items.Add(minimalItem);
        menu.Items.Add("解除锁定", null, (_, _) => Dispatcher.Invoke(() => SetLocked(false)));
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("退出", null, (_, _) => Dispatcher.Invoke(() =>
        {
            _tray.Visible = false;
            Close();
            System.Windows.Application.Current.Shutdown();
        }));

        // Use the real app icon instead of the default Winforms rectangle glyph.
        var appIcon = Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? "") ?? Drawing.SystemIcons.Information;
        var tray = new Forms.NotifyIcon
        { Text = "柠檬音乐桌面歌词", Icon = appIcon, ContextMenuStrip = menu, Visible = true };
        tray.DoubleClick += (_, _) => Dispatcher.Invoke(ShowLyrics);
        return (tray, minimalItem);
    }

    /// <summary>
    /// Binds the fixed loopback prefix and accepts requests in a loop. Each HandleAsync is started
    /// without awaiting, so a slow upstream call never blocks the next accept and requests run
    /// interleaved. Errors during shutdown are ignored by the filter; any other failure, such as
    /// the prefix being unavailable, is shown in the current-lyric line.
    /// </summary>
    private async Task StartServerAsync()
    {
        try
        {
            _listener.Prefixes.Add("http://127.0.0.1:17865/");
            _listener.Start();
            while (!_shutdown.IsCancellationRequested)
                _ = HandleAsync(await _listener.GetContextAsync());
        }
        catch when (_shutdown.IsCancellationRequested) { }
        catch (Exception error) { CurrentLyric.Text = "本地连接启动失败：" + error.Message; }
    }

    /// <summary>
    /// Routes one request by path in a fixed order, and the first matching branch writes and closes
    /// the response. Browser requests from unlisted origins are refused before any CORS header is
    /// set, preflights are answered before routing, and unknown paths get a bare 404. Any exception
    /// becomes a 500 JSON error carrying the message.
    /// </summary>
    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        var origin = request.Headers["Origin"];
        // A request with no Origin header, such as one from a non-browser client, is allowed; only
        // a present origin that fails the check is refused.
        if (!string.IsNullOrWhiteSpace(origin) && !IsAllowedWebOrigin(origin))
        {
            response.StatusCode = (int)HttpStatusCode.Forbidden;
            response.Close();
            return;
        }

        // The origin can be echoed because it has just passed IsAllowedWebOrigin; without one, the
        // fixed web-player origin is sent.
        response.Headers["Access-Control-Allow-Origin"] = string.IsNullOrWhiteSpace(origin) ? "https://web-player.example" : origin;
        response.Headers["Access-Control-Allow-Methods"] = "GET,POST,OPTIONS";
        response.Headers["Access-Control-Allow-Headers"] = "Content-Type,X-Lemon-Session,X-Lemon-Upload-Meta";
        // Lets a preflight from a public page reach this loopback server in browsers that ask for
        // private-network permission.
        response.Headers["Access-Control-Allow-Private-Network"] = "true";
        // Preflights are answered here with 204 and skip routing and session checks.
        if (request.HttpMethod == "OPTIONS")
        {
            response.StatusCode = (int)HttpStatusCode.NoContent;
            response.Close();
            return;
        }

        try
        {
            // The runtime-prefixed flags all repeat one readiness result, while the plain crypto
            // flags are reported as true without any check.
            if (request.Url?.AbsolutePath == "/health")
            {
                var runtimeReady = await _musicRuntime.IsReadyAsync();
                await WriteJsonAsync(response, new
                {
                    ok = true,
                    version = LocalMusicRuntime.Version,
                    netease = true,
                    md5 = true,
                    aes = true,
                    rsa = true,
                    system = runtimeReady,
                    runtime = runtimeReady,
                    runtimeMd5 = runtimeReady,
                    runtimeAes = runtimeReady,
                    runtimeRsa = runtimeReady,
                    runtimeNetease = runtimeReady,
                    runtimeProviders = runtimeReady,
                    platform = "pc"
                });
                return;
            }

            // Must be matched before the general /netease/ prefix, which would read the body as
            // text. The metadata header is required, and the raw body stream is passed on with its
            // declared length.
            if (request.Url?.AbsolutePath == "/netease/cloud/upload/local" && request.HttpMethod == "POST")
            {
                var metadata = request.Headers["X-Lemon-Upload-Meta"]?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(metadata))
                {
                    response.StatusCode = (int)HttpStatusCode.BadRequest;
                    await WriteJsonAsync(response, new { ok = false, error = "缺少本地歌曲信息" });
                    return;
                }

                using var runtimeResponse = await _musicRuntime.NeteaseUploadLocalAsync(
                    request.InputStream,
                    request.ContentLength64,
                    metadata);
                await CopyRuntimeResponseAsync(response, runtimeResponse);
                return;
            }

            // Any other /netease/ path is forwarded with its method, path and query, plus the body
            // text for POST; the runtime's status, content type and bytes are copied back
            // unchanged.
            if (request.Url?.AbsolutePath.StartsWith("/netease/", StringComparison.Ordinal) == true)
            {
                string? body = null;
                if (request.HttpMethod == "POST")
                {
                    using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
                    body = await reader.ReadToEndAsync();
                }
                using var runtimeResponse = await _musicRuntime.NeteaseAsync(
                    new HttpMethod(request.HttpMethod),
                    request.Url.PathAndQuery,
                    body);
                await CopyRuntimeResponseAsync(response, runtimeResponse);
                return;
            }

            if (request.Url?.AbsolutePath == "/music/providers")
            {
                // A missing source becomes "all"; the value is trimmed and lowercased before it
                // reaches the runtime.
                var source = request.QueryString["source"]?.Trim().ToLowerInvariant() ?? "all";
                using var runtimeResponse = await _musicRuntime.GetProvidersAsync(source);
                await CopyRuntimeResponseAsync(response, runtimeResponse);
                return;
            }

            // A failed runtime reply is passed through with its own status and body. On success
            // the returned url must be absolute http or https, or the page gets a 502. A valid URL
            // is stored under a random id and the page receives a loopback stream link, with the
            // upstream address kept alongside as sourceAudioUrl.
            if (request.Url?.AbsolutePath == "/music/resolve" && request.HttpMethod == "POST")
            {
                using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
                var body = await reader.ReadToEndAsync();
                using var runtimeResponse = await _musicRuntime.ResolveAsync(body);
                var contentText = await runtimeResponse.Content.ReadAsStringAsync();
                if (!runtimeResponse.IsSuccessStatusCode)
                {
                    response.StatusCode = (int)runtimeResponse.StatusCode;
                    await WriteRawJsonAsync(response, contentText);
                    return;
                }

                using var document = JsonDocument.Parse(contentText);
                var root = document.RootElement;
                var audioUrl = root.TryGetProperty("url", out var audioUrlElement)
                    ? audioUrlElement.GetString()
                    : null;
                if (!Uri.TryCreate(audioUrl, UriKind.Absolute, out var audioUri) ||
                    (audioUri.Scheme != Uri.UriSchemeHttps && audioUri.Scheme != Uri.UriSchemeHttp))
                {
                    response.StatusCode = 502;
                    await WriteJsonAsync(response, new { ok = false, error = "The local provider returned an invalid audio URL" });
                    return;
                }

                // 18 random bytes give a 36-character hex id that is hard to guess; the entry
                // expires three hours later.
                var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(18));
                _resolvedMusic[id] = (audioUri, DateTime.UtcNow.AddHours(3));
                // Expired entries are only swept when a new one is added, so stale ones can remain
                // until the next resolve or until their id is requested.
                PruneResolvedMusic();
                await WriteJsonAsync(response, new
                {
                    ok = true,
                    audioUrl = $"http://127.0.0.1:17865/music/stream?id={id}",
                    sourceAudioUrl = audioUri.ToString(),
                    quality = root.TryGetProperty("quality", out var quality) ? quality.GetString() : "128k",
                    providerId = root.TryGetProperty("providerId", out var providerId) ? providerId.GetString() : "auto",
                    providerName = root.TryGetProperty("providerName", out var providerName)
                        ? providerName.GetString()
                        : "Local provider",
                    routed = true
                });
                return;
            }

            if (request.Url?.AbsolutePath == "/music/stream")
            {
                var id = request.QueryString["id"]?.Trim() ?? "";
                // Covers both an unknown id and an expired one; the removal only matters in the
                // expired case, since removing an unknown id does nothing.
                if (!_resolvedMusic.TryGetValue(id, out var item) || item.Expires <= DateTime.UtcNow)
                {
                    _resolvedMusic.TryRemove(id, out _);
                    response.StatusCode = 404;
                    await WriteJsonAsync(response, new { ok = false, error = "This local audio link has expired" });
                    return;
                }

                // Range and redirects are handled inside StreamResolvedMusicAsync.
                await StreamResolvedMusicAsync(request, response, item.Uri);
                return;
            }

            if (request.Url?.AbsolutePath == "/music/fetch" && request.HttpMethod == "POST")
            {
                using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
                var body = await reader.ReadToEndAsync();
                // A body that is not valid JSON throws here and reaches the 500 handler.
                using var document = JsonDocument.Parse(body);
                var url = document.RootElement.TryGetProperty("url", out var urlElement) ? urlElement.GetString() : null;
                // Only https URLs whose host exactly matches MusicHosts pass; a subdomain of a
                // listed host is refused.
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
                    uri.Scheme != Uri.UriSchemeHttps ||
                    !MusicHosts.Contains(uri.Host))
                {
                    response.StatusCode = 400;
                    await WriteJsonAsync(response, new { ok = false, error = "不允许访问该音乐接口" });
                    return;
                }
                var remote = await FetchMusicJsonAsync(uri);
                // The remote body is returned as a JSON string in data, not parsed, so the page
                // must parse it itself.
                await WriteJsonAsync(response, new { ok = true, data = remote });
                return;
            }

            if (request.Url?.AbsolutePath == "/music/kugou/resolve")
            {
                var hash = request.QueryString["hash"]?.Trim() ?? "";
                // The hash must be exactly 32 hex characters, so
                // "0123456789abcdef0123456789ABCDEF" passes and a 31-character or non-hex value
                // gets 400.
                if (!Regex.IsMatch(hash, "^[A-Fa-f0-9]{32}$"))
                {
                    response.StatusCode = 400;
                    await WriteJsonAsync(response, new { ok = false, error = "无效的酷狗歌曲标识" });
                    return;
                }

                var resolved = await ResolveKugouAsync(hash);
                if (resolved is null)
                {
                    response.StatusCode = 404;
                    await WriteJsonAsync(response, new { ok = false, error = "酷狗没有返回可播放地址" });
                    return;
                }

                await WriteJsonAsync(response, new
                {
                    ok = true,
                    url = resolved.Value.Url,
                    quality = resolved.Value.Quality
                });
                return;
            }

            if (request.Url?.AbsolutePath == "/music/lyric")
            {
                var source = request.QueryString["source"]?.Trim() ?? "";
                var id = request.QueryString["id"]?.Trim() ?? "";
                // A null result means the source is unknown or the id failed its check, so it maps
                // to 400; an empty lyric is still a success.
                var lyric = await FetchLyricsAsync(source, id);
                if (lyric is null)
                {
                    response.StatusCode = 400;
                    await WriteJsonAsync(response, new { ok = false, error = "当前歌曲缺少歌词查询信息" });
                    return;
                }

                await WriteJsonAsync(response, new { ok = true, lrc = lyric.Value.Lrc, tlyric = lyric.Value.Tlyric });
                return;
            }

            if (request.Url?.AbsolutePath == "/music/resource" && request.HttpMethod == "POST")
            {
                using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
                var body = await reader.ReadToEndAsync();
                using var document = JsonDocument.Parse(body);
                var url = document.RootElement.TryGetProperty("url", out var urlElement) ? urlElement.GetString() : null;
                // Only the first URL is checked here; SendMusicResourceAsync checks each redirect
                // target again.
                if (!Uri.TryCreate(url, UriKind.Absolute, out var mediaUri) || !IsAllowedMusicResource(mediaUri))
                {
                    response.StatusCode = 400;
                    await WriteJsonAsync(response, new { ok = false, error = "不允许读取该音乐资源" });
                    return;
                }
                await StreamMusicResourceAsync(response, mediaUri);
                return;
            }

            // Unlike /restore, this route needs no session ownership.
            if (request.Url?.AbsolutePath == "/show")
            {
                await Dispatcher.InvokeAsync(RestoreFullUi);
                await WriteJsonAsync(response, new { ok = true, minimal = false, locked = false });
                return;
            }

            if (request.Url?.AbsolutePath == "/status")
            {
                // Fields are read on the UI thread so the values come from one consistent moment;
                // before any state, index is -1 and the strings are empty.
                var status = await Dispatcher.InvokeAsync(() => new
                {
                    ok = true,
                    minimal = _minimal,
                    locked = _locked,
                    trackKey = _displayedState?.TrackKey ?? "",
                    index = _displayedState?.Index ?? -1,
                    current = _displayedState?.Current ?? ""
                });
                await WriteJsonAsync(response, status);
                return;
            }

            // Same effect as /show, but refused with 409 for anyone other than the current session
            // owner.
            if (request.Url?.AbsolutePath == "/restore" && request.HttpMethod == "POST")
            {
                if (!IsSessionOwner(request))
                {
                    response.StatusCode = 409;
                    await WriteJsonAsync(response, new { ok = false, ownerMismatch = true });
                    return;
                }
                await Dispatcher.InvokeAsync(RestoreFullUi);
                await WriteJsonAsync(response, new { ok = true, minimal = false, locked = false });
                return;
            }

            if (request.Url?.AbsolutePath == "/session" && request.HttpMethod == "POST")
            {
                // A blank or missing session header is refused before any claim is attempted.
                var sessionId = request.Headers["X-Lemon-Session"]?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(sessionId))
                {
                    response.StatusCode = 400;
                    await WriteJsonAsync(response, new { ok = false });
                    return;
                }

                // ClaimSession runs on the UI thread so its three session fields change together
                // with the watchdog's reads.
                var claimed = await Dispatcher.InvokeAsync(() => ClaimSession(sessionId));
                if (!claimed)
                {
                    response.StatusCode = 409;
                    await WriteJsonAsync(response, new { ok = false, ownerMismatch = true });
                    return;
                }
                await WriteJsonAsync(response, new { ok = true });
                return;
            }

            if (request.Url?.AbsolutePath == "/exit" && request.HttpMethod == "POST")
            {
                // The reply is written first, because closing the window closes the listener and
                // shuts the application down.
                await WriteJsonAsync(response, new { ok = true });
                await Dispatcher.InvokeAsync(() =>
                {
                    _tray.Visible = false;
                    Close();
                    System.Windows.Application.Current.Shutdown();
                });
                return;
            }

            if (request.Url?.AbsolutePath == "/state" && request.HttpMethod == "POST")
            {
                // Lyric updates are refused with 409 for any caller other than the session owner.
                if (!IsSessionOwner(request))
                {
                    response.StatusCode = 409;
                    await WriteJsonAsync(response, new { ok = false, ownerMismatch = true });
                    return;
                }
                using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
                var body = await reader.ReadToEndAsync();
                // Property names match case-insensitively; a body of JSON null gives a null state,
                // which is acknowledged without any change, while malformed JSON throws into the
                // 500 handler.
                var state = JsonSerializer.Deserialize<LyricsState>(body,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (state is not null)
                    await Dispatcher.InvokeAsync(() => ApplyState(state));
                await WriteJsonAsync(response, new { ok = true });
                return;
            }

            if (request.Url?.AbsolutePath == "/commands")
            {
                if (!IsSessionOwner(request))
                {
                    response.StatusCode = 409;
                    await WriteJsonAsync(response, new { ok = false, ownerMismatch = true });
                    return;
                }
                string[] commands;
                // Copy and clear happen under one lock, so each queued command is delivered to
                // exactly one poll.
                lock (_commands) { commands = _commands.ToArray(); _commands.Clear(); }
                await WriteJsonAsync(response, new { ok = true, commands });
                return;
            }

            // Unmatched paths get 404 with no body.
            response.StatusCode = 404;
            response.Close();
        }
        catch (Exception error)
        {
            // A stream that fails after its headers were sent can no longer take a status, so
            // its response is aborted instead.
            try
            {
                response.StatusCode = 500;
                await WriteJsonAsync(response, new { ok = false, error = error.Message });
            }
            catch { response.Abort(); }
        }
    }

    /// <summary>
    /// Asks the remote play-info endpoint for a playable link and returns null on a non-success
    /// status, a missing or blank url, or a url that is not absolute https. Invalid JSON throws and
    /// becomes a 500 at the caller.
    /// </summary>
    private static async Task<(string Url, string Quality)?> ResolveKugouAsync(string hash)
    {
        var endpoint = "https://m.kugou.com/app/i/getSongInfo.php?cmd=playInfo&hash=" +
                       Uri.EscapeDataString(hash) + "&from=mkugou";
        using var message = new HttpRequestMessage(HttpMethod.Get, endpoint);
        message.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 LemonLyrics/1.3.0");
        message.Headers.Referrer = new Uri("https://m.kugou.com/");
        using var remote = await MusicHttp.SendAsync(message);
        if (!remote.IsSuccessStatusCode) return null;

        using var document = JsonDocument.Parse(await remote.Content.ReadAsStringAsync());
        var root = document.RootElement;
        if (!root.TryGetProperty("url", out var urlElement)) return null;
        var url = urlElement.GetString();
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps) return null;

        // A missing or non-integer bitRate counts as 128.
        var bitRate = root.TryGetProperty("bitRate", out var bitRateElement) && bitRateElement.TryGetInt32(out var parsedBitRate)
            ? parsedBitRate
            : 128;
        var extension = root.TryGetProperty("extName", out var extensionElement) ? extensionElement.GetString() : "";
        // An extName of flac wins whatever the bit rate; otherwise 320 gives "320k", while 192 or
        // a default 128 gives "128k".
        var quality = string.Equals(extension, "flac", StringComparison.OrdinalIgnoreCase)
            ? "flac"
            : bitRate >= 256 ? "320k" : "128k";
        return (url, quality);
    }

    /// <summary>
    /// Requires https plus a suffix match, so "y.qq.com" passes by ending with ".qq.com", "qq.com"
    /// passes by equalling the trimmed suffix, and "fakeqq.com" fails both tests.
    /// </summary>
    private static bool IsAllowedMusicResource(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttps &&
        MusicResourceHostSuffixes.Any(suffix =>
            uri.Host.Equals(suffix.TrimStart('.'), StringComparison.OrdinalIgnoreCase) ||
            uri.Host.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A non-success status throws before any header is written, so the caller's catch can still
    /// send a 500. The upstream content type is copied, defaulting to octet-stream, along with the
    /// length when it is known.
    /// </summary>
    private static async Task StreamMusicResourceAsync(HttpListenerResponse response, Uri uri)
    {
        using var remote = await SendMusicResourceAsync(uri);

        if (!remote.IsSuccessStatusCode)
            throw new HttpRequestException($"音乐资源读取失败 ({(int)remote.StatusCode})");

        response.ContentType = remote.Content.Headers.ContentType?.ToString() ?? "application/octet-stream";
        if (remote.Content.Headers.ContentLength is { } length)
            response.ContentLength64 = length;

        await using var input = await remote.Content.ReadAsStreamAsync();
        await input.CopyToAsync(response.OutputStream);
        response.Close();
    }

    /// <summary>
    /// Follows redirects by hand so every hop is checked against IsAllowedMusicResource. The loop
    /// allows the first request plus five redirects, and a sixth redirect ends in the throw below.
    /// The returned response is not disposed here, so the caller owns it.
    /// </summary>
    private static async Task<HttpResponseMessage> SendMusicResourceAsync(Uri uri)
    {
        const int maxRedirects = 5;
        for (var redirect = 0; redirect <= maxRedirects; redirect += 1)
        {
            if (!IsAllowedMusicResource(uri))
                throw new InvalidOperationException("音乐资源跳转到了未授权域名");

            using var message = new HttpRequestMessage(HttpMethod.Get, uri);
            message.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 LemonLyrics/1.3.0");
            // The Referer comes from host substrings checked in order, kugou first, then 163 or
            // 126.net, then qq or gtimg; any other allowed host gets the last default.
            message.Headers.Referrer = new Uri(uri.Host.Contains("kugou", StringComparison.OrdinalIgnoreCase)
                ? "https://www.kugou.com/"
                : uri.Host.Contains("163", StringComparison.OrdinalIgnoreCase) || uri.Host.Contains("126.net", StringComparison.OrdinalIgnoreCase)
                    ? "https://music.163.com/"
                    : uri.Host.Contains("qq", StringComparison.OrdinalIgnoreCase) || uri.Host.Contains("gtimg", StringComparison.OrdinalIgnoreCase)
                        ? "https://y.qq.com/"
                        : "https://www.kuwo.cn/");

            // Headers-only completion lets large audio bodies stream instead of being buffered in
            // memory.
            var remote = await MusicResourceHttp.SendAsync(message, HttpCompletionOption.ResponseHeadersRead);
            var status = (int)remote.StatusCode;
            if (status is >= 300 and < 400 && remote.Headers.Location is not null)
            {
                // A relative Location is resolved against the current hop's URI.
                uri = remote.Headers.Location.IsAbsoluteUri
                    ? remote.Headers.Location
                    : new Uri(uri, remote.Headers.Location);
                // Each redirect response is disposed before the next hop, since only the final
                // response is handed back.
                remote.Dispose();
                continue;
            }
            return remote;
        }
        throw new HttpRequestException("音乐资源重定向次数过多");
    }

    /// <summary>
    /// Fetches lyrics per source code and returns null only for an unknown source or an id that
    /// fails its check. "wy" needs an all-digit id, and "tx", "kg" and "kw" need a non-blank id.
    /// Each branch turns its remote shape into an LRC text plus an optional translation.
    /// </summary>
    private static async Task<(string Lrc, string? Tlyric)?> FetchLyricsAsync(string source, string id)
    {
        if (source == "wy" && Regex.IsMatch(id, "^\\d+$"))
        {
            var json = await FetchMusicJsonAsync(new Uri("https://music.163.com/api/song/lyric?id=" +
                                                          Uri.EscapeDataString(id) +
                                                          "&lv=-1&kv=-1&tv=-1"));
            using var document = JsonDocument.Parse(json);
            return (JsonString(document.RootElement, "lrc", "lyric") ?? "",
                    JsonString(document.RootElement, "tlyric", "lyric"));
        }
        if (source == "tx" && !string.IsNullOrWhiteSpace(id))
        {
            // The form content is used only to produce a URL-encoded query string; the request
            // itself is still a GET.
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["songmid"] = id,
                ["format"] = "json",
                ["nobase64"] = "1",
                ["g_tk"] = "5381",
                ["platform"] = "yqq.json",
                ["needNewCode"] = "0"
            });
            var json = await FetchMusicJsonAsync(new Uri("https://c.y.qq.com/lyric/fcgi-bin/fcg_query_lyric_new.fcg?" +
                                                         await form.ReadAsStringAsync()));
            using var document = JsonDocument.Parse(json);
            // Lyric and translation are HTML-decoded, and the translation is read from "trans"
            // first, then "transl".
            return (WebUtility.HtmlDecode(JsonString(document.RootElement, "lyric")) ?? "",
                    WebUtility.HtmlDecode(JsonString(document.RootElement, "trans") ?? JsonString(document.RootElement, "transl")));
        }
        if (source == "kg" && !string.IsNullOrWhiteSpace(id))
        {
            var krc = await FetchMusicTextAsync(new Uri("https://m.kugou.com/app/i/krc.php?cmd=100&hash=" + Uri.EscapeDataString(id) + "&timelength=3600000"));
            // The krc text is used only when it is non-blank and contains '['; otherwise the
            // getdata JSON is tried, first data.lyrics, then a top-level lyrics.
            if (!string.IsNullOrWhiteSpace(krc) && krc.Contains('['))
                return (krc, null);
            var json = await FetchMusicJsonAsync(new Uri("https://www.kugou.com/yy/index.php?r=play/getdata&hash=" + Uri.EscapeDataString(id)));
            using var document = JsonDocument.Parse(json);
            return (JsonString(document.RootElement, "data", "lyrics") ?? JsonString(document.RootElement, "lyrics") ?? "", null);
        }
        if (source == "kw" && !string.IsNullOrWhiteSpace(id))
        {
            // Strips a leading "kw_" in any case, so "KW_123" becomes "123".
            var rid = Regex.Replace(id, "^kw_", "", RegexOptions.IgnoreCase);
            var json = await FetchMusicJsonAsync(new Uri("https://m.kuwo.cn/newh5/singles/songinfoandlrc?musicId=" + Uri.EscapeDataString(rid)));
            using var document = JsonDocument.Parse(json);
            JsonElement lines;
            // The lrclist may sit under data or at the root; with neither present, an empty lyric
            // is returned instead of null.
            if (document.RootElement.TryGetProperty("data", out var data) && data.TryGetProperty("lrclist", out var dataLines))
                lines = dataLines;
            else if (document.RootElement.TryGetProperty("lrclist", out var fallbackLines))
                lines = fallbackLines;
            else
                return ("", null);
            // Each entry becomes one LRC line, so a time of "65.5" with text "hi" gives
            // "[01:05.50]hi"; a non-array lrclist gives an empty lyric.
            var lrc = lines.ValueKind == JsonValueKind.Array
                ? string.Join('\n', lines.EnumerateArray().Select(line =>
                    "[" + FormatLyricTime(JsonString(line, "time") ?? JsonString(line, "timestamp") ?? "0") + "]" +
                    (JsonString(line, "lineLyric") ?? JsonString(line, "lyric") ?? "")))
                : "";
            return (lrc, null);
        }
        return null;
    }

    /// <summary>
    /// Walks the keys in order and returns null as soon as a step is not an object or lacks the
    /// key. A final string is returned as-is and any other kind through ToString, so a number 65.5
    /// comes back as "65.5".
    /// </summary>
    private static string? JsonString(JsonElement element, params string[] path)
    {
        foreach (var key in path)
        {
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(key, out element))
                return null;
        }
        return element.ValueKind == JsonValueKind.String ? element.GetString() : element.ToString();
    }

    /// <summary>
    /// A value that already contains a colon is treated as formatted and returned unchanged.
    /// Otherwise it is read as seconds, so 125.3 gives minutes 2 and remainder 5.3, producing
    /// "02:05.30"; text that cannot be parsed becomes "00:00.00".
    /// </summary>
    private static string FormatLyricTime(string value)
    {
        if (value.Contains(':')) return value;
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)) seconds = 0;
        var minutes = (int)(seconds / 60);
        // Invariant, so the decimal separator is a dot under every culture.
        return string.Create(CultureInfo.InvariantCulture, $"{minutes:00}:{seconds % 60:00.00}");
    }

    /// <summary>
    /// JSON replies may reach 2,000,000 characters, while plain text such as krc keeps the default
    /// 512,000 limit.
    /// </summary>
    private static async Task<string> FetchMusicJsonAsync(Uri uri) => await FetchMusicTextAsync(uri, 2000000);

    /// <summary>
    /// Reads the whole body and only then checks its length, so the limit rejects large replies but
    /// does not stop them downloading. A non-success status throws through EnsureSuccessStatusCode
    /// and reaches the caller's 500 handler. The Referer is chosen by host substring as in
    /// SendMusicResourceAsync, but it matches "163.com" and "qq.com" here.
    /// </summary>
    private static async Task<string> FetchMusicTextAsync(Uri uri, int maxLength = 512000)
    {
        using var message = new HttpRequestMessage(HttpMethod.Get, uri);
        message.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 LemonLyrics/1.3.0");
        message.Headers.Referrer = new Uri(uri.Host.Contains("kugou", StringComparison.OrdinalIgnoreCase)
            ? "https://www.kugou.com/"
            : uri.Host.Contains("163.com", StringComparison.OrdinalIgnoreCase)
                ? "https://music.163.com/"
                : uri.Host.Contains("qq.com", StringComparison.OrdinalIgnoreCase)
                    ? "https://y.qq.com/"
                    : "https://www.kuwo.cn/");
        using var remote = await MusicHttp.SendAsync(message, HttpCompletionOption.ResponseHeadersRead);
        remote.EnsureSuccessStatusCode();
        var text = await remote.Content.ReadAsStringAsync();
        if (text.Length > maxLength) throw new InvalidOperationException("音乐接口响应过大");
        return text;
    }

    private void ApplyState(LyricsState state)
    {
        // Track name and play icon update on every report, even when the lyric line is unchanged
        // and the method returns below.
        TrackName.Text = string.IsNullOrWhiteSpace(state.Artist) ? state.Title : $"{state.Title} · {state.Artist}";
        PlayIcon.Data = System.Windows.Media.Geometry.Parse(state.Paused ? "M4,2 L14,8 L4,14 Z" : "M4,2 L7,2 L7,14 L4,14 Z M11,2 L14,2 L14,14 L11,14 Z");

        // A fresh page load may report an active line after having restored
        // the lyrics window. Always synchronise the first state explicitly.
        // During an animation the displayed state is still the old line, so a report of that
        // line (a seek back) is queued below instead of being dropped here.
        if (!_animating && _displayedState is not null && _displayedState.TrackKey == state.TrackKey &&
            _displayedState.Index == state.Index && _displayedState.Current == state.Current)
            return;

        // During a transition, a report of the line being animated to is dropped; any other report
        // replaces the queued state.
        if (_animating)
        {
            if (_animationTarget is not null && IsSameLyric(_animationTarget, state)) return;
            _queuedState = state;
            return;
        }
        AnimateTo(state);
    }

    /// <summary>
    /// Runs the line-change transition. The old current text moves into the previous slot,
    /// shrinking and fading upwards, the new current grows in from below, and the next line fades
    /// in. Each lyric's RenderTransform must be a TransformGroup holding the transforms looked up
    /// here, or First throws.
    /// </summary>
    private void AnimateTo(LyricsState next)
    {
        if (_displayedState is null)
        {
            // Do not animate from blank defaults to the first lyric. A fresh
            // page load should place the current/next lines immediately.
            _displayedState = next;
            PreviousLyric.Text = next.Previous ?? "";
            CurrentLyric.Text = string.IsNullOrWhiteSpace(next.Current) ? "♪" : next.Current;
            NextLyric.Text = next.Next ?? "";
            return;
        }

        _animating = true;
        _animationTarget = next;
        // The previous slot shows the outgoing current text during the motion and is set to
        // next.Previous only on completion.
        PreviousLyric.Text = CurrentLyric.Text;
        PreviousLyric.Opacity = 1;
        var previousTransform = (TransformGroup)PreviousLyric.RenderTransform;
        var previousScale = previousTransform.Children.OfType<ScaleTransform>().First();
        var previousTranslate = previousTransform.Children.OfType<TranslateTransform>().First();
        previousScale.ScaleX = previousScale.ScaleY = 1;
        previousTranslate.Y = 0;

        CurrentLyric.Text = string.IsNullOrWhiteSpace(next.Current) ? "♪" : next.Current;
        CurrentLyric.Opacity = .42;
        var currentTransform = (TransformGroup)CurrentLyric.RenderTransform;
        var currentScale = currentTransform.Children.OfType<ScaleTransform>().First();
        var currentTranslate = currentTransform.Children.OfType<TranslateTransform>().First();
        currentScale.ScaleX = currentScale.ScaleY = .72;
        currentTranslate.Y = 34;

        NextLyric.Text = next.Next ?? "";
        NextLyric.Opacity = 0;
        var nextTransform = ((TransformGroup)NextLyric.RenderTransform).Children.OfType<TranslateTransform>().First();
        nextTransform.Y = 52;

        // All nine animations share this 430 ms duration and easing, so they move together.
        var duration = TimeSpan.FromMilliseconds(430);
        var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
        Animate(PreviousLyric, OpacityProperty, 1, .45, duration, ease);
        Animate(previousTranslate, TranslateTransform.YProperty, 0, -34, duration, ease);
        Animate(previousScale, ScaleTransform.ScaleXProperty, 1, .72, duration, ease);
        Animate(previousScale, ScaleTransform.ScaleYProperty, 1, .72, duration, ease);

        Animate(CurrentLyric, OpacityProperty, .42, 1, duration, ease);
        Animate(currentTranslate, TranslateTransform.YProperty, 34, 0, duration, ease);
        Animate(currentScale, ScaleTransform.ScaleXProperty, .72, 1, duration, ease);
        Animate(currentScale, ScaleTransform.ScaleYProperty, .72, 1, duration, ease);

        Animate(NextLyric, OpacityProperty, 0, .45, duration, ease);
        // Only this last animation's Completed is watched, which is enough because every animation
        // has the same duration.
        var animation = Animate(nextTransform, TranslateTransform.YProperty, 52, 34, duration, ease);

        var completed = false;
        // The fallback fires at 610 ms in case Completed never arrives, so the transition cannot
        // stay stuck with _animating set.
        var fallback = new DispatcherTimer { Interval = duration + TimeSpan.FromMilliseconds(180) };
        void Complete()
        {
            // Completed and the fallback can both call this, and the flag makes the second call do
            // nothing.
            if (completed) return;
            completed = true;
            fallback.Stop();
            PreviousLyric.Text = next.Previous ?? "";
            _displayedState = next;
            _animating = false;
            _animationTarget = null;
            if (_queuedState is not null)
            {
                var queued = _queuedState;
                _queuedState = null;
                // A queued state that equals the line just shown is discarded; any other starts
                // the next transition at once.
                if (!IsSameLyric(next, queued)) AnimateTo(queued);
            }
        }

        animation.Completed += (_, _) => Complete();
        fallback.Tick += (_, _) => Complete();
        fallback.Start();
    }

    private static bool IsAllowedWebOrigin(string origin)
    {
        if (origin.Equals("https://web-player.example", StringComparison.OrdinalIgnoreCase)) return true;
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri)) return false;
        return uri.Scheme == Uri.UriSchemeHttp &&
               (uri.Host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) &&
               uri.Port == 3000;
    }

    /// <summary>
    /// The animation is returned so AnimateTo can hook Completed on the last one.
    /// </summary>
    private static DoubleAnimation Animate(System.Windows.DependencyObject target, System.Windows.DependencyProperty property, double from, double to, TimeSpan duration, IEasingFunction ease)
    {
        var animation = new DoubleAnimation(from, to, duration) { EasingFunction = ease, FillBehavior = FillBehavior.Stop };
        // StackPanel children are UIElement; lyric transforms are plain
        // Animatable objects. Keep both paths explicit and type-safe.
        if (target is System.Windows.UIElement uiElement)
            uiElement.BeginAnimation(property, animation);
        else if (target is Animatable animatable)
            animatable.BeginAnimation(property, animation);
        else
            throw new InvalidOperationException("Target does not support animation");
        return animation;
    }

    /// <summary>
    /// Track key, index and current text must all match; previous and next text and the pause flag
    /// are ignored.
    /// </summary>
    private static bool IsSameLyric(LyricsState left, LyricsState right) =>
        left.TrackKey == right.TrackKey && left.Index == right.Index && left.Current == right.Current;

    private void ToggleMinimal()
    {
        // The full width is remembered only when leaving full mode at 680 or wider, so a narrow
        // window never becomes the width to restore.
        if (!_minimal && Width >= 680) _fullWidth = Width;
        _minimal = !_minimal;
        // MinWidth is changed before EnsureFullUiDimensions, which sets it again and widens the
        // window if needed.
        MinWidth = _minimal ? 320 : 680;
        if (!_minimal) EnsureFullUiDimensions();
        Root.Margin = _minimal ? new Thickness(0) : new Thickness(8);
        _minimalMenuItem.Text = _minimal ? "恢复完整界面" : "进入纯净模式";
        Controls.Visibility = _minimal ? Visibility.Collapsed : Visibility.Visible;
        Meta.Visibility = _minimal ? Visibility.Collapsed : Visibility.Visible;
        Surface.Background = _minimal ? System.Windows.Media.Brushes.Transparent : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(61, 21, 26, 20));
        Surface.BorderBrush = _minimal ? System.Windows.Media.Brushes.Transparent : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(50, 255, 255, 255));
        Surface.Effect = _minimal ? null : new DropShadowEffect { BlurRadius = 22, ShadowDepth = 3, Opacity = .34, Color = System.Windows.Media.Colors.Black };
        // Every toggle is saved right away, as well as on close.
        SaveSettings();
    }

    /// <summary>
    /// Locking applies the minimal look directly instead of calling ToggleMinimal, so the tray item
    /// text and _fullWidth are left as they were. Unlocking only clears the click-through bit,
    /// leaving the tool-window bit and minimal look until RestoreFullUi or ToggleMinimal changes
    /// them.
    /// </summary>
    private void SetLocked(bool locked)
    {
        _locked = locked;
        if (locked)
        {
            _minimal = true;
            MinWidth = 320;
            Root.Margin = new Thickness(0);
            Controls.Visibility = Visibility.Collapsed;
            Meta.Visibility = Visibility.Collapsed;
            Surface.Background = System.Windows.Media.Brushes.Transparent;
            Surface.BorderBrush = System.Windows.Media.Brushes.Transparent;
            Surface.Effect = null;
        }

        // Click-through is mutually exclusive with WPF drag handling; otherwise
        // the first click can activate a lyric drag and never reaches the window below.
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        const int GWL_EXSTYLE = -20, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80;
        // The current extended style is read first so that only these bits change and the window's
        // other flags are kept.
        var style = GetWindowLong(handle, GWL_EXSTYLE);
        SetWindowLong(handle, GWL_EXSTYLE,
            locked ? style | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW : style & ~WS_EX_TRANSPARENT);
        SaveSettings();
    }

    /// <summary>
    /// Unlocks first so click-through is gone, leaves minimal mode if needed, then brings the
    /// window to the front; /show and /restore both use it.
    /// </summary>
    private void RestoreFullUi()
    {
        SetLocked(false);
        if (_minimal) ToggleMinimal();
        EnsureFullUiDimensions();
        ShowLyrics();
    }

    /// <summary>
    /// Examples: width 400 with _fullWidth 700 becomes 760, with _fullWidth 900 it becomes 900, and
    /// any width of 680 or more stays as is.
    /// </summary>
    private void EnsureFullUiDimensions()
    {
        MinWidth = 680;
        // Minimal mode is valid at 320px, but the full interface must not
        // come back narrower than its minimum width.
        if (Width < 680) Width = Math.Max(760, _fullWidth);
    }

    private void ShowLyrics()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
        // Topmost is set after activation, so the restored window stays above other windows.
        Topmost = true;
    }

    /// <summary>
    /// Runs every second from the watchdog; once more than four seconds pass without a claim, the
    /// session is dropped and the window hidden, so a hidden window can take up to about five
    /// seconds. After that IsSessionOwner accepts anyone and any id can claim.
    /// </summary>
    private void CheckManagedSession()
    {
        if (!_hasManagedSession || DateTime.UtcNow - _lastSessionHeartbeat <= TimeSpan.FromSeconds(4)) return;
        _hasManagedSession = false;
        _managedSessionId = "";
        _lastSessionHeartbeat = DateTime.MinValue;
        Hide();
    }
    /// <summary>
    /// Refuses only while a different id holds a live session. The same id renews its heartbeat,
    /// and an expired holder can be replaced before the watchdog runs, so with A claiming at 0 s, B
    /// is refused at 3 s but granted at 5 s.
    /// </summary>
    private bool ClaimSession(string sessionId)
    {
        if (_hasManagedSession && DateTime.UtcNow - _lastSessionHeartbeat <= TimeSpan.FromSeconds(4) &&
            !string.Equals(_managedSessionId, sessionId, StringComparison.Ordinal)) return false;
        _hasManagedSession = true;
        _managedSessionId = sessionId;
        _lastSessionHeartbeat = DateTime.UtcNow;
        return true;
    }

    /// <summary>
    /// A missing header becomes an empty string, which never matches a claimed id because /session
    /// refuses blank ids.
    /// </summary>
    private bool IsSessionOwner(HttpListenerRequest request)
    {
        if (!_hasManagedSession) return true;
        var requested = request.Headers["X-Lemon-Session"]?.Trim() ?? "";
        return string.Equals(_managedSessionId, requested, StringComparison.Ordinal);
    }

    /// <summary>
    /// Chrome dims when the pointer leaves, but only in full unlocked mode; minimal and locked
    /// modes keep their own visibility.
    /// </summary>
    private void SetChromeOpacity(bool hover)
    {
        if (_minimal || _locked) return;
        Controls.Opacity = hover ? 1 : .38;
        Meta.Opacity = hover ? 1 : .36;
    }

    /// <summary>
    /// Called on Closing and on every mode or lock change. Current Width is stored even in minimal
    /// mode, with the full-mode width kept apart as FullWidth. Errors are ignored so a failed write
    /// never blocks closing.
    /// </summary>
    private void SaveSettings()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
            var settings = new WindowSettings
            {
                Left = Left,
                Top = Top,
                Width = Width,
                Height = Height,
                FullWidth = _fullWidth,
                Minimal = _minimal,
                Locked = _locked
            };
            File.WriteAllText(_settingsPath, JsonSerializer.Serialize(settings));
        }
        catch { }
    }

    /// <summary>
    /// Applies saved bounds, then rebuilds the mode through ToggleMinimal or
    /// EnsureFullUiDimensions, and applies the lock last. A missing file or a null result leaves
    /// the defaults, and read or parse errors are ignored.
    /// </summary>
    private void RestoreSettings()
    {
        try
        {
            if (!File.Exists(_settingsPath)) return;
            var json = File.ReadAllText(_settingsPath);
            var settings = JsonSerializer.Deserialize<WindowSettings>(json);
            if (settings is null) return;
            Left = settings.Left;
            Top = settings.Top;
            // A missing FullWidth falls back to Width, and the result is at least 680, so
            // FullWidth 0 with Width 500 gives 680.
            _fullWidth = Math.Max(680, settings.FullWidth > 0 ? settings.FullWidth : settings.Width);
            Height = Math.Max(MinHeight, settings.Height);
            if (settings.Minimal)
            {
                // MinWidth is lowered first so a narrow saved width such as 400 is not raised to
                // the full minimum, while 300 still becomes 320.
                MinWidth = 320;
                Width = Math.Max(MinWidth, settings.Width);
                // This flips _minimal to true; if the saved width is 680 or more, ToggleMinimal
                // also copies it into _fullWidth first.
                ToggleMinimal();
            }
            else
            {
                Width = Math.Max(680, settings.Width);
                EnsureFullUiDimensions();
            }
            if (settings.Locked) SetLocked(true);
        }
        catch { }
    }

    /// <summary>
    /// The caller sets any status before calling; the length is set from the serialized bytes and
    /// the response is closed, so nothing more can be written.
    /// </summary>
    private static async Task WriteJsonAsync(HttpListenerResponse response, object data)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(data));
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }

    /// <summary>
    /// Buffers the whole runtime body so its exact length can be sent; the runtime's status is
    /// copied and its content type defaults to JSON.
    /// </summary>
    private static async Task CopyRuntimeResponseAsync(HttpListenerResponse response, HttpResponseMessage runtimeResponse)
    {
        var bytes = await runtimeResponse.Content.ReadAsByteArrayAsync();
        response.StatusCode = (int)runtimeResponse.StatusCode;
        response.ContentType = runtimeResponse.Content.Headers.ContentType?.ToString() ?? "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }

    /// <summary>
    /// Writes the text unchanged as JSON, so the runtime's error body reaches the page as it was.
    /// </summary>
    private static async Task WriteRawJsonAsync(HttpListenerResponse response, string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }

    private void PruneResolvedMusic()
    {
        var now = DateTime.UtcNow;
        // ConcurrentDictionary allows removing entries while it is being enumerated, so no copy is
        // needed.
        foreach (var pair in _resolvedMusic)
        {
            if (pair.Value.Expires <= now) _resolvedMusic.TryRemove(pair.Key, out _);
        }
    }

    /// <summary>
    /// Proxies a resolved audio URL, forwarding the page's Range header so seeking works and
    /// keeping the upstream status, so 206 stays 206. Up to five redirects are followed, each of
    /// which must stay http or https. Content range and Accept-Ranges, defaulting to bytes, are
    /// copied back, and no-store stops caching of the local link.
    /// </summary>
    private static async Task StreamResolvedMusicAsync(HttpListenerRequest request, HttpListenerResponse response, Uri uri)
    {
        var range = request.Headers["Range"];
        for (var redirect = 0; redirect <= 5; redirect += 1)
        {
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                throw new InvalidOperationException("音频地址协议无效");
            using var message = new HttpRequestMessage(HttpMethod.Get, uri);
            message.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 LemonLyrics/1.4.0");
            message.Headers.Referrer = new Uri("https://web-player.example/");
            if (!string.IsNullOrWhiteSpace(range)) message.Headers.TryAddWithoutValidation("Range", range);

            using var remote = await MusicResourceHttp.SendAsync(message, HttpCompletionOption.ResponseHeadersRead);
            var status = (int)remote.StatusCode;
            if (status is >= 300 and < 400 && remote.Headers.Location is not null)
            {
                uri = remote.Headers.Location.IsAbsoluteUri ? remote.Headers.Location : new Uri(uri, remote.Headers.Location);
                // The using scope ends on continue, so each redirect response is disposed before
                // the next hop.
                continue;
            }
            // Non-2xx upstream statuses throw before any header is written, leaving the caller
            // free to reply with 500.
            if (status is < 200 or >= 300)
                throw new HttpRequestException($"音频上游返回 HTTP {status}");

            response.StatusCode = status;
            response.ContentType = remote.Content.Headers.ContentType?.ToString() ?? "application/octet-stream";
            if (remote.Content.Headers.ContentLength is { } contentLength) response.ContentLength64 = contentLength;
            if (remote.Content.Headers.ContentRange is not null) response.Headers["Content-Range"] = remote.Content.Headers.ContentRange.ToString();
            response.Headers["Accept-Ranges"] = remote.Headers.AcceptRanges.Any() ? string.Join(",", remote.Headers.AcceptRanges) : "bytes";
            response.Headers["Cache-Control"] = "no-store";
            await using var input = await remote.Content.ReadAsStreamAsync();
            await input.CopyToAsync(response.OutputStream);
            response.Close();
            return;
        }

        throw new HttpRequestException("音频重定向次数过多");
    }

    /// <summary>
    /// Commands wait here until the owning page polls /commands; nothing is sent to the page
    /// directly.
    /// </summary>
    private void QueueCommand(string command) { lock (_commands) _commands.Enqueue(command); }
    private void Previous_Click(object sender, RoutedEventArgs e) => QueueCommand("previous");
    private void Play_Click(object sender, RoutedEventArgs e) => QueueCommand("toggle");
    private void Next_Click(object sender, RoutedEventArgs e) => QueueCommand("next");
    private void Minimal_Click(object sender, RoutedEventArgs e) => ToggleMinimal();
    private void Lock_Click(object sender, RoutedEventArgs e) => SetLocked(true);
    /// <summary>
    /// Closing only hides the window; the server keeps running and /show or the tray brings it
    /// back.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Hide();

    private void Root_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // In unlocked minimal mode a double-click returns to the full interface instead of
        // starting a drag.
        if (_minimal && !_locked && e.ClickCount == 2)
        {
            ToggleMinimal();
            return;
        }
        // DragMove requires the left button to still be down, hence the ButtonState check; a
        // locked window never drags.
        if (!_locked && e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    /// <summary>
    /// Resizes from the left edge by moving Left by the width change, with the width never below
    /// MinWidth. At width 800, dragging 50 left gives 850 and moves Left by -50; at 700 in full
    /// mode, dragging 100 right clamps to 680 and moves Left by 20.
    /// </summary>
    private void LeftResize_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        if (_locked) return;
        var originalWidth = Width;
        var nextWidth = Math.Max(MinWidth, originalWidth - e.HorizontalChange);
        // Keep the right edge visually anchored; otherwise the Thumb moves with
        // the window and WPF converges the width to the opposite edge.
        Left += originalWidth - nextWidth;
        Width = nextWidth;
        // Only full-mode resizes update the remembered full width.
        if (!_minimal) _fullWidth = Width;
    }

    /// <summary>
    /// Dragging right widens and dragging left narrows, never below MinWidth; only full-mode widths
    /// are remembered.
    /// </summary>
    private void RightResize_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        if (_locked) return;
        Width = Math.Max(MinWidth, Width + e.HorizontalChange);
        if (!_minimal) _fullWidth = Width;
    }
}
