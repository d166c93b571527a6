/*
 * Relays remote streams through one supervisor task, started by the first AddStream, which never
 * leaves its loop and pauses 2 s between passes. Each pass copies the list, starts or stops ffmpeg
 * so the first enabled relay is the active one, then polls each enabled green room that has a
 * passcode. The pump task reads ffmpeg's output and pushes faded, frame-aligned chunks into the
 * bounded channel the mix reads. _lock guards the list, _active and _ffmpeg. Both the pump and the
 * start-up failure path clear _active and switch the relay off, so the next pass moves on to the
 * next enabled relay.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Channels;
using Elnotia.Audio;
using Elnotia.Encoding;
using Elnotia.Metadata;

namespace Elnotia.Server;

/// <summary>
/// Relays remote streams into the mix. The first enabled relay is fetched and decoded by ffmpeg
/// into 16-bit stereo 44.1 kHz PCM on <see cref="RelayAudioStream"/>, which stays the same reader.
/// When that stream ends the relay is switched off and <see cref="ActiveRelayDisconnected"/> is
/// raised. Enabled relays with a passcode have their station's green room
/// ({scheme://host:port}/api/greenroom) polled for new messages.
/// </summary>
public class StreamRelayService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Holds at most 50 chunks. A chunk is at most 16384 bytes, and at 176400 bytes per second of
    /// stereo 16-bit 44.1 kHz audio that is about 4.6 s. When the reader falls behind, the oldest
    /// chunk is dropped, so TryWrite does not fail and the pump never waits.
    /// </summary>
    private readonly Channel<byte[]> _audio = Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(50) { FullMode = BoundedChannelFullMode.DropOldest });
    private readonly List<RelayStreamConfig> _streams = new();
    /// <summary>
    /// One set for all relays, so an id is raised once for the life of the service. Only the
    /// supervisor loop touches it, one poll at a time, so it needs no lock.
    /// </summary>
    private readonly HashSet<string> _seenMessageIds = new();
    private readonly object _lock = new();
    private Task? _supervisor;
    private RelayStreamConfig? _active;
    private Process? _ffmpeg;
    private CancellationTokenSource? _cts;

    public ChannelReader<byte[]> RelayAudioStream => _audio.Reader;

    public IReadOnlyList<RelayStreamConfig> Streams
    {
        // Returns a copy of the list made under the lock, so callers can iterate while streams are
        // added. The config objects inside are the same instances.
        get { lock (_lock) return _streams.ToList(); }
    }

    public event Action? StreamsChanged;
    public event Action<RelayStreamConfig>? StreamStatusUpdated;
    public event Action<RelayStreamConfig>? ActiveRelayDisconnected;
    public event Action<string, ChatMessage>? RemoteGreenRoomMessageReceived;

    public void AddStream(RelayStreamConfig config)
    {
        lock (_lock)
        {
            _streams.Add(config);
            // Started inside the lock, so two concurrent adds cannot start two loops.
            _supervisor ??= Task.Run(SuperviseAsync);
        }
        // Raised after the lock is released, so handlers do not run while holding it.
        StreamsChanged?.Invoke();
    }

    /// <summary>Posts a message to the relay's station green room with its passcode.</summary>
    public async Task<bool> SendRemoteGreenRoomMessageAsync(string streamId, string sender, string text, string color)
    {
        var stream = Streams.FirstOrDefault(s => s.Id == streamId);
        // Returns false without any request when the id is unknown or the passcode is blank.
        if (stream == null || string.IsNullOrWhiteSpace(stream.RemoteGreenRoomPasscode)) return false;
        try
        {
            using var response = await Http.PostAsJsonAsync(GreenRoomUrl(stream),
                new { pin = stream.RemoteGreenRoomPasscode, sender, text, color });
            if (!response.IsSuccessStatusCode)
                Console.WriteLine($"[StreamRelayService] Green room of '{stream.Name}' refused the message: {(int)response.StatusCode}");
            // Non-success statuses are logged and return false. Network, timeout and bad-URL
            // failures are caught below and also return false.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException)
        {
            Console.WriteLine($"[StreamRelayService] Green room of '{stream.Name}' unreachable: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Keeps only the scheme, host and port of the stream URL and appends /api/greenroom. A URL
    /// that does not parse throws UriFormatException, which every caller catches.
    /// </summary>
    private static string GreenRoomUrl(RelayStreamConfig stream) =>
        new Uri(stream.StreamUrl).GetLeftPart(UriPartial.Authority) + "/api/greenroom";

    private async Task SuperviseAsync()
    {
        while (true)
        {
            // Copies outside the lock and compares by reference under it. The relay restarts only
            // when a different config object becomes the first enabled one; editing fields of the
            // active config leaves ffmpeg running.
            var streams = Streams;
            var enabled = streams.FirstOrDefault(s => s.IsEnabled);
            lock (_lock)
            {
                if (enabled != _active)
                {
                    StopRelay();
                    if (enabled != null) StartRelay(enabled);
                }
            }
            // Polls run one after another with a 10 s timeout each, so one pass can take well over
            // the 2 s pause.
            foreach (var stream in streams.Where(s => s.IsEnabled && !string.IsNullOrWhiteSpace(s.RemoteGreenRoomPasscode)))
                await PollGreenRoomAsync(stream);
            await Task.Delay(PollInterval);
        }
    }

    private async Task PollGreenRoomAsync(RelayStreamConfig stream)
    {
        try
        {
            // The passcode is escaped into the query string. Web defaults let camelCase JSON names
            // bind to ChatMessage's properties.
            var messages = await Http.GetFromJsonAsync<List<ChatMessage>>(
                GreenRoomUrl(stream) + "?pin=" + Uri.EscapeDataString(stream.RemoteGreenRoomPasscode),
                new JsonSerializerOptions(JsonSerializerDefaults.Web));
            // A null body counts as empty.
            foreach (var msg in messages ?? new())
                if (_seenMessageIds.Add(msg.Id))
                    RemoteGreenRoomMessageReceived?.Invoke(stream.Id, msg);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or UriFormatException)
        {
            Console.WriteLine($"[StreamRelayService] Green room poll of '{stream.Name}' failed: {ex.Message}");
        }
    }

    private void StartRelay(RelayStreamConfig stream)
    {
        // _active is set before the process starts, so the next supervisor pass sees this relay as
        // current even if start-up fails. The catch below resets it.
        _active = stream;
        var info = new ProcessStartInfo(FFmpegService.ExecutablePath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        // ArgumentList passes each argument whole, so a URL with spaces stays one argument. ffmpeg
        // writes raw little-endian 16-bit, 44100 Hz, 2-channel PCM to stdout, which is 4 bytes per
        // frame.
        foreach (var arg in new[] { "-hide_banner", "-loglevel", "error", "-i", stream.StreamUrl, "-f", "s16le", "-ar", "44100", "-ac", "2", "pipe:1" })
            info.ArgumentList.Add(arg);
        try
        {
            var ffmpeg = Process.Start(info)!;
            // stderr is drained line by line into the log, so ffmpeg does not stall on a full
            // error pipe.
            ffmpeg.ErrorDataReceived += (s, e) => { if (e.Data != null) Console.WriteLine($"[StreamRelayService] {e.Data}"); };
            ffmpeg.BeginErrorReadLine();
            _ffmpeg = ffmpeg;
            _cts = new CancellationTokenSource();
            SetStatus(stream, false, "Connecting...");
            var token = _cts.Token;
            // The token is captured here, so a later StopRelay cancels exactly this pump.
            _ = Task.Run(() => PumpAsync(stream, ffmpeg.StandardOutput.BaseStream, token));
        }
        catch (Exception ex)
        {
            // Switched off so the supervisor does not retry a process that cannot start every 2 s.
            stream.IsEnabled = false;
            _active = null;
            SetStatus(stream, false, $"Cannot start ffmpeg: {ex.Message}");
        }
    }

    private void StopRelay()
    {
        if (_active == null) return;
        _cts?.Cancel();
        // Kill throws InvalidOperationException when the process has already exited; that case is
        // ignored.
        try { _ffmpeg?.Kill(); } catch (InvalidOperationException) { }
        _ffmpeg?.Dispose();
        _ffmpeg = null;
        SetStatus(_active, false, "Idle");
        _active = null;
    }

    /// <summary>
    /// Copies whole frames to the mix with a linear fade over the relay's FadeInSeconds. When
    /// ffmpeg's output ends without a stop, the relay has dropped.
    /// </summary>
    private async Task PumpAsync(RelayStreamConfig stream, Stream stdout, CancellationToken token)
    {
        var buffer = new byte[16384];
        int filled = 0, read;
        // Fade length in frames. For FadeInSeconds 2 that is 88200 frames, and at frame 44100 the
        // gain is 0.5. With 0 the fade loop never runs and no division happens.
        long fadeFrames = stream.FadeInSeconds * 44100L, frame = 0;
        try
        {
            // Reads after any leftover bytes from the last pass. At most 3 bytes are left over, so
            // the read never gets an empty slice.
            while ((read = await stdout.ReadAsync(buffer.AsMemory(filled), token)) > 0)
            {
                filled += read;
                int whole = filled - filled % 4;
                // The range copies into a new array, so each chunk in the channel is its own and
                // the buffer can be reused.
                var chunk = buffer[..whole];
                for (int i = 0; i < whole && frame < fadeFrames; i += 4, frame++)
                {
                    float gain = (float)frame / fadeFrames;
                    // Left and right samples of one frame get the same gain, and each is truncated
                    // back to short.
                    BitConverter.TryWriteBytes(chunk.AsSpan(i), (short)(BitConverter.ToInt16(chunk, i) * gain));
                    BitConverter.TryWriteBytes(chunk.AsSpan(i + 2), (short)(BitConverter.ToInt16(chunk, i + 2) * gain));
                }
                // The first data after a start marks the relay live.
                if (!stream.IsConnected) SetStatus(stream, true, "Live");
                _audio.Writer.TryWrite(chunk);
                // Moves the partial frame to the front. Example: read 10 into an empty buffer,
                // whole is 8, 2 bytes move to the front and filled becomes 2.
                Array.Copy(buffer, whole, buffer, 0, filled - whole);
                filled -= whole;
            }
        }
        catch (OperationCanceledException) { return; }
        catch (IOException) { }

        bool wasLive;
        lock (_lock)
        {
            // Nothing to report if this relay was stopped or replaced in the meantime.
            if (token.IsCancellationRequested || _active != stream) return;
            wasLive = stream.IsConnected;
            // Switched off so the supervisor does not restart a dropped relay and moves to the
            // next enabled one.
            stream.IsEnabled = false;
            _ffmpeg?.Dispose();
            _ffmpeg = null;
            _active = null;
        }
        // A relay that never produced data is Unreachable. Only a relay that had gone live raises
        // the disconnect event.
        SetStatus(stream, false, wasLive ? "Disconnected" : "Unreachable");
        Console.WriteLine($"[StreamRelayService] Relay '{stream.Name}' {stream.Status.ToLowerInvariant()}");
        if (wasLive) ActiveRelayDisconnected?.Invoke(stream);
    }

    /// <summary>
    /// Runs on the supervisor or the pump thread, so StreamStatusUpdated handlers are called from
    /// either.
    /// </summary>
    private void SetStatus(RelayStreamConfig stream, bool connected, string status)
    {
        stream.IsConnected = connected;
        stream.Status = status;
        StreamStatusUpdated?.Invoke(stream);
    }
}
