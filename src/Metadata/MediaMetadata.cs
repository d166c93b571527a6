namespace Elnotia.Metadata;

/// <summary>
/// What is on air now: its tags, artwork, length, position and whether it plays.
/// </summary>
public class MediaMetadata
{
    public string Title { get; set; } = "";
    public string Artist { get; set; } = "";
    public string Album { get; set; } = "";
    public string? AlbumArtBase64 { get; set; }
    public string? AlbumArtUrl { get; set; }
    public TimeSpan Duration { get; set; }
    public TimeSpan Position { get; set; }
    public bool IsPlaying { get; set; }
}
