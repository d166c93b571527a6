using System.Collections.Concurrent;
using System.Threading.Channels;

namespace Elnotia.Server;

/// <summary>
/// Fans one station's encoded stream out to every listener connected to its mount. Each listener
/// has its own bounded queue: one that falls behind loses chunks and never holds up the others.
/// The first chunk of each broadcast is its header (the transcoder's first output), which a
/// listener who joins later gets before the live chunks.
/// </summary>
public class BroadcastHub
{
    private const int ListenerQueueChunks = 64;
    private readonly ConcurrentDictionary<Channel<byte[]>, (string Address, DateTime ConnectedAt)> _listeners = new();
    private readonly object _lock = new();
    private CancellationTokenSource? _cts;
    private byte[]? _header;

    public bool IsBroadcasting { get; private set; }
    public int ActiveClientCount => _listeners.Count;
    public IReadOnlyList<(string Address, DateTime ConnectedAt)> Listeners => _listeners.Values.ToList();

    public event EventHandler<bool>? BroadcastingStateChanged;

    /// <summary>
    /// Starts sending this encoded stream to the listeners; a stream already being sent is replaced
    /// and the listeners stay connected.
    /// </summary>
    public void StartBroadcasting(ChannelReader<byte[]> encoded)
    {
        bool wasBroadcasting;
        lock (_lock)
        {
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            _header = null;
            var token = _cts.Token;
            _ = Task.Run(() => PumpAsync(encoded, token));
            wasBroadcasting = IsBroadcasting;
            IsBroadcasting = true;
        }
        Console.WriteLine("[BroadcastHub] Broadcasting started");
        if (!wasBroadcasting) BroadcastingStateChanged?.Invoke(this, true);
    }

    /// <summary>Stops sending and ends every listener's response.</summary>
    public void StopBroadcasting()
    {
        lock (_lock)
        {
            if (!IsBroadcasting) return;
            _cts?.Cancel();
            _cts = null;
            IsBroadcasting = false;
            foreach (var listener in _listeners.Keys) listener.Writer.TryComplete();
        }
        Console.WriteLine("[BroadcastHub] Broadcasting stopped");
        BroadcastingStateChanged?.Invoke(this, false);
    }

    private async Task PumpAsync(ChannelReader<byte[]> encoded, CancellationToken token)
    {
        try
        {
            await foreach (var chunk in encoded.ReadAllAsync(token))
                lock (_lock)
                {
                    if (token.IsCancellationRequested) return;
                    _header ??= chunk;
                    foreach (var listener in _listeners.Keys) listener.Writer.TryWrite(chunk);
                }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Writes the stream to one listener from now until the broadcast stops or the listener leaves.
    /// Returns false, writing nothing, while the station is off the air.
    /// </summary>
    internal async Task<bool> ServeAsync(HttpResponse response, string contentType, CancellationToken token)
    {
        var queue = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(ListenerQueueChunks) { FullMode = BoundedChannelFullMode.DropWrite });
        lock (_lock)
        {
            if (!IsBroadcasting) return false;
            if (_header != null) queue.Writer.TryWrite(_header);
            _listeners[queue] = (response.HttpContext.Connection.RemoteIpAddress?.ToString() ?? "", DateTime.UtcNow);
        }
        try
        {
            response.ContentType = contentType;
            response.Headers.CacheControl = "no-cache, no-store";
            await response.StartAsync(token);
            await foreach (var chunk in queue.Reader.ReadAllAsync(token))
            {
                await response.Body.WriteAsync(chunk, token);
                await response.Body.FlushAsync(token);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException) { }
        finally
        {
            _listeners.TryRemove(queue, out _);
        }
        return true;
    }
}
