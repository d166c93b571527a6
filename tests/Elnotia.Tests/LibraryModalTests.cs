/*
 * Drives the music library modal of the rendered console. The first test adds a folder through the
 * dialog, waits for indexing, checks the track list and subfolder tree, then enqueues only a
 * subfolder. The second test checks that removing a folder keeps the tracks of a sibling folder
 * whose path starts with the same text.
 */
using Bunit;
using Elnotia.Audio;

namespace Elnotia.Tests;

public class LibraryModalTests
{
    [Fact]
    public async Task LibraryModalScansAFolderIntoTreeAndListAndEnqueuesASubfolder()
    {
        // One column holds only the playlist manager card, and the second column is empty.
        using var console = new ConsoleRender(p => p.MultiColumnCards = new() { new() { "card-playlist-manager" }, new() });
        var music = Directory.CreateDirectory(Path.Combine(console.Home.Path, "Music", "Rock")).Parent!.FullName;
        PlayerTests.WriteWav(Path.Combine(music, "Alpha - One.wav"), 1000);
        PlayerTests.WriteWav(Path.Combine(music, "Rock", "Beta - Two.wav"), 2000);
        var player = console.Service<LocalMusicPlayerService>();
        var c = console.Console;
        // The lookup and the click both run inside one InvokeAsync on the renderer's dispatcher.
        Task Press(string selector, string text) => c.InvokeAsync(() => c.FindAll(selector).First(e => e.TextContent.Contains(text)).Click());
        var dialogPath = Environment.GetEnvironmentVariable("ELNOTIA_DIALOG_PATH");
        // ELNOTIA_DIALOG_PATH points at the music folder while the folder is added. The old value
        // is restored in finally because the variable is process-wide.
        Environment.SetEnvironmentVariable("ELNOTIA_DIALOG_PATH", music);
        try
        {
            await Press(".elnotia-card-body button", "Open Music Library");
            await Press(".studio-modal button", "+ Add Music Folder");
            // There are two wav files, one in Music and one in Rock, so the toast should report 2.
            // The wait allows up to 10 s for indexing.
            c.WaitForAssertion(() => Assert.Contains("Indexed 2 tracks", c.Find(".studio-tool-toast").TextContent), TimeSpan.FromSeconds(10));
        }
        finally
        {
            Environment.SetEnvironmentVariable("ELNOTIA_DIALOG_PATH", dialogPath);
        }
        Assert.Equal(2, c.FindAll(".studio-table-row").Count);
        await c.InvokeAsync(() => c.Find("button[title='Toggle subfolder tree']").Click());
        // Rock holds one track, shown as (1) beside its name.
        Assert.Equal("(1)", c.Find(".studio-subfolder-count").TextContent);

        await Press(".studio-batch-link", "Clear All Tracks");
        Assert.Empty(player.Playlist);
        // After the clear, enqueuing Rock alone should add just Beta - Two, whose title is Two.
        await Press(".studio-subfolder-name", "Rock");
        await Press(".studio-modal button", "+ Enqueue Folder");
        c.WaitForAssertion(() => Assert.Equal("Two", Assert.Single(player.Playlist).Title));
        Assert.Single(c.FindAll(".studio-table-row"));
    }

    [Fact]
    public async Task RemovingAFolderKeepsTheTracksOfAFolderWhoseNameStartsTheSame()
    {
        string music = "", music2 = "";
        using var console = new ConsoleRender(p =>
        {
            p.MultiColumnCards = new() { new() { "card-playlist-manager" }, new() };
            var home = Environment.GetEnvironmentVariable("HOME")!;
            music = Directory.CreateDirectory(Path.Combine(home, "Music")).FullName;
            music2 = Directory.CreateDirectory(Path.Combine(home, "Music2")).FullName;
            File.WriteAllText(Path.Combine(home, ".elnotia", "music_folders.json"), System.Text.Json.JsonSerializer.Serialize(new[] { music, music2 }));
        });
        PlayerTests.WriteWav(Path.Combine(music, "Alpha - One.wav"), 1000);
        PlayerTests.WriteWav(Path.Combine(music2, "Beta - Two.wav"), 2000);
        var player = console.Service<LocalMusicPlayerService>();
        player.AddTracks(new[] { Path.Combine(music, "Alpha - One.wav"), Path.Combine(music2, "Beta - Two.wav") });
        var c = console.Console;
        await c.InvokeAsync(() => c.FindAll(".elnotia-card-body button").First(e => e.TextContent.Contains("Open Music Library")).Click());

        // The first remove button removes Music. Music2 begins with the same text, so matching by
        // prefix would wrongly drop Beta - Two as well.
        await c.InvokeAsync(() => c.FindAll("button[title='Remove this folder and its tracks from library']")[0].Click());
        Assert.Equal("Two", Assert.Single(player.Playlist).Title);
    }
}
