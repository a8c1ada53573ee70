using System.Diagnostics;
using System.Text.Json;

namespace LemonLyrics.Tests;

/// <summary>
/// One stand-in upstream (stubs/upstream.js) and one runtime, created as MainWindow creates it,
/// shared by every test. LocalApplicationData points at a fresh folder, so the runtime is
/// extracted anew and no earlier sign-in is kept.
/// </summary>
public sealed class RuntimeFixture : IAsyncLifetime
{
    private readonly string _dataHome = Directory.CreateTempSubdirectory("lemonlyrics-").FullName;
    private Process? _stub;

    internal LocalMusicRuntime Runtime { get; } = new();
    public string Upstream { get; private set; } = "";

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root)!;
        _stub = Process.Start(new ProcessStartInfo("node", $"\"{Path.Combine(root, "stubs", "upstream.js")}\"") { RedirectStandardOutput = true })!;
        Upstream = (await _stub.StandardOutput.ReadLineAsync())!.Replace("listening on ", "");
        Environment.SetEnvironmentVariable("LEMON_RUNTIME_UPSTREAM", Upstream);
    }

    public Task DisposeAsync()
    {
        Runtime.Dispose();
        _stub?.Kill();
        Directory.Delete(_dataHome, true);
        return Task.CompletedTask;
    }

    public static async Task<JsonElement> JsonOf(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
}

[CollectionDefinition("runtime")]
public sealed class RuntimeCollection : ICollectionFixture<RuntimeFixture>;
