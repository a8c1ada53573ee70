/*
 * Runs a bundled Node.js server as a child process and forwards HTTP calls to it on loopback.
 * EnsureStartedAsync extracts the zipped runtime from an embedded resource into a versioned folder
 * when needed. It then picks a free port, generates a random token, starts node.exe with both in
 * its environment, and polls /health until the server answers. Every request carries the token in
 * a header, and SendAsync can restart the process once after a failure. A semaphore serialises
 * start and stop so concurrent callers share one process; Dispose kills it and releases the
 * clients and the semaphore.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;

namespace LemonLyrics;

internal sealed class LocalMusicRuntime : IDisposable
{
    /// <summary>
    /// Names the extraction folder and is written into the .complete marker, so changing it sends
    /// extraction to a new folder.
    /// </summary>
    internal const string Version = "1.6.6";
    /// <summary>
    /// Guards writes to _process, _token and _runtimePort during start and stop.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Ordinary calls are capped at 85 seconds; uploads use the separate 30-minute client below.
    /// </summary>
    private readonly HttpClient _client = new() { Timeout = TimeSpan.FromSeconds(85) };
    private readonly HttpClient _uploadClient = new() { Timeout = TimeSpan.FromMinutes(30) };
    private Process? _process;
    /// <summary>
    /// Empty until the first start, which makes ProbeAsync return false without sending anything.
    /// </summary>
    private string _token = "";
    private int _runtimePort;
    private bool _disposed;

    /// <summary>
    /// Start or probe failures come back as false instead of an exception; the health call is not
    /// retried.
    /// </summary>
    public async Task<bool> IsReadyAsync()
    {
        try
        {
            await EnsureStartedAsync();
            using var response = await SendAsync(HttpMethod.Get, "/health", null, false);
            return response.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public Task<HttpResponseMessage> GetProvidersAsync(string source) =>
        SendAsync(HttpMethod.Get, $"/providers?source={Uri.EscapeDataString(source)}", null, true);
    public Task<HttpResponseMessage> ResolveAsync(string json) => SendAsync(HttpMethod.Post, "/resolve", json, true);
    public Task<HttpResponseMessage> NeteaseAsync(HttpMethod method, string path, string? json = null) => SendAsync(method, path, json, true);

    /// <summary>
    /// Bypasses SendAsync, so an upload is never retried. A negative contentLength leaves the
    /// length header unset. ResponseHeadersRead returns as soon as headers arrive, and the caller
    /// must dispose the response.
    /// </summary>
    public async Task<HttpResponseMessage> NeteaseUploadLocalAsync(Stream stream, long contentLength, string metadata)
    {
        await EnsureStartedAsync();
        using var request = new HttpRequestMessage(HttpMethod.Post, RuntimeUri("/netease/cloud/upload/local"));
        request.Headers.TryAddWithoutValidation("X-Lemon-Runtime-Token", _token);
        request.Headers.TryAddWithoutValidation("X-Lemon-Upload-Meta", metadata);
        request.Content = new StreamContent(stream);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        if (contentLength >= 0) request.Content.Headers.ContentLength = contentLength;
        return await _uploadClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string? json, bool retry)
    {
        // With retry, a failed first attempt kills the process so EnsureStartedAsync starts a
        // fresh one; a failure on the last attempt propagates rather than reaching the throw
        // below. The kill runs inside the gate and only while the failed process is still the
        // current one, so it never hits a fresh process that another caller started.
        for (var attempt = 0; attempt < (retry ? 2 : 1); attempt++)
        {
            await EnsureStartedAsync();
            // Remembers which process this attempt used, so the catch kills it only if no other
            // caller has already replaced it.
            var process = _process;
            try { return await SendCoreAsync(method, path, json); }
            catch when (retry && attempt == 0)
            {
                await _gate.WaitAsync();
                try { if (_process == process) StopProcess(); }
                finally { _gate.Release(); }
                await Task.Delay(200);
            }
        }
        throw new InvalidOperationException("Local music runtime is unavailable");
    }

    private async Task<HttpResponseMessage> SendCoreAsync(HttpMethod method, string path, string? json)
    {
        using var request = new HttpRequestMessage(method, RuntimeUri(path));
        request.Headers.TryAddWithoutValidation("X-Lemon-Runtime-Token", _token);
        // Assigning ContentType replaces the header StringContent set, leaving plain
        // application/json.
        if (json is not null) { request.Content = new StringContent(json, System.Text.Encoding.UTF8); request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json"); }
        return await _client.SendAsync(request);
    }

    private async Task EnsureStartedAsync()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(LocalMusicRuntime));
        // Fast path without the gate; the same check is repeated under the gate because another
        // caller may have finished a start while this one waited.
        if (_process is { HasExited: false } && await ProbeAsync()) return;
        await _gate.WaitAsync();
        try
        {
            if (_process is { HasExited: false } && await ProbeAsync()) return;
            // Clears any exited or unresponsive process before a fresh one is started.
            StopProcess();
            var root = ExtractRuntime();
            // 32 random bytes become a 64-character hex token, new on every start.
            _token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            _runtimePort = FindAvailablePort();
            var startInfo = new ProcessStartInfo(Path.Combine(root, "node.exe"), "runtime-server.js")
            {
                WorkingDirectory = root,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            startInfo.Environment["LEMON_RUNTIME_PORT"] = _runtimePort.ToString(System.Globalization.CultureInfo.InvariantCulture);
            startInfo.Environment["LEMON_RUNTIME_TOKEN"] = _token;
            _process = Process.Start(startInfo) ?? throw new InvalidOperationException("Unable to start the local music runtime");

            // 30 rounds with 150 ms pauses wait at least 4.5 s; if every 600 ms probe times out,
            // the wait approaches 22.5 s before the TimeoutException.
            for (int attempt = 0; attempt < 30; attempt++)
            {
                if (_process.HasExited) throw new InvalidOperationException("The local music runtime stopped during startup");
                if (await ProbeAsync()) return;
                await Task.Delay(150);
            }
            throw new TimeoutException("The local music runtime did not become ready");
        }
        finally { _gate.Release(); }
    }

    private async Task<bool> ProbeAsync()
    {
        if (_token.Length == 0) return false;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, RuntimeUri("/health"));
            request.Headers.TryAddWithoutValidation("X-Lemon-Runtime-Token", _token);
            // Caps the health check at 600 ms, far below the client's 85-second timeout.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(600));
            using var response = await _client.SendAsync(request, timeout.Token);
            return response.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    private Uri RuntimeUri(string path) => new($"http://127.0.0.1:{_runtimePort}{path}");

    private static int FindAvailablePort()
    {
        // Port 0 lets the OS pick a free loopback port; the listener is stopped so node.exe can
        // bind the same number.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string ExtractRuntime()
    {
        var root = Path.Combine(RuntimeStorageRoot(), Version);
        var marker = Path.Combine(root, ".complete");
        if (IsCompleteRuntime(root, marker)) return root;
        // A folder without a complete runtime is wiped and extracted again; the marker is written
        // last, so an interrupted extraction has no marker and is redone next time.
        if (Directory.Exists(root)) Directory.Delete(root, true);
        Directory.CreateDirectory(root);
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LemonLyrics.RuntimeAssets.zip")
            ?? throw new InvalidOperationException("Bundled local music runtime is missing");
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        archive.ExtractToDirectory(root, overwriteFiles: true);
        File.WriteAllText(marker, Version);
        return root;
    }

    private static bool IsCompleteRuntime(string root, string marker)
    {
        if (!File.Exists(marker)) return false;
        var required = new[]
        {
            "node.exe", "runtime-server.js", Path.Combine("utils", "lxMusicSourceRuntime.js"),
            Path.Combine("utils", "lxMusicSourceRegistry.js"),
            Path.Combine("node_modules", "qrcode-generator", "qrcode.js"),
            Path.Combine("node_modules", "qrcode-generator", "package.json")
        };
        if (required.Any(file => !File.Exists(Path.Combine(root, file)))) return false;
        // Also requires at least one .js file in music-sources; a missing folder throws during
        // enumeration and counts as incomplete.
        try { return Directory.EnumerateFiles(Path.Combine(root, "music-sources"), "*.js").Any(); }
        catch { return false; }
    }

    // Prefer AppData, then use the fixed drive with the most free space
    // (at least 400 MB) when AppData has less than that available.
    private static string RuntimeStorageRoot()
    {
        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LemonLyrics", "runtime");
        // 400 × 1024 × 1024 = 419,430,400 bytes.
        const long requiredFreeSpace = 400L * 1024L * 1024L;
        try
        {
            var appDrive = new DriveInfo(Path.GetPathRoot(appData)!);
            if (appDrive.AvailableFreeSpace >= requiredFreeSpace) return appData;

            // With 300 MB free on the AppData drive, 50 GB on D: and 10 GB on E:, both fixed
            // drives qualify and D: is chosen.
            var fallbackDrive = DriveInfo.GetDrives()
                .Where(drive => drive.IsReady
                    && drive.DriveType == DriveType.Fixed
                    && drive.AvailableFreeSpace >= requiredFreeSpace)
                .OrderByDescending(drive => drive.AvailableFreeSpace)
                .FirstOrDefault();

            if (fallbackDrive is not null)
                return Path.Combine(fallbackDrive.RootDirectory.FullName, "LemonLyrics", "runtime");
        }
        catch { }

        // Reached when the drive queries throw or no ready fixed drive has enough space.
        return appData;
    }


    private void StopProcess()
    {
        // Kill(true) ends the whole process tree; errors are swallowed and _process is always
        // cleared, so the next EnsureStartedAsync starts afresh.
        try { if (_process is { HasExited: false }) _process.Kill(true); _process?.Dispose(); }
        catch { }
        finally { _process = null; }
    }

    public void Dispose()
    {
        // Set first so any later EnsureStartedAsync throws ObjectDisposedException instead of
        // starting a new process.
        _disposed = true;
        StopProcess();
        _client.Dispose();
        _uploadClient.Dispose();
        _gate.Dispose();
    }
}
