namespace Elnotia.Tests;

/// <summary>
/// Points HOME (and so ~/.elnotia) at a fresh temporary folder for the test that creates it.
/// </summary>
public sealed class TestHome : IDisposable
{
    private static readonly object Gate = new();
    public string Path { get; }

    public TestHome()
    {
        Monitor.Enter(Gate);
        Path = Directory.CreateTempSubdirectory("elnotia-test-").FullName;
        Environment.SetEnvironmentVariable("HOME", Path);
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { }
        Monitor.Exit(Gate);
    }
}
