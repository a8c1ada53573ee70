using System.Diagnostics;
using System.Net;
using System.Reflection;
using static LemonLyrics.Tests.RuntimeFixture;

namespace LemonLyrics.Tests;

[Collection("runtime")]
public sealed class LocalMusicRuntimeTests(RuntimeFixture fixture)
{
    private LocalMusicRuntime Runtime => fixture.Runtime;

    private T Private<T>(string field) =>
        (T)typeof(LocalMusicRuntime).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Runtime)!;

    [Fact]
    public async Task StartsTheBundledRuntime() => Assert.True(await Runtime.IsReadyAsync());

    [Fact]
    public async Task ListsOnlyTheProvidersThatServeASource()
    {
        using var wy = await Runtime.GetProvidersAsync("wy");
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
        Assert.NotSame(node, Private<Process>("_process"));
    }
}
