namespace Elnotia.Metadata;

/// <summary>
/// One line of the live chat. Type is "chat" for plain messages and "toast" for a listener's toast.
/// </summary>
public class ChatMessage
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Sender { get; set; } = "";
    public string? UserId { get; set; }
    public string Text { get; set; } = "";
    public string? Color { get; set; }
    public bool IsHost { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public string Type { get; set; } = "chat";
    public bool IsPoll { get; set; }
    public List<string>? PollOptions { get; set; }
    public string? ClientFingerprint { get; set; }
    public ToastUiMode UiMode { get; set; } = ToastUiMode.Standard;
}

public record SpamCheckResult(bool ShouldDrop);
