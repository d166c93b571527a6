using Bunit;
using Elnotia.Configuration;
using Elnotia.UI.Pages;

namespace Elnotia.Tests;

/// <summary>
/// Renders the console as the program does: the services registered by Program, scripts answered
/// loosely (there is no browser), HOME in a temporary folder.
/// </summary>
public sealed class ConsoleRender : IDisposable
{
    public TestHome Home { get; } = new();
    public BunitContext Context { get; } = new();
    public IRenderedComponent<Dashboard> Console { get; }

    /// <param name="setup">Changes the saved profile before the console opens, e.g. the cards of a column.</param>
    public ConsoleRender(Action<ElnotiaProfile>? setup = null)
    {
        Program.AddElnotiaServices(Context.Services);
        Context.JSInterop.Mode = JSRuntimeMode.Loose;
        if (setup != null)
        {
            var profiles = Service<IProfileManager>();
            setup(profiles.CurrentProfile);
            profiles.SaveProfile(profiles.CurrentProfile);
        }
        Console = Context.Render<Dashboard>();
    }

    public T Service<T>() where T : notnull => (T)Context.Services.GetService(typeof(T))!;

    public void Dispose()
    {
        Context.Dispose();
        Home.Dispose();
    }
}
