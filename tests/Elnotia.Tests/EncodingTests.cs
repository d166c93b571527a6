/*
 * Tests the encoding side. A PCM tone fed through the transcoder comes out as MP3 at the chosen
 * bitrate, which ffprobe confirms. The FFmpeg service reports a binary missing when ELNOTIA_FFMPEG
 * points nowhere, and its recheck finds ffmpeg again once the variable is cleared.
 */
using System.Diagnostics;
using System.Threading.Channels;
using Elnotia.Encoding;
using Microsoft.Extensions.DependencyInjection;

namespace Elnotia.Tests;

public class EncodingTests
{
    [Fact]
    public async Task PcmBecomesMp3AtTheChosenBitrate()
    {
        using var services = Program.AddElnotiaServices(new ServiceCollection()).BuildServiceProvider();
        var transcoder = services.GetRequiredService<MultiFormatTranscoder>();
        var pcm = Channel.CreateUnbounded<byte[]>();
        // This is two seconds of 16-bit stereo at 44100 Hz: 44100 frames × 4 bytes × 2 = 352800
        // bytes. Because i / 2 is integer division, each sample value goes to both channels of one
        // frame.
        var tone = new byte[44100 * 4 * 2];
        for (int i = 0; i < tone.Length / 2; i++)
            BitConverter.TryWriteBytes(tone.AsSpan(i * 2), (short)(8000 * Math.Sin(i / 2 * 2 * Math.PI * 440 / 44100)));
        pcm.Writer.TryWrite(tone);

        transcoder.SetFormat(AudioFormat.Mp3, 96);
        transcoder.StartTranscoding(pcm.Reader);
        var encoded = new MemoryStream();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // At 96 kbit/s one second of MP3 is 12000 bytes, so the loop gathers about a second of
        // output. The 20 s token ends the wait if output stalls.
        while (encoded.Length < 12000)
            encoded.Write(await transcoder.OutputStream.ReadAsync(timeout.Token));
        transcoder.StopTranscoding();

        string file = Path.GetTempFileName();
        File.WriteAllBytes(file, encoded.ToArray());
        var probe = Process.Start(new ProcessStartInfo("ffprobe",
            $"-v error -show_entries stream=codec_name,bit_rate -of csv=p=0 {file}") { RedirectStandardOutput = true })!;
        string result = probe.StandardOutput.ReadToEnd().Trim();
        probe.WaitForExit();
        File.Delete(file);
        Assert.Equal("mp3,96000", result);
    }

    [Fact]
    public void MissingFfmpegIsReportedAndRecheckFindsItAgain()
    {
        Environment.SetEnvironmentVariable("ELNOTIA_FFMPEG", "/nonexistent/ffmpeg");
        try
        {
            using var services = Program.AddElnotiaServices(new ServiceCollection()).BuildServiceProvider();
            var ffmpeg = services.GetRequiredService<IFFmpegService>();
            Assert.False(ffmpeg.IsInstalled);

            Environment.SetEnvironmentVariable("ELNOTIA_FFMPEG", null);
            Assert.True(ffmpeg.CheckInstallation());
            Assert.True(ffmpeg.IsInstalled);
        }
        finally
        {
            // The variable is process-wide, so it is cleared even on failure to keep other tests
            // from seeing it.
            Environment.SetEnvironmentVariable("ELNOTIA_FFMPEG", null);
        }
    }
}
