namespace Elnotia.Tests;

/// <summary>
/// Points HOME (and so ~/.elnotia) at a fresh temporary folder for the test that creates it.
/// </summary>
public sealed class TestHome : IDisposable
{
    private static readonly SemaphoreSlim Gate = new(1, 1); // not Monitor: async tests end on another thread
    public string Path { get; }

    public TestHome()
    {
        Gate.Wait();
        Path = Directory.CreateTempSubdirectory("elnotia-test-").FullName;
        Environment.SetEnvironmentVariable("HOME", Path);
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { }
        Gate.Release();
    }
}
