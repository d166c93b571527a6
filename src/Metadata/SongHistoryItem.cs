namespace Elnotia.Metadata;

/// <summary>
/// One track that went on air.
/// </summary>
public class SongHistoryItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "";
    public string Artist { get; set; } = "";
    public DateTime PlayedAt { get; set; } = DateTime.UtcNow;
}
