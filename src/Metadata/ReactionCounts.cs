namespace Elnotia.Metadata;

/// <summary>
/// How many times each reaction (an emoji) was sent for one song, keyed "Artist - Title".
/// </summary>
public class ReactionCounts
{
    public string SongKey { get; set; } = "Default";
    public Dictionary<string, int> Counts { get; set; } = new();
}
