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

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}
