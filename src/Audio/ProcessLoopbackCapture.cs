using System.Threading.Channels;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Elnotia.Audio;

/// <summary>
/// Captures what one process plays (WASAPI process loopback) or, for process id 0, what a render
/// device plays (the given one or the default), as 16-bit stereo 44.1 kHz PCM in
/// <see cref="AudioStream"/>. Without a sound device it stays idle.
/// </summary>
public class ProcessLoopbackCapture
{
    private readonly Channel<byte[]> _channel = Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(100) { FullMode = BoundedChannelFullMode.DropOldest });
    private readonly object _lock = new();
    private WasapiRecorder? _recorder;
    private int _generation;

    public ChannelReader<byte[]> AudioStream => _channel.Reader;

    public static List<(string Id, string Name)> GetRenderDevices()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            return enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
                .Select(d => (d.ID, d.FriendlyName)).ToList();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ProcessLoopbackCapture] No render devices: {ex.Message}");
            return new();
        }
    }

    /// <summary>
    /// Restarts capture: the process's audio when processId is not 0, else the render device
    /// captureDeviceId (or the default one). Process loopback is activated asynchronously.
    /// </summary>
    public void StartCapture(uint processId, string? captureDeviceId = null)
    {
        int generation;
        lock (_lock)
        {
            StopCapture();
            generation = _generation;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                WasapiRecorder recorder;
                if (processId != 0)
                {
                    recorder = await new WasapiRecorderBuilder()
                        .WithProcessLoopback(processId, ProcessLoopbackMode.IncludeTargetProcessTree)
                        .WithFormat(new WaveFormat(44100, 16, 2))
                        .BuildAsync();
                }
                else
                {
                    using var enumerator = new MMDeviceEnumerator();
                    var device = string.IsNullOrEmpty(captureDeviceId)
                        ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console)
                        : enumerator.GetDevice(captureDeviceId);
                    recorder = new WasapiRecorderBuilder().WithDevice(device).WithLoopbackCapture().Build();
                }
                var resampler = new ContinuousAudioResampler(recorder.WaveFormat);
                recorder.DataAvailable += (data, flags, position, qpc) =>
                {
                    var bytes = data.ToArray();
                    resampler.Process(bytes, bytes.Length, pcm => _channel.Writer.TryWrite(pcm));
                };
                lock (_lock)
                {
                    // A StopCapture or StartCapture that came meanwhile wins.
                    if (generation != _generation) { recorder.Dispose(); return; }
                    recorder.StartRecording();
                    _recorder = recorder;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ProcessLoopbackCapture] Capture unavailable: {ex.Message}");
            }
        });
    }

    public void StopCapture()
    {
        lock (_lock)
        {
            _generation++;
            if (_recorder == null) return;
            try
            {
                _recorder.StopRecording();
                _recorder.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ProcessLoopbackCapture] Stop failed: {ex.Message}");
            }
            _recorder = null;
        }
    }
}
