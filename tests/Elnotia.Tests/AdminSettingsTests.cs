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
        var elnotia = Directory.CreateDirectory(Path.Combine(home.Path, ".elnotia", "ai_dj")).Parent.FullName;
        File.WriteAllText(Path.Combine(elnotia, "ai_dj", "brain_config.json"), $"{{\"OllamaEndpoint\": \"http://127.0.0.1:{AiTests.FreePort()}\"}}");
        File.WriteAllText(Path.Combine(elnotia, "crash.log"), "Boom at the mixer");
        using var ctx = new BunitContext();
        Program.AddElnotiaServices(ctx.Services);
        var cut = ctx.Render<AdminSettingsModal>(p => p.Add(m => m.IsOpen, true));
        void Tab(string label) => cut.FindAll("button").First(b => b.TextContent.Contains(label)).Click(new MouseEventArgs());
        void Press(string label) => cut.FindAll("button").First(b => b.TextContent.Contains(label)).ClickAsync(new MouseEventArgs()).Wait();

        cut.Find("input[type=range]").Input(new ChangeEventArgs { Value = "250" });
        Assert.Contains("200%", cut.Markup);
        cut.Find("input[type=range]").Input(new ChangeEventArgs { Value = "50" });
        cut.Find("select").Change(new ChangeEventArgs { Value = "MinimizeToTray" });
        Tab("AI & LLM");
        cut.Find("select").Change(new ChangeEventArgs { Value = "OllamaLocal" });
        cut.Find("input[placeholder='http://localhost:11434']").Change(new ChangeEventArgs { Value = "http://127.0.0.1:1" });
        using (var saved = Program.AddElnotiaServices(new ServiceCollection()).BuildServiceProvider())
        {
            var profile = saved.GetRequiredService<IProfileManager>().CurrentProfile;
            Assert.Equal((80, CloseToTrayMode.MinimizeToTray), (profile.UiScalePercentage, profile.CloseMode));
            var brain = saved.GetRequiredService<AiDjBrainService>().Config;
            Assert.Equal((DjBrainProvider.OllamaLocal, "http://127.0.0.1:1"), (brain.Provider, brain.OllamaEndpoint));
        }

        var updates = (UpdateService)ctx.Services.GetRequiredService<IUpdateService>();
        updates.FeedUrl = $"http://127.0.0.1:{AiTests.FreePort()}/";
        string latest = "99.0.0";
        using var feed = new HttpListener();
        feed.Prefixes.Add(updates.FeedUrl);
        feed.Start();
        _ = Task.Run(async () =>
        {
            while (feed.IsListening)
            {
                var c = await feed.GetContextAsync();
                await c.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes($"{{\"latestVersion\":\"{latest}\"}}"));
                c.Response.Close();
            }
        });
        Tab("Updates");
        Press("Check for Updates");
        Assert.Contains("Update available: v99.0.0", cut.Markup);
        latest = updates.CurrentVersion;
        Press("Check for Updates");
        Assert.Contains($"Elnotia is up to date (v{updates.CurrentVersion}).", cut.Markup);
        feed.Stop();
        Press("Check for Updates");
        Assert.Contains("Update check status: Connection refused", cut.Markup);

        Tab("Logs");
        Assert.Contains("Boom at the mixer", cut.Markup);
        Press("Clear Logs");
        Assert.Contains("Logs cleared.", cut.Markup);
        Assert.False(File.Exists(Path.Combine(elnotia, "crash.log")));
    }
}
