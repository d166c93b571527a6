// Tests change process-wide state (HOME, ELNOTIA_* variables), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elnotia.Tests;

/// <summary>
/// Points HOME (and so ~/.elnotia) at a fresh temporary folder for the test that creates it.
/// </summary>
public sealed class TestHome : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("elnotia-test-").FullName;

    public TestHome()
    {
        Environment.SetEnvironmentVariable("HOME", Path);
        // The public-address lookup goes to a closed port here, never out of this machine.
        Environment.SetEnvironmentVariable("ELNOTIA_PUBLIC_IP_URL", "http://127.0.0.1:9/");
    }

    /// <summary>A loopback port that nothing listens on right now.</summary>
    public static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>One second of a mono 22.05 kHz tone, written to a WAV file (a voice sample or a jingle).</summary>
    public static void WriteToneWav(string path, int amplitude = 8000)
    {
        using var writer = new NAudio.Wave.WaveFileWriter(path, new NAudio.Wave.WaveFormat(22050, 16, 1));
        writer.WriteSamples(Enumerable.Range(0, 22050).Select(i => (short)(amplitude * Math.Sin(i * 0.1))).ToArray(), 0, 22050);
    }

    /// <summary>A 440 Hz stereo 44.1 kHz WAV of the given length, as bytes a test server streams.</summary>
    public static byte[] SineWav(int seconds)
    {
        var wav = new MemoryStream();
        using (var writer = new NAudio.Wave.WaveFileWriter(wav, new NAudio.Wave.WaveFormat(44100, 16, 2)))
            for (int i = 0; i < 44100 * seconds; i++)
            {
                float s = 0.5f * MathF.Sin(i * 2 * MathF.PI * 440 / 44100);
                writer.WriteSample(s);
                writer.WriteSample(s);
            }
        return wav.ToArray();
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}
