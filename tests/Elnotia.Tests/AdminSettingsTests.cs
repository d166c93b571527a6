/*
 * Drives the admin settings modal with bUnit against Program's services, under a temporary HOME.
 * The test moves the UI scale slider and close mode, switches the AI provider and Ollama endpoint,
 * then reads them back through a second provider. Next it points the update feed at a local
 * HttpListener and checks the newer, equal and unreachable cases. Last, it shows the crash log and
 * clears it.
 */
using System.Net;
using Bunit;
using Elnotia.Audio;
using Elnotia.Configuration;
using Elnotia.UI.Components;
using Elnotia.Updates;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace Elnotia.Tests;

public class AdminSettingsTests
{
    [Fact]
    public async Task SettingsAreSavedUpdatesCheckedAndCrashLogCleared()
    {
        using var home = new TestHome();
        // Creating ai_dj also creates its parent, and Parent is that .elnotia folder, which is
        // where crash.log goes.
        var elnotia = Directory.CreateDirectory(Path.Combine(home.Path, ".elnotia", "ai_dj")).Parent.FullName;
        // The endpoint uses a port from TestHome.FreePort on which no listener is started, so
        // nothing can answer an Ollama request.
        File.WriteAllText(Path.Combine(elnotia, "ai_dj", "brain_config.json"), $"{{\"OllamaEndpoint\": \"http://127.0.0.1:{TestHome.FreePort()}\"}}");
        File.WriteAllText(Path.Combine(elnotia, "crash.log"), "Boom at the mixer");
        using var ctx = new BunitContext();
        Program.AddElnotiaServices(ctx.Services);
        var cut = ctx.Render<AdminSettingsModal>(p => p.Add(m => m.IsOpen, true));
        // Each step runs on the renderer's dispatcher, so a re-render from a service event cannot
        // slip between finding an element and using it.
        Task Do(Action step) => cut.InvokeAsync(step);
        // Tab clicks synchronously, while Press awaits ClickAsync so that an async handler such as
        // the update check has finished before the next assertion reads the markup.
        Task Tab(string label) => Do(() => cut.FindAll("button").First(b => b.TextContent.Contains(label)).Click());
        Task Press(string label) => cut.InvokeAsync(() => cut.FindAll("button").First(b => b.TextContent.Contains(label)).ClickAsync(new MouseEventArgs()));

        // 250 is above the slider's range, and the markup must show it clamped to 200%.
        await Do(() => cut.Find("input[type=range]").Input(new ChangeEventArgs { Value = "250" }));
        Assert.Contains("200%", cut.Markup);
        // By the later assertion, 50 is saved as 80, so the lower bound is applied as well.
        await Do(() => cut.Find("input[type=range]").Input(new ChangeEventArgs { Value = "50" }));
        await Do(() => cut.Find("select").Change(new ChangeEventArgs { Value = "MinimizeToTray" }));
        await Tab("AI & LLM");
        await Do(() => cut.Find("select").Change(new ChangeEventArgs { Value = "OllamaLocal" }));
        await Do(() => cut.Find("input[placeholder='http://localhost:11434']").Change(new ChangeEventArgs { Value = "http://127.0.0.1:1" }));
        // A fresh provider reads the settings from disk, so these asserts see what the modal
        // persisted and not its live instances.
        using (var saved = Program.AddElnotiaServices(new ServiceCollection()).BuildServiceProvider())
        {
            var profile = saved.GetRequiredService<IProfileManager>().CurrentProfile;
            Assert.Equal((80, CloseToTrayMode.MinimizeToTray), (profile.UiScalePercentage, profile.CloseMode));
            var brain = saved.GetRequiredService<AiDjBrainService>().Config;
            Assert.Equal((DjBrainProvider.OllamaLocal, "http://127.0.0.1:1"), (brain.Provider, brain.OllamaEndpoint));
        }

        // The cast reaches FeedUrl, which has a setter on UpdateService but is not on
        // IUpdateService.
        var updates = (UpdateService)ctx.Services.GetRequiredService<IUpdateService>();
        // HttpListener prefixes must end in '/', so the feed URL keeps its trailing slash.
        updates.FeedUrl = $"http://127.0.0.1:{TestHome.FreePort()}/";
        // The listener loop reads this captured variable on each request, so changing it later
        // changes the next answer.
        string latest = "99.0.0";
        using var feed = new HttpListener();
        feed.Prefixes.Add(updates.FeedUrl);
        feed.Start();
        // The serving loop is never awaited. Once the listener stops, the pending GetContextAsync
        // fails and the loop ends unobserved.
        _ = Task.Run(async () =>
        {
            while (feed.IsListening)
            {
                var c = await feed.GetContextAsync();
                // Only latestVersion is sent, so DownloadUrl keeps its empty default after
                // deserialising.
                await c.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes($"{{\"latestVersion\":\"{latest}\"}}"));
                c.Response.Close();
            }
        });
        await Tab("Updates");
        await Press("Check for Updates");
        Assert.Contains("Update available: v99.0.0", cut.Markup);
        // The feed now gives the running version, so latest > current is false and the status is
        // NoUpdate.
        latest = updates.CurrentVersion;
        await Press("Check for Updates");
        Assert.Contains($"Elnotia is up to date (v{updates.CurrentVersion}).", cut.Markup);
        // After Stop, the GET fails. CheckForUpdatesAsync catches the exception and returns Error
        // with its message, and the modal shows that message.
        feed.Stop();
        await Press("Check for Updates");
        Assert.Contains("Update check status: Connection refused", cut.Markup);

        await Tab("Logs");
        Assert.Contains("Boom at the mixer", cut.Markup);
        // Press awaits the handler, so the file is already deleted when the next assertions run.
        await Press("Clear Logs");
        Assert.Contains("Logs cleared.", cut.Markup);
        Assert.False(File.Exists(Path.Combine(elnotia, "crash.log")));
    }
}
