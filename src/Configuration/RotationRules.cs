namespace Elnotia.Configuration;

/// <summary>
/// Music rotation: separation times and the four category bins of track entries. A blank category
/// title shows the bin's built-in label.
/// </summary>
public class RotationRules
{
    public bool Enabled { get; set; }
    public int ArtistSeparationMinutes { get; set; } = 60;
    public int TrackSeparationMinutes { get; set; } = 120;
    public string HeavyCategoryTitle { get; set; } = "";
    public string RecentsCategoryTitle { get; set; } = "";
    public string ClassicGoldCategoryTitle { get; set; } = "";
    public string JingleCategoryTitle { get; set; } = "";
    public List<string> HeavyRotationTracks { get; set; } = new();
    public List<string> RecentsTracks { get; set; } = new();
    public List<string> ClassicGoldTracks { get; set; } = new();
    public List<string> JingleTracks { get; set; } = new();
}
