/*
 * Serves an update feed from a local HttpListener and checks the service's answers for three
 * cases: a newer version, the same version and an unreachable feed. The listener's loop reads the
 * captured latest variable on each request, so changing that variable changes the next reply.
 */
using System.Net;
using Elnotia.Updates;
using Microsoft.Extensions.DependencyInjection;

namespace Elnotia.Tests;

public class UpdateTests
{
    [Fact]
    public async Task FeedOnThisMachineTellsNewerSameAndUnreachable()
    {
        using var sp = Program.AddElnotiaServices(new ServiceCollection()).BuildServiceProvider();
        var updates = (UpdateService)sp.GetRequiredService<IUpdateService>();
        updates.FeedUrl = $"http://127.0.0.1:{TestHome.FreePort()}/latest.json";
        string latest = "99.0.0";
        using var listener = new HttpListener();
        listener.Prefixes.Add(updates.FeedUrl.Replace("latest.json", ""));
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                // Doubled braces escape the JSON braces inside the interpolated string.
                var body = System.Text.Encoding.UTF8.GetBytes($"{{\"latestVersion\":\"{latest}\",\"downloadUrl\":\"http://127.0.0.1/e.zip\"}}");
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });

        var newer = await updates.CheckForUpdatesAsync();
        Assert.Equal(UpdateStatus.UpdateAvailable, newer.Status);
        Assert.Equal("99.0.0", newer.UpdateInfo.LatestVersion);

        // With the feed reporting the running version, the check finds no update.
        latest = updates.CurrentVersion;
        Assert.Equal(UpdateStatus.NoUpdate, (await updates.CheckForUpdatesAsync()).Status);

        listener.Stop();
        // After the listener stops, the check reports Error with a non-empty message instead of
        // throwing.
        var down = await updates.CheckForUpdatesAsync();
        Assert.Equal(UpdateStatus.Error, down.Status);
        Assert.NotEmpty(down.ErrorMessage);
    }
}
