namespace LemonLyrics;

/// <summary>
/// The page's report of what it plays, posted to /state. The window compares TrackKey, Index and
/// Current to tell a new line from a repeated report.
/// </summary>
public sealed class LyricsState
{
    public string? TrackKey { get; set; }
    public int Index { get; set; }
    public string? Previous { get; set; }
    public string? Current { get; set; }
    public string? Next { get; set; }
    public string? Title { get; set; }
    public string? Artist { get; set; }
    public bool Paused { get; set; }
}
