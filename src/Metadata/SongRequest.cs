namespace Elnotia.Metadata;

/// <summary>
/// A listener's song request. Status is "Pending", "Accepted" or "Declined".
/// </summary>
public class SongRequest
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Query { get; set; } = "";
    public DateTime RequestedAt { get; set; } = DateTime.UtcNow;
    public string Status { get; set; } = "Pending";
}
