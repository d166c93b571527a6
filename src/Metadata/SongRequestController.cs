/*
 * Holds requests in memory under one lock. Every change runs through Change, which raises
 * QueueChanged after the lock is released, even when an unknown id made the change do nothing.
 */
namespace Elnotia.Metadata;

/// <summary>
/// The listeners' song request queue, in the order the host arranged it.
/// </summary>
public class SongRequestController
{
    private readonly object _lock = new();
    private readonly List<SongRequest> _queue = new();

    public bool IsEnabled { get; set; } = true;

    public event EventHandler? QueueChanged;

    /// <summary>
    /// A listener's request from the website; null (refused) while requests are disabled.
    /// </summary>
    public SongRequest? SubmitRequest(string query)
    {
        if (!IsEnabled) return null;
        // A new request joins the end of the queue with status "Pending".
        var request = new SongRequest { Query = query };
        Change(() => _queue.Add(request));
        return request;
    }

    public IReadOnlyList<SongRequest> GetLiveQueue()
    {
        lock (_lock) return _queue.ToList();
    }

    public void UpdateStatus(string id, string status) => Change(() =>
    {
        var request = _queue.FirstOrDefault(r => r.Id == id);
        if (request != null) request.Status = status;
    });

    public void RemoveRequest(string id) => Change(() => _queue.RemoveAll(r => r.Id == id));

    public void MoveUp(string id) => Move(id, -1);

    public void MoveDown(string id) => Move(id, 1);

    public void ClearQueue() => Change(_queue.Clear);

    private void Move(string id, int step) => Change(() =>
    {
        // Swaps the request with the neighbour one step away. With [A, B, C], MoveUp(B) gives [B,
        // A, C]; a second MoveUp(B) leaves the queue as it is, because j becomes -1. An unknown id
        // gives i = -1 and changes nothing.
        int i = _queue.FindIndex(r => r.Id == id), j = i + step;
        if (i >= 0 && j >= 0 && j < _queue.Count)
            (_queue[i], _queue[j]) = (_queue[j], _queue[i]);
    });

    private void Change(Action change)
    {
        lock (_lock) change();
        QueueChanged?.Invoke(this, EventArgs.Empty);
    }
}
