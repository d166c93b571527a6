/*
 * Renders console cards through ConsoleRender and checks that clicks on them reach the services
 * behind them. The profile callback picks which cards appear before rendering. The first test also
 * writes a plugin script where the loader looks, then switches it off and checks the stored state.
 * The second fills in a webhook address and catches the test POST with a local HttpListener.
 */
using System.Net;
using System.Net.Sockets;
using Bunit;
using Elnotia.Plugins;

namespace Elnotia.Tests;

public class PluginCardTests
{
    [Fact]
    public async Task PluginToggleOnThePluginsCardIsKept()
    {
        using var console = new ConsoleRender(p =>
        {
            // Only the plugins card is placed, in the first column with an empty second column, so
            // exactly one ON button exists.
            p.MultiColumnCards = new() { new() { "card-plugins" }, new() };
            // The plugin script is written before rendering, so the loader lists it on first load.
            // It holds nothing but a title line.
            var dir = Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("HOME")!, ".elnotia", "plugins")).FullName;
            File.WriteAllText(Path.Combine(dir, "lyrics.py"), "__title__ = \"Lyrics Ticker\"\n");
        });

        await console.Console.InvokeAsync(() => console.Console.FindAll("#card-plugins button").Single(b => b.TextContent == "ON").Click());

        Assert.False(console.Service<PluginLoader>().Plugins.Single().IsEnabled);
        // A brand-new PluginLoader reading the plugin as disabled shows the toggle was stored, not
        // only held in memory.
        Assert.False(new PluginLoader().Plugins.Single().IsEnabled);
        // The card's summary text is updated after the click.
        Assert.Contains("0 of 1 plugins enabled", console.Console.Find("#card-plugins").TextContent);
    }

    [Fact]
    public async Task DiscordWebhookTestPostsToTheGivenAddress()
    {
        // One free port serves both the listener prefix and the webhook address. The prefix ends
        // in "/" as HttpListener requires, and /hook/abc falls under it.
        int port = TestHome.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/hook/");
        listener.Start();
        using var console = new ConsoleRender(p => p.MultiColumnCards = new() { new() { "card-plugin-discord" }, new() });

        await console.Console.InvokeAsync(() => console.Console.Find("#discord-webhook-url").Change($"http://127.0.0.1:{port}/hook/abc"));
        // Waiting for a request starts before the click so it cannot be missed. The 5-second
        // WaitAsync fails the test if nothing arrives.
        var received = listener.GetContextAsync();
        await console.Console.InvokeAsync(() => console.Console.Find("#discord-test").Click());

        var context = await received.WaitAsync(TimeSpan.FromSeconds(5));
        using var reader = new StreamReader(context.Request.InputStream);
        Assert.Equal(("POST", "/hook/abc"), (context.Request.HttpMethod, context.Request.Url!.AbsolutePath));
        // The posted body must include "Elnotia Studio Test".
        Assert.Contains("Elnotia Studio Test", await reader.ReadToEndAsync());
        context.Response.Close();
    }
}
