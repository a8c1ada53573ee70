using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using static LemonLyrics.Tests.RuntimeFixture;

namespace LemonLyrics.Tests;

/// <summary>
/// Every test in the "runtime" collection shares one fixture and runs one after another, so tests
/// that kill the node or swap its port cannot overlap.
/// </summary>
[Collection("runtime")]
public sealed class LocalMusicRuntimeTests(RuntimeFixture fixture)
{
    private LocalMusicRuntime Runtime => fixture.Runtime;

    /// <summary>
    /// The tests reach private fields by name, so renaming _runtimePort or _process in
    /// LocalMusicRuntime breaks them at run time.
    /// </summary>
    private static FieldInfo Field(string name) =>
        typeof(LocalMusicRuntime).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!;
    private T Private<T>(string field) => (T)Field(field).GetValue(Runtime)!;

    [Fact]
    public async Task StartsTheBundledRuntime() => Assert.True(await Runtime.IsReadyAsync());

    [Fact]
    public async Task ListsOnlyTheProvidersThatServeASource()
    {
        using var wy = await Runtime.GetProvidersAsync("wy");
        // Assert.Single: gdstudio must be the only provider listed for "wy".
        var provider = Assert.Single((await JsonOf(wy)).GetProperty("providers").EnumerateArray());
        Assert.Equal("gdstudio", provider.GetProperty("id").GetString());
        Assert.Equal("GD Studio", provider.GetProperty("name").GetString());

        using var none = await Runtime.GetProvidersAsync("xx");
        Assert.Empty((await JsonOf(none)).GetProperty("providers").EnumerateArray());
    }

    [Fact]
    public async Task ResolvesAPlayableUrlThroughTheMusicApi()
    {
        using var response = await Runtime.ResolveAsync("""{"source":"kg","quality":"flac","musicInfo":{"hash":"5F1A","songmid":"1"}}""");
        var json = await JsonOf(response);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal($"{fixture.Upstream}/audio/kugou/5F1A/999.mp3", json.GetProperty("url").GetString());
        Assert.Equal("flac", json.GetProperty("quality").GetString());
        Assert.Equal("gdstudio", json.GetProperty("providerId").GetString());
        Assert.Equal("GD Studio", json.GetProperty("providerName").GetString());
    }

    [Fact]
    public async Task AResolveThatGetsNoUrlFailsWithAJsonError()
    {
        // The music API gives an empty url for a song without an id.
        using var noUrl = await Runtime.ResolveAsync("""{"source":"wy","quality":"320k","musicInfo":{}}""");
        // An empty url from the music API must come back as 502, not as a 200 with no url.
        Assert.Equal(HttpStatusCode.BadGateway, noUrl.StatusCode);
        Assert.False((await JsonOf(noUrl)).GetProperty("ok").GetBoolean());

        using var unknownProvider = await Runtime.ResolveAsync("""{"source":"wy","quality":"320k","providerId":"none","musicInfo":{"songmid":"1"}}""");
        Assert.Equal(HttpStatusCode.NotFound, unknownProvider.StatusCode);
        Assert.False((await JsonOf(unknownProvider)).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task RefusesARequestWithoutTheToken()
    {
        Assert.True(await Runtime.IsReadyAsync());
        using var client = new HttpClient();
        // This request goes straight to the port with no token, so the runtime must answer 401
        // with an empty body.
        using var response = await client.GetAsync($"http://127.0.0.1:{Private<int>("_runtimePort")}/providers?source=all");
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.Empty(await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task RestartsNodeAfterItDies()
    {
        Assert.True(await Runtime.IsReadyAsync());
        var node = Private<Process>("_process");
        node.Kill();
        await node.WaitForExitAsync();

        using var response = await Runtime.GetProvidersAsync("wy");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // A new Process object shows that the runtime started node again instead of reusing the
        // dead handle.
        Assert.NotSame(node, Private<Process>("_process"));
    }

    [Fact]
    public async Task ARequestThatFailsWhileAnotherCallerStartsNodeLeavesTheFreshNodeRunning()
    {
        Assert.True(await Runtime.IsReadyAsync());
        var node = Private<Process>("_process");
        // In place of the runtime: a port that answers the first health probe, then holds the
        // request that follows open until the test drops it.
        using var held = new TcpListener(IPAddress.Loopback, 0);
        held.Start();
        Field("_runtimePort").SetValue(Runtime, ((IPEndPoint)held.LocalEndpoint).Port);
        var failing = Runtime.GetProvidersAsync("wy");
        using (var probe = await held.AcceptTcpClientAsync())
        {
            await probe.GetStream().ReadAtLeastAsync(new byte[4096], 1);
            await probe.GetStream().WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
        }
        // The second connection is the held request itself. It stays open until the listener is
        // dropped.
        var request = await held.AcceptTcpClientAsync();

        // The next caller's probe gets no answer, so it starts a fresh node; the held request
        // fails while that node is starting.
        var starting = Runtime.GetProvidersAsync("wy");
        // Bounded, so a runtime that never restarts fails the test instead of hanging the run.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        while (Private<Process?>("_process") is var current && (current is null || current == node)) await Task.Delay(5, timeout.Token);
        // The request is dropped only after _process has changed, so it fails against the fresh
        // node.
        held.Stop();
        request.Dispose();

        using var started = await starting;
        // The held request is awaited last. Its retry must succeed, which shows the failure did
        // not tear down the node the other caller started.
        using var retried = await failing;
        Assert.Equal(HttpStatusCode.OK, started.StatusCode);
        Assert.Equal(HttpStatusCode.OK, retried.StatusCode);
    }
}
