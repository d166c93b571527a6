/*
 * Opens the console through ConsoleRender and checks the default layout. Changes made on the
 * console must be saved to disk, where a new ProfileManager reads them back. Loading another
 * profile on the station settings card switches the cards and leaves Default.json unchanged, and a
 * saved format and bitrate reach the active station and the encoding card.
 */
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
        // The card ids in the first column must match the profile's LeftColumnCards, in the same
        // order.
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
        // Collapsing the soundboard must add it to CollapsedCards.
        await Click("#card-soundboard .elnotia-collapse-btn");
        // The queue card's dots button must take it off the layout, as checked below.
        await Click("#card-queue .elnotia-dots-btn");
        await page.InvokeAsync(() => page.Instance.OnCardDropped(1, 0, "col-2", "col-0"));
        // The card manager may have closed after the earlier steps, so it is reopened only when
        // its heading is missing.
        if (!page.Markup.Contains("CUSTOMIZE CONSOLE CARDS", StringComparison.OrdinalIgnoreCase)) await ClickText("Add / Manage Cards");
        await ClickText("4 Columns");
        // The second placeholder input names the second column, which is saved as ColumnNames[1].
        await page.InvokeAsync(() => page.FindAll("input.elnotia-input[placeholder]")[1].Change("Decks"));

        // A new ProfileManager reads from disk, so these checks see only what the console saved.
        var saved = new ProfileManager().CurrentProfile;
        Assert.Equal(4, saved.ColumnCount);
        Assert.Equal("Decks", saved.ColumnNames[1]);
        Assert.Contains("card-soundboard", saved.CollapsedCards);
        var cards = saved.MultiColumnCards.SelectMany(c => c).ToList();
        Assert.Contains("card-audio-processor", cards);
        Assert.DoesNotContain("card-queue", cards);
        Assert.Equal("card-media-player", saved.MultiColumnCards[0][0]);
    }

    [Fact]
    public void ConsoleFollowsAProfileLoadedOnTheSettingsCardAndGoesLiveInItsSavedFormat()
    {
        using var console = new ConsoleRender(p =>
        {
            p.MultiColumnCards = new() { new() { "card-station-settings" }, new() { "card-soundboard" } };
            // A second profile, "Gig", is saved during setup so that the settings card can list
            // it.
            new ProfileManager().SaveProfile(new ElnotiaProfile { ProfileName = "Gig", MultiColumnCards = new() { new() { "card-encoding" }, new() { "card-polls" } } });
        });
        var page = console.Console;
        // Wait blocks until each step has run on the renderer's dispatcher.
        void Run(Action step) => page.InvokeAsync(step).Wait();
        string File(string name) => System.IO.File.ReadAllText(Path.Combine(console.Home.Path, ".elnotia", "profiles", name));
        var defaultJson = File("Default.json");

        Run(() => page.Find("#card-station-settings select").Change("Gig"));
        Assert.Equal(new[] { "card-encoding", "card-polls" }, page.FindAll(".elnotia-draggable-item").Select(e => e.Id));
        // Opening station settings adds its card to Gig's saved layout, and Default.json must stay
        // byte-identical.
        Run(() => page.Find("button[title='Open Station Settings']").Click());
        Assert.Contains("card-station-settings", File("Gig.json"));
        Assert.Equal(defaultJson, File("Default.json"));

        // The second and third selects on the card set the audio format and the bitrate.
        Run(() => page.FindAll("#card-station-settings select")[1].Change("Aac"));
        Run(() => page.FindAll("#card-station-settings select")[2].Change("96"));
        Run(() => page.FindAll("#card-station-settings button").First(b => b.TextContent == "Save Configuration").Click());
        var primary = console.Service<Elnotia.Server.IMultiStationManager>().GetActiveStation().Config;
        Assert.Equal(("Aac", 96), (primary.AudioFormat, primary.Bitrate));
        // The encoding card must pick up the new bitrate shortly after the save.
        page.WaitForAssertion(() => Assert.Equal("96", page.FindAll("#card-encoding select").Last().GetAttribute("value")), TimeSpan.FromSeconds(5));
    }
}
