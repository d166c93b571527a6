/*
 * Holds the live chat in memory behind one lock. Host messages (AddMessage) and listener messages
 * (PostListenerMessage) both go through Post, which stores the message, trims the list and raises
 * MessagePosted. A listener message is first renamed by any assigned nickname, then refused if
 * banned, if chat was turned off through NotifyStatusChanged, or if it repeats recent text. Bans,
 * removals and nicknames also rewrite the stored messages, and each event is raised after the lock
 * is released.
 */
namespace Elnotia.Metadata;

public interface ILiveChatService
{
    event Action<ChatMessage>? MessagePosted;
    event Action<string>? MessageRemoved;
    event Action? ChatCleared;
    event Action<bool>? ChatStatusChanged;
    event Action<string>? UserBanned;

    void AddMessage(string sender, string text, bool isHost, string? color = null, string? userId = null);
    ChatMessage? PostListenerMessage(string sender, string text, string? userId = null, string? clientFingerprint = null, string type = "chat");
    IReadOnlyList<ChatMessage> GetRecentMessages();
    void RemoveMessage(string messageId);
    void Clear();
    void BanUser(string userId, string sender);
    void UnbanUser(string userId);
    bool IsUserBanned(string? userId, string? sender);
    void AssignNickname(string sender, string nickname);
    void NotifyStatusChanged(bool enabled);
    SpamCheckResult EvaluateMessageSpam(ChatMessage message, bool isLocked);
}

/// <summary>
/// The station's live chat: keeps the latest 200 messages, the bans (by user id, or by sender name
/// for messages without one) and the nicknames the host assigned.
/// </summary>
public class LiveChatService : ILiveChatService
{
    private const int MaxMessages = 200;
    private static readonly TimeSpan RepeatWindow = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Applied in this order with ordinal, case-sensitive replacement, so ":p" stays as typed and
    /// "hi :) &lt;3" becomes "hi 🙂 ❤️".
    /// </summary>
    private static readonly (string Text, string Emoji)[] Emoticons =
        { (":)", "🙂"), (":(", "🙁"), (":D", "😀"), (";)", "😉"), (":P", "😛"), ("<3", "❤️") };

    private readonly object _lock = new();
    private readonly List<ChatMessage> _messages = new();
    private readonly HashSet<string> _bannedIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _nicknames = new(StringComparer.OrdinalIgnoreCase);
    private bool _enabled = true;

    public event Action<ChatMessage>? MessagePosted;
    public event Action<string>? MessageRemoved;
    public event Action? ChatCleared;
    public event Action<bool>? ChatStatusChanged;
    public event Action<string>? UserBanned;

    public static string ConvertEmoticons(string text)
    {
        foreach (var (emoticon, emoji) in Emoticons)
            text = text.Replace(emoticon, emoji);
        return text;
    }

    public void AddMessage(string sender, string text, bool isHost, string? color = null, string? userId = null)
    {
        // No ban, nickname, spam or enabled check is applied on this path, whatever isHost is.
        Post(new ChatMessage { Sender = sender, Text = ConvertEmoticons(text), IsHost = isHost, Color = color, UserId = userId });
    }

    /// <summary>
    /// A listener's message from the website. Returns null, posting nothing, while chat is
    /// disabled, when the sender is banned or when the spam check drops it.
    /// </summary>
    public ChatMessage? PostListenerMessage(string sender, string text, string? userId = null, string? clientFingerprint = null, string type = "chat")
    {
        string name;
        // The nickname lookup ignores case, and when userId is blank the ban check below looks up
        // this resolved name rather than the typed one.
        lock (_lock) name = _nicknames.TryGetValue(sender, out var nick) ? nick : sender;
        var msg = new ChatMessage { Sender = name, Text = ConvertEmoticons(text), UserId = userId, ClientFingerprint = clientFingerprint, Type = type };
        // A disabled chat is passed as locked, so every listener message is dropped while it is
        // off. The new message is not stored yet, so the spam check cannot match it against
        // itself.
        if (IsUserBanned(userId, name) || EvaluateMessageSpam(msg, !_enabled).ShouldDrop) return null;
        Post(msg);
        return msg;
    }

    private void Post(ChatMessage msg)
    {
        lock (_lock)
        {
            _messages.Add(msg);
            // Messages are added one at a time, so removing only the oldest keeps the list at no
            // more than 200.
            if (_messages.Count > MaxMessages) _messages.RemoveAt(0);
        }
        MessagePosted?.Invoke(msg);
    }

    public IReadOnlyList<ChatMessage> GetRecentMessages()
    {
        // The list is new, but it holds the stored ChatMessage objects, so later nickname changes
        // show in them.
        lock (_lock) return _messages.ToList();
    }

    public void RemoveMessage(string messageId)
    {
        lock (_lock) _messages.RemoveAll(m => m.Id == messageId);
        // Raised whether or not a message with that id existed.
        MessageRemoved?.Invoke(messageId);
    }

    public void Clear()
    {
        lock (_lock) _messages.Clear();
        ChatCleared?.Invoke();
    }

    public void BanUser(string userId, string sender)
    {
        lock (_lock)
        {
            _bannedIds.Add(userId);
            // Host messages are kept. A listener message is removed if its UserId matches, or,
            // when it has no UserId, if its Sender matches the given name. Only userId goes into
            // the ban set.
            _messages.RemoveAll(m => !m.IsHost && (string.Equals(m.UserId, userId, StringComparison.OrdinalIgnoreCase)
                || (m.UserId == null && string.Equals(m.Sender, sender, StringComparison.OrdinalIgnoreCase))));
        }
        Console.WriteLine($"[LiveChatService] Banned {sender} ({userId})");
        UserBanned?.Invoke(userId);
    }

    public void UnbanUser(string userId)
    {
        // Nothing is announced or restored, so messages removed by the ban stay gone.
        lock (_lock) _bannedIds.Remove(userId);
    }

    public bool IsUserBanned(string? userId, string? sender)
    {
        // A blank or whitespace userId falls back to the sender name. When both are null, the
        // answer is not banned.
        var key = string.IsNullOrWhiteSpace(userId) ? sender : userId;
        lock (_lock) return key != null && _bannedIds.Contains(key);
    }

    public void AssignNickname(string sender, string nickname)
    {
        lock (_lock)
        {
            // Later messages from this sender are renamed in PostListenerMessage. Stored non-host
            // messages are renamed here in place, and no event is raised.
            _nicknames[sender] = nickname;
            foreach (var m in _messages.Where(m => !m.IsHost && m.Sender.Equals(sender, StringComparison.OrdinalIgnoreCase)))
                m.Sender = nickname;
        }
    }

    public void NotifyStatusChanged(bool enabled)
    {
        _enabled = enabled;
        ChatStatusChanged?.Invoke(enabled);
    }

    /// <summary>
    /// The host is never dropped. A listener's message is dropped while the chat is locked, and
    /// when the same sender posted the same text within the last 10 seconds.
    /// </summary>
    public SpamCheckResult EvaluateMessageSpam(ChatMessage message, bool isLocked)
    {
        if (message.IsHost) return new(false);
        if (isLocked) return new(true);
        // Here identity falls back to Sender only when UserId is null, and the text must match
        // exactly after emoticon conversion. If an identical message was posted at 0 s, a repeat
        // at 7 s is dropped and one at 10 s passes.
        var who = message.UserId ?? message.Sender;
        lock (_lock)
            return new(_messages.Any(m => m.Id != message.Id && !m.IsHost && m.Text == message.Text
                && string.Equals(m.UserId ?? m.Sender, who, StringComparison.OrdinalIgnoreCase)
                && m.Timestamp <= message.Timestamp && message.Timestamp - m.Timestamp < RepeatWindow));
    }
}
