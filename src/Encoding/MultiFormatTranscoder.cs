using System.Diagnostics;
using System.Threading.Channels;

namespace Elnotia.Encoding;

/// <summary>The first value is the default format.</summary>
public enum AudioFormat
{
    Mp3,
    Aac,
    Opus,
    Flac
}

/// <summary>
/// Encodes 16-bit stereo 44.1 kHz PCM with ffmpeg (PCM on its stdin, the stream on its stdout)
/// into <see cref="OutputStream"/>, which stays the same reader across restarts. The first chunk of
/// each start is the stream's whole header (Ogg's OpusHead and OpusTags pages, FLAC's fLaC and
/// metadata blocks; empty for MP3 and AAC, which have none).
/// </summary>
public class MultiFormatTranscoder
{
    private readonly Channel<byte[]> _output = Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(500) { FullMode = BoundedChannelFullMode.DropOldest });
    private readonly object _lock = new();
    private AudioFormat _format;
    private int _bitrate = 128;
    private Process? _ffmpeg;
    private CancellationTokenSource? _cts;
    private Task _outputPump = Task.CompletedTask;

    public ChannelReader<byte[]> OutputStream => _output.Reader;

    /// <summary>Takes effect at the next <see cref="StartTranscoding"/>.</summary>
    public void SetFormat(AudioFormat format, int bitrate)
    {
        _format = format;
        _bitrate = bitrate;
    }

    public void StartTranscoding(ChannelReader<byte[]> pcm)
    {
        lock (_lock)
        {
            StopTranscoding();
            while (_output.Reader.TryRead(out _)) { }
            string codec = _format switch
            {
                AudioFormat.Aac => "-c:a aac -f adts",
                AudioFormat.Opus => "-c:a libopus -ar 48000 -f ogg",
                AudioFormat.Flac => "-c:a flac -f flac",
                _ => "-c:a libmp3lame -f mp3"
            };
            var info = new ProcessStartInfo(FFmpegService.ExecutablePath,
                $"-hide_banner -loglevel error -f s16le -ar 44100 -ac 2 -i pipe:0 {codec} -b:a {_bitrate}k -flush_packets 1 pipe:1")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            try
            {
                var ffmpeg = Process.Start(info)!;
                ffmpeg.ErrorDataReceived += (s, e) => { if (e.Data != null) Console.WriteLine($"[MultiFormatTranscoder] {e.Data}"); };
                ffmpeg.BeginErrorReadLine();
                _ffmpeg = ffmpeg;
                _cts = new CancellationTokenSource();
                _ = Task.Run(() => PumpInputAsync(pcm, ffmpeg.StandardInput.BaseStream, _cts.Token));
                _outputPump = Task.Run(() => PumpOutputAsync(ffmpeg.StandardOutput.BaseStream, _format));
                Console.WriteLine($"[MultiFormatTranscoder] Encoding {_format} at {_bitrate} kbps");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MultiFormatTranscoder] Cannot start ffmpeg: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Closes ffmpeg's input so it flushes the last frames, then waits briefly for it to end.
    /// </summary>
    public void StopTranscoding()
    {
        lock (_lock)
        {
            if (_ffmpeg == null) return;
            _cts?.Cancel();
            try
            {
                if (!_ffmpeg.WaitForExit(3000)) _ffmpeg.Kill();
                _outputPump.Wait(3000);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MultiFormatTranscoder] Stop failed: {ex.Message}");
            }
            _ffmpeg.Dispose();
            _ffmpeg = null;
        }
    }

    private static async Task PumpInputAsync(ChannelReader<byte[]> pcm, Stream stdin, CancellationToken token)
    {
        try
        {
            await foreach (var chunk in pcm.ReadAllAsync(token))
                await stdin.WriteAsync(chunk, token);
        }
        catch (OperationCanceledException) { }
        catch (IOException) { } // ffmpeg ended
        finally
        {
            try { stdin.Close(); } catch (IOException) { }
        }
    }

    private async Task PumpOutputAsync(Stream stdout, AudioFormat format)
    {
        _output.Writer.TryWrite(await ReadHeaderAsync(stdout, format));
        var buffer = new byte[8192];
        int read;
        while ((read = await stdout.ReadAsync(buffer)) > 0)
            _output.Writer.TryWrite(buffer[..read]);
    }

    private static async Task<byte[]> ReadHeaderAsync(Stream stdout, AudioFormat format)
    {
        var header = new MemoryStream();
        async Task<byte[]> Read(int count)
        {
            var bytes = new byte[count];
            await stdout.ReadExactlyAsync(bytes);
            header.Write(bytes);
            return bytes;
        }
        try
        {
            if (format == AudioFormat.Opus)
            {
                // Ogg pages until the two header packets have ended (a lacing value below 255 ends one).
                for (int packets = 0; packets < 2;)
                {
                    var page = await Read(27);
                    var lacing = await Read(page[26]);
                    packets += lacing.Count(l => l < 255);
                    await Read(lacing.Sum(l => l));
                }
            }
            else if (format == AudioFormat.Flac)
            {
                await Read(4);
                for (bool last = false; !last;)
                {
                    var block = await Read(4);
                    last = (block[0] & 0x80) != 0;
                    await Read(block[1] << 16 | block[2] << 8 | block[3]);
                }
            }
        }
        catch (EndOfStreamException) { } // ffmpeg ended
        return header.ToArray();
    }
}
