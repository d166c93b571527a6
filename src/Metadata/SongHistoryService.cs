/*
 * Keeps the played tracks in memory. Every change goes through Change, which edits and copies the
 * list under one lock, then raises HistoryChanged with that copy once the lock is released.
 */
using Elnotia.Configuration;

namespace Elnotia.Metadata;

public interface ISongHistoryService
{
    event Action<IReadOnlyList<SongHistoryItem>>? HistoryChanged;

    void AddTrack(string title, string artist);
    IReadOnlyList<SongHistoryItem> GetHistory(int count);
    void RemoveTrack(string id);
    void Clear();
}

/// <summary>
/// The session's played tracks, newest first, kept to the profile's SongHistoryLimit.
/// </summary>
public class SongHistoryService : ISongHistoryService
{
    private readonly object _lock = new();
    private readonly List<SongHistoryItem> _items = new();
    private readonly IProfileManager _profiles;

    public event Action<IReadOnlyList<SongHistoryItem>>? HistoryChanged;

    public SongHistoryService(IProfileManager profiles) => _profiles = profiles;

    public void AddTrack(string title, string artist) => Change(() =>
    {
        _items.Insert(0, new SongHistoryItem { Title = title, Artist = artist });
        // The limit is read on each add, so a lowered profile limit applies from the next track,
        // and a limit of 0 or less keeps one track. With a limit of 50 and 51 items, the oldest is
        // removed.
        int limit = Math.Max(1, _profiles.CurrentProfile.SongHistoryLimit);
        if (_items.Count > limit) _items.RemoveRange(limit, _items.Count - limit);
    });

    public IReadOnlyList<SongHistoryItem> GetHistory(int count)
    {
        // A count of zero or less gives an empty list.
        lock (_lock) return _items.Take(count).ToList();
    }

    public void RemoveTrack(string id) => Change(() => _items.RemoveAll(i => i.Id == id));

    public void Clear() => Change(_items.Clear);

    private void Change(Action change)
    {
        List<SongHistoryItem> snapshot;
        lock (_lock)
        {
            change();
            snapshot = _items.ToList();
        }
        HistoryChanged?.Invoke(snapshot);
    }
}
