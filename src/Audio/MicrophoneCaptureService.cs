/*
 * StartCapture opens a WASAPI capture whose callback passes each buffer to a resampler, and the
 * resampler hands each output chunk to OnPcm. OnPcm applies the selected effect, measures the peak
 * and sends the same array to the bounded channel, the monitor and the virtual output. _lock
 * guards the capture and output fields. UpdateMonitor opens the default-device monitor only while
 * capture runs and monitoring or mic test is on, so a flag set before StartCapture takes effect
 * once capture starts.
 */
using System.Threading.Channels;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Elnotia.Audio;

public class MicrophoneDevice
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>
/// Captures a WASAPI microphone, resamples it to 16-bit stereo 44.1 kHz, applies the voice effect
/// whose provider Id is <see cref="CurrentEffect"/> and writes it to <see cref="MicrophoneStream"/>.
/// It can also play the processed voice back on the default output (monitoring, mic test) and on a
/// chosen output device (a virtual cable). Without a sound device it lists nothing and stays idle.
/// </summary>
public class MicrophoneCaptureService
{
    /// <summary>
    /// The format OnPcm handles and the output buffers expect: 4 bytes per frame, so one second is
    /// 176400 bytes.
    /// </summary>
    private static readonly WaveFormat PcmFormat = new(44100, 16, 2);
    private readonly VoiceEffectLoader _effects;
    /// <summary>
    /// Holds at most 100 chunks. When it is full the oldest is dropped, so a slow reader gets
    /// recent audio and capture never waits.
    /// </summary>
    private readonly Channel<byte[]> _channel = Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(100) { FullMode = BoundedChannelFullMode.DropOldest });
    private readonly object _lock = new();
    private WasapiRecorder? _capture;
    /// <summary>
    /// The id the running capture was opened with. StartCapture compares it to decide whether to
    /// restart.
    /// </summary>
    private string? _deviceId;
    private Output? _monitor, _virtualOut;
    private bool _isMonitoring, _isMicTestMode;

    public MicrophoneCaptureService(VoiceEffectLoader effects) => _effects = effects;

    public ChannelReader<byte[]> MicrophoneStream => _channel.Reader;
    /// <summary>
    /// If no provider has this Id, OnPcm passes the audio through unchanged.
    /// </summary>
    public string CurrentEffect { get; set; } = nameof(VoiceEffect.None);
    /// <summary>Peak of the last processed chunk, 0 to 1.</summary>
    public float InputLevel { get; private set; }

    public bool IsMonitoring
    {
        get => _isMonitoring;
        // The setter opens or closes the monitor output at once through UpdateMonitor.
        set { _isMonitoring = value; UpdateMonitor(); }
    }

    public bool IsMicTestMode
    {
        get => _isMicTestMode;
        set { _isMicTestMode = value; UpdateMonitor(); }
    }

    /// <summary>
    /// Returns an empty list when enumeration throws, such as on a machine with no audio subsystem.
    /// </summary>
    public List<MicrophoneDevice> GetDevices()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            return enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                .Select(d => new MicrophoneDevice { Id = d.ID, Name = d.FriendlyName }).ToList();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MicrophoneCaptureService] No capture devices: {ex.Message}");
            return new();
        }
    }

    /// <summary>
    /// Starts capturing the device (an empty id means the system default). Capturing the same
    /// device again leaves it running.
    /// </summary>
    public void StartCapture(string? deviceId)
    {
        lock (_lock)
        {
            // Null and "" compare as different here, although both open the default device, so
            // switching between them restarts capture.
            if (_capture == null || _deviceId != deviceId)
            {
                // StopCapture takes _lock again, which is allowed because C# locks are reentrant.
                StopCapture();
                try
                {
                    using var enumerator = new MMDeviceEnumerator();
                    var device = string.IsNullOrEmpty(deviceId)
                        ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console)
                        : enumerator.GetDevice(deviceId);
                    var capture = new WasapiRecorderBuilder().WithDevice(device).Build();
                    var resampler = new ContinuousAudioResampler(capture.WaveFormat);
                    // OnPcm runs from this callback and does not take _lock.
                    capture.DataAvailable += (data, flags, position, qpc) =>
                    {
                        var bytes = data.ToArray();
                        resampler.Process(bytes, bytes.Length, OnPcm);
                    };
                    capture.StartRecording();
                    // Both fields are set only after StartRecording succeeds. A failure leaves
                    // them null, so the next call tries again.
                    _capture = capture;
                    _deviceId = deviceId;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[MicrophoneCaptureService] Capture unavailable: {ex.Message}");
                }
            }
        }
        // Runs after capture has started, so a monitor requested earlier can open now.
        UpdateMonitor();
    }

    public void StopCapture()
    {
        lock (_lock)
        {
            if (_capture == null) return;
            try
            {
                _capture.StopRecording();
                _capture.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MicrophoneCaptureService] Stop failed: {ex.Message}");
            }
            _capture = null;
            _deviceId = null;
            // Reset so the level reads 0 while stopped, not the last chunk's peak.
            InputLevel = 0;
        }
    }

    public void StopMonitoringPlayback()
    {
        lock (_lock) CloseOutput(ref _monitor);
    }

    /// <summary>
    /// Also plays the processed voice on the given output device; null stops that output.
    /// </summary>
    public void SetVirtualOutputDevice(string? deviceId)
    {
        lock (_lock)
        {
            CloseOutput(ref _virtualOut);
            // A null or empty id only closes the output. A failed open returns null, so
            // _virtualOut stays null.
            if (!string.IsNullOrEmpty(deviceId)) _virtualOut = OpenOutput(deviceId);
        }
    }

    private void UpdateMonitor()
    {
        lock (_lock)
        {
            // The monitor stays open while either flag is set. A failed open leaves _monitor null,
            // so the next call retries.
            if (!(_isMonitoring || _isMicTestMode)) CloseOutput(ref _monitor);
            else if (_monitor == null && _capture != null) _monitor = OpenOutput(null);
        }
    }

    private void OnPcm(byte[] pcm)
    {
        // The provider is looked up again for every chunk, so a change to CurrentEffect applies
        // from the next chunk. Any change the effect makes is in pcm itself.
        _effects.AvailableProviders.FirstOrDefault(p => p.Id == CurrentEffect)?.Process(pcm);

        int peak = 0;
        // Reads little-endian signed 16-bit samples. For example, bytes 0x00 and 0x80 give -32768,
        // whose absolute value 32768 makes InputLevel 1.0. An odd trailing byte is ignored.
        for (int i = 0; i + 1 < pcm.Length; i += 2)
            peak = Math.Max(peak, Math.Abs((int)(short)(pcm[i] | (pcm[i + 1] << 8))));
        InputLevel = peak / 32768f;

        // The channel, the monitor and the virtual output all receive this same array.
        _channel.Writer.TryWrite(pcm);
        // The outputs are read without _lock. With DiscardOnBufferOverflow set, a buffer drops
        // audio instead of throwing when its player falls behind.
        _monitor?.Buffer.AddSamples(pcm, 0, pcm.Length);
        _virtualOut?.Buffer.AddSamples(pcm, 0, pcm.Length);
    }

    private sealed record Output(WasapiPlayer Player, BufferedWaveProvider Buffer);

    private static Output? OpenOutput(string? deviceId)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var device = deviceId == null
                ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console)
                : enumerator.GetDevice(deviceId);
            var buffer = new BufferedWaveProvider(PcmFormat) { DiscardOnBufferOverflow = true };
            // Plays with 50 ms latency, so the monitor follows the voice closely.
            var output = new WasapiPlayerBuilder().WithDevice(device).WithLatency(50).Build();
            output.Init(buffer);
            output.Play();
            return new Output(output, buffer);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MicrophoneCaptureService] Output unavailable: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The field is cleared before stopping, so a failed Stop or Dispose still leaves it null.
    /// </summary>
    private static void CloseOutput(ref Output? output)
    {
        var current = output;
        output = null;
        if (current == null) return;
        try
        {
            current.Player.Stop();
            current.Player.Dispose();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MicrophoneCaptureService] Output stop failed: {ex.Message}");
        }
    }
}
