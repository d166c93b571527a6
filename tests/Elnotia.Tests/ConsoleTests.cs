using Bunit;
using Elnotia.Configuration;

namespace Elnotia.Tests;

public class ConsoleTests
{
    [Fact]
    public void ConsoleOpensWithTheDefaultProfilesColumnsAndCards()
    {
        using var console = new ConsoleRender();
        var profile = console.Service<IProfileManager>().CurrentProfile;
        var columns = console.Console.FindAll(".elnotia-column");
        Assert.Equal(profile.ColumnCount, columns.Count);
        Assert.Equal(profile.LeftColumnCards, columns[0].QuerySelectorAll(".elnotia-draggable-item").Select(e => e.Id));
        Assert.Contains("Live Station Chat", console.Console.Markup);
    }

    [Fact]
    public async Task LayoutChangesMadeOnTheConsoleAreThereAfterAReload()
    {
        using var console = new ConsoleRender();
        var page = console.Console;
        Task Click(string selector) => page.InvokeAsync(() => page.Find(selector).Click());
        Task ClickText(string text) => page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Contains(text)).Click());

        await ClickText("Add / Manage Cards");
        await ClickText("FM Broadcast Processor");
        await Click("#card-soundboard .elnotia-collapse-btn");
        await Click("#card-queue .elnotia-dots-btn");
        await page.InvokeAsync(() => page.Instance.OnCardDropped(1, 0, "col-2", "col-0"));
        if (!page.Markup.Contains("CUSTOMIZE CONSOLE CARDS", StringComparison.OrdinalIgnoreCase)) await ClickText("Add / Manage Cards");
        await ClickText("4 Columns");
        await page.InvokeAsync(() => page.FindAll("input.elnotia-input[placeholder]")[1].Change("Decks"));

        var saved = new ProfileManager().CurrentProfile;
        Assert.Equal(4, saved.ColumnCount);
        Assert.Equal("Decks", saved.ColumnNames[1]);
        Assert.Contains("card-soundboard", saved.CollapsedCards);
        var cards = saved.MultiColumnCards.SelectMany(c => c).ToList();
        Assert.Contains("card-audio-processor", cards);
        Assert.DoesNotContain("card-queue", cards);
        Assert.Equal("card-media-player", saved.MultiColumnCards[0][0]);
    }
}
