/*
 * Drives the listener-facing cards of the rendered console. Host chat reaches the chat service and
 * the console view, and launching a poll raises the server's PollChanged with its question and
 * options. A blacklisted word makes the HTTP chat endpoint refuse matching senders until the word
 * is removed. The reactions list resets one song, and a freshly rendered dashboard shows and ends
 * a poll opened earlier.
 */
using System.Net;
using System.Net.Http.Json;
using Bunit;
using Elnotia.Metadata;
using Elnotia.Server;

namespace Elnotia.Tests;

public class ListenerCardTests
{
    [Fact]
    public void ChatCardPostsTheHostsMessageAndPollsCardOpensAPoll()
    {
        // Adds the polls card to the second column.
        using var console = new ConsoleRender(p => p.MultiColumnCards[1].Add("card-polls"));
        var ui = console.Console;
        // The console re-renders on its own timers, so each element is found and used in one go.
        void Change(string selector, string value) => ui.InvokeAsync(() => ui.Find(selector).Change(value)).Wait();
        void Click(string selector) => ui.InvokeAsync(() => ui.Find(selector).Click()).Wait();
        Change("#hostChatInput", "hello listeners");
        Click("#hostChatSend");
        Assert.Contains(console.Service<ILiveChatService>().GetRecentMessages(), m => m.IsHost && m.Text == "hello listeners");
        ui.WaitForAssertion(() => Assert.Contains("hello listeners", ui.Find("#consoleChatContainer").TextContent), TimeSpan.FromSeconds(10));

        PollState? opened = null;
        // Captures the poll the server reports when the card launches it.
        console.Service<HttpStreamServer>().PollChanged += (_, poll) => opened = poll;
        Change("#pollQuestion", "Best decade?");
        Change("#pollOption1", "80s");
        Change("#pollOption2", "90s");
        Click("#launchPoll");
        Assert.Equal("Best decade?", opened?.Question);
        Assert.Equal(new[] { "80s", "90s" }, opened!.Options);
        ui.WaitForAssertion(() => Assert.Contains("Best decade?", ui.Markup), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task ChatCardsBlacklistRefusesNicknamesOnTheWebsite()
    {
        int port = TestHome.FreePort();
        using var console = new ConsoleRender(p => p.Port = port);
        var ui = console.Console;
        void Run(Action step) => ui.InvokeAsync(step).Wait();
        // Talks to the stream server on the port set in this console's settings.
        var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        Task<HttpStatusCode> Post(string sender) =>
            http.PostAsJsonAsync("/api/chat", new { sender, text = "hi from " + sender }).ContinueWith(t => t.Result.StatusCode);

        Run(() => ui.Find("#blacklistToggle").Click());
        Run(() => ui.Find("#blacklistWord").Change("spam"));
        Run(() => ui.Find("#blacklistAdd").Click());
        // spam matches inside SpamBot despite the capital letter, so that sender gets 403. Ann
        // contains no blacklisted word.
        Assert.Equal(HttpStatusCode.Forbidden, await Post("SpamBot"));
        Assert.Equal(HttpStatusCode.OK, await Post("Ann"));
        // The word's button reads the word followed by ✕. Clicking it removes the word, so SpamBot
        // is accepted again.
        Run(() => ui.FindAll("button").First(b => b.TextContent == "spam ✕").Click());
        Assert.Equal(HttpStatusCode.OK, await Post("SpamBot"));
        console.Service<HttpStreamServer>().Stop();
    }

    [Fact]
    public void ReactionsListResetsOneSong()
    {
        using var console = new ConsoleRender();
        var reactions = console.Service<ISongReactionService>();
        reactions.CurrentSongKey = "Band A - First";
        reactions.AddReaction("🔥");
        reactions.CurrentSongKey = "Band B - Second";
        reactions.AddReaction("❤️");
        var ui = console.Console;
        ui.InvokeAsync(() => ui.FindAll("button").First(b => b.TextContent == "All songs").Click()).Wait();
        // Picks the Reset button in the branding card whose row text begins with the first song's
        // key.
        ui.InvokeAsync(() => ui.FindAll("#card-web-branding button").First(b => b.TextContent == "Reset" && b.ParentElement!.TextContent.StartsWith("Band A - First")).Click()).Wait();
        Assert.Equal(new[] { "Band B - Second" }, reactions.GetAllCounts().Keys);
    }

    [Fact]
    public void PollsCardOfAReloadedConsoleShowsAndEndsTheOpenPoll()
    {
        using var console = new ConsoleRender(p => p.MultiColumnCards[1].Add("card-polls"));
        var server = console.Service<HttpStreamServer>();
        server.CreatePoll("Best decade?", new List<string> { "80s", "90s" });
        // Renders a second dashboard in the same context, as after a reload, so its polls card
        // must pick up the poll already open on the server.
        var reloaded = console.Context.Render<Elnotia.UI.Pages.Dashboard>();
        Assert.Contains("80s — 0 vote(s)", reloaded.Find("#card-polls").TextContent);
        reloaded.InvokeAsync(() => reloaded.Find("#endPoll").Click()).Wait();
        Assert.Null(server.ActivePoll);
    }
}
