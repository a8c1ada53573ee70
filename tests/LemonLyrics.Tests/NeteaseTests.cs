using System.Net;
using System.Text;
using System.Text.Json;
using static LemonLyrics.Tests.RuntimeFixture;

namespace LemonLyrics.Tests;

[Collection("runtime")]
public sealed class NeteaseTests(RuntimeFixture fixture)
{
    private LocalMusicRuntime Runtime => fixture.Runtime;

    private async Task<JsonElement> CheckAsync(string key)
    {
        using var response = await Runtime.NeteaseAsync(HttpMethod.Get, $"/netease/login/qr/check?key={key}");
        return await JsonOf(response);
    }

    private Task<HttpResponseMessage> UploadAsync(byte[] song, string metadata) =>
        // -1: the page's body may come without a length.
        Runtime.NeteaseUploadLocalAsync(new MemoryStream(song), -1, Uri.EscapeDataString(metadata));

    [Fact]
    public async Task SignsInByQrThenUploadsALocalSongAndListsIt()
    {
        var song = Encoding.UTF8.GetBytes("ID3 a local song's bytes");
        // The metadata has non-ASCII names and is passed through Uri.EscapeDataString. The listing
        // later must show the same names.
        const string metadata = """{"filename":"晴天.mp3","title":"晴天","artist":"周杰伦","album":"叶惠美"}""";
        // Before the QR sign-in, an upload must be refused with 401.
        using (var refused = await UploadAsync(song, metadata))
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);

        using var keyResponse = await Runtime.NeteaseAsync(HttpMethod.Get, "/netease/login/qr/key");
        var qr = await JsonOf(keyResponse);
        var key = qr.GetProperty("key").GetString()!;
        Assert.Equal($"https://music.163.com/login?codekey={key}", qr.GetProperty("url").GetString());
        Assert.StartsWith("data:image/gif;base64,", qr.GetProperty("qrimg").GetString());
        // 801 is the code expected before the scan is confirmed. 803 is expected after
        // confirmation, and 800 for an unknown key.
        Assert.Equal(801, (await CheckAsync(key)).GetProperty("code").GetInt32());

        // This posts straight to the upstream stub to confirm the key, as a phone scanning the QR
        // would.
        using (var phone = new HttpClient())
            (await phone.PostAsync($"{fixture.Upstream}/stub/qr/confirm?key={key}", null)).EnsureSuccessStatusCode();
        Assert.Equal(803, (await CheckAsync(key)).GetProperty("code").GetInt32());

        using var upload = await UploadAsync(song, metadata);
        var uploaded = await JsonOf(upload);
        Assert.Equal(HttpStatusCode.OK, upload.StatusCode);

        using var list = await Runtime.NeteaseAsync(HttpMethod.Get, "/netease/v1/cloud/get?limit=30&offset=0");
        // Assert.Single depends on this being the only upload to the stub's cloud.
        var listed = Assert.Single((await JsonOf(list)).GetProperty("data").EnumerateArray());
        Assert.Equal(uploaded.GetProperty("songId").GetInt32(), listed.GetProperty("songId").GetInt32());
        Assert.Equal("晴天", listed.GetProperty("simpleSong").GetProperty("name").GetString());
        Assert.Equal("周杰伦", listed.GetProperty("simpleSong").GetProperty("ar")[0].GetProperty("name").GetString());
    }

    [Fact]
    public async Task AnUnknownQrKeyIsReportedExpired() =>
        Assert.Equal(800, (await CheckAsync("unknown")).GetProperty("code").GetInt32());
}
