/*
 * Drives the player cards of the rendered console and listens to their output. A soundboard effect
 * reaches the mixer's level while an app is the source. Tagged MP3s added through the file dialog
 * show their tags, play at the right pitch, seek on a progress-bar click and advance with Next.
 * Pause holds the position, and a request queued next goes right after the current track.
 */
using System.Diagnostics;
using System.Threading.Channels;
using Bunit;
using Elnotia.Audio;
using Microsoft.AspNetCore.Components.Web;

namespace Elnotia.Tests;

public class PlayerCardTests
{
    [Fact]
    public async Task SoundboardEffectIsMixedIntoTheStationWhileAnAppIsTheSource()
    {
        // The app named as target process is the station's source, and the effect must be mixed in
        // even then.
        using var console = new ConsoleRender(p => { p.MultiColumnCards = new() { new() { "card-soundboard" }, new() }; p.TargetProcessName = "Spotify"; });
        var mixer = console.Service<AudioDuckingMixer>();
        await console.Console.InvokeAsync(() => console.Console.FindAll("button").First(b => b.TextContent.Contains("Airhorn")).Click());
        float peak = 0;
        // Polls the left level every 10 ms for up to 5 s, stopping once it reaches 0.3.
        for (var start = DateTime.UtcNow; peak < 0.3f && DateTime.UtcNow - start < TimeSpan.FromSeconds(5); await Task.Delay(10))
            peak = Math.Max(peak, mixer.LeftLevel);
        Assert.True(peak >= 0.3f, $"peak {peak}");
    }

    /// <summary>
    /// The left channel's frequency over 0.2 s of the stream from now on, from its zero crossings.
    /// </summary>
    private static async Task<int> Tone(ChannelReader<byte[]> stream)
    {
        // Drops every queued chunk and then waits for the next one, so older audio is not counted.
        while (stream.TryRead(out _)) { }
        await stream.ReadAsync();
        int frames = 0, crossings = 0;
        short last = 0;
        // 8820 frames are 0.2 s at 44100 Hz. Each frame is 4 bytes, and only its first, left
        // sample is read.
        while (frames < 8820)
        {
            var chunk = await stream.ReadAsync(new CancellationTokenSource(5000).Token);
            for (int i = 0; i < chunk.Length; i += 4, frames++)
            {
                short v = BitConverter.ToInt16(chunk, i);
                if (v < 0 != last < 0) crossings++;
                last = v;
            }
        }
        // A sine crosses zero twice per cycle. At 440 Hz, about 176 crossings over 8820 frames
        // give 176 × 44100 / 17640 = 440.
        return crossings * 44100 / (2 * frames);
    }

    [Fact]
    public async Task Mp3sAddedWithFilesShowTheirTagsSeekAndPlayEachToneInTurn()
    {
        using var console = new ConsoleRender(p => p.MultiColumnCards = new() { new() { "card-media-player", "card-console-player" }, new() });
        var ui = console.Console;
        var player = console.Service<LocalMusicPlayerService>();
        var tones = new[] { 440, 660, 880 };
        var files = tones.Select(hz => Path.Combine(console.Home.Path, $"{hz}.mp3")).ToArray();
        foreach (var (hz, file) in tones.Zip(files))
            Process.Start("ffmpeg", new[] { "-v", "error", "-f", "lavfi", "-i", $"sine=frequency={hz}:duration=20",
                "-metadata", $"title=Tone {hz}", "-metadata", $"artist=Band {hz}", file })!.WaitForExit();
        Task Click(string text) => ui.InvokeAsync(() => ui.FindAll("button").First(b => b.TextContent.Contains(text)).Click());

        // The dialog path variable holds the three files joined by | while + Files is clicked, and
        // is cleared afterward.
        Environment.SetEnvironmentVariable("ELNOTIA_DIALOG_PATH", string.Join('|', files));
        await Click("+ Files");
        Environment.SetEnvironmentVariable("ELNOTIA_DIALOG_PATH", null);
        await Click("▶ Play");
        foreach (var hz in tones)
        {
            ui.WaitForAssertion(() => Assert.Contains($"Tone {hz}", ui.Find("#card-media-player").TextContent), TimeSpan.FromSeconds(10));
            Assert.Contains($"Band {hz}", ui.Find("#card-media-player").TextContent);
            Assert.InRange(await Tone(player.MusicStream), hz - 20, hz + 20);
            // The test expects a click at OffsetX 195 to land between 15 and 15.5 s of the 20 s
            // track, three quarters along the bar.
            await ui.InvokeAsync(() => ui.Find(".media-progress").Click(new MouseEventArgs { OffsetX = 195 }));
            Assert.InRange(player.Position.TotalSeconds, 15, 15.5);
            await Click("Next ⏭");
        }
    }

    [Fact]
    public async Task MediaPlayerPauseKeepsThePlaceAndPlayResumesThere()
    {
        using var console = new ConsoleRender(p => p.MultiColumnCards = new() { new() { "card-media-player" }, new() });
        var ui = console.Console;
        var player = console.Service<LocalMusicPlayerService>();
        var file = Path.Combine(console.Home.Path, "Band - Song.wav");
        PlayerTests.WriteWav(file, 4000, seconds: 10);
        player.AddTracks(new[] { file });
        Task Click(string text) => ui.InvokeAsync(() => ui.FindAll("button").First(b => b.TextContent.Contains(text)).Click());

        await Click("▶ Play");
        player.Seek(TimeSpan.FromSeconds(8));
        await Click("⏸ Pause");
        var at = player.Position;
        await Task.Delay(300);
        Assert.Equal(at, player.Position);
        await Click("▶ Play");
        Assert.True(player.IsPlaying);
        // Play must resume from the paused place, allowing up to half a second of playback since
        // then.
        Assert.InRange(player.Position.TotalSeconds, 8, at.TotalSeconds + 0.5);
    }

    [Fact]
    public async Task RequestQueuedNextFromAboveTheCurrentTrackLandsRightAfterItAndPlaysNext()
    {
        using var console = new ConsoleRender(p => p.MultiColumnCards = new() { new() { "card-console-player" }, new() });
        var ui = console.Console;
        var player = console.Service<LocalMusicPlayerService>();
        var files = new[] { "One", "Two", "Three" }.Select(n => Path.Combine(console.Home.Path, n + ".wav")).ToArray();
        foreach (var file in files) PlayerTests.WriteWav(file, 4000, seconds: 3);
        player.AddTracks(files);

        await ui.InvokeAsync(() => ui.FindAll("button").First(b => b.TextContent == "Request").Click());
        await ui.InvokeAsync(() => ui.Find("input[placeholder^='Search the playlist']").Change("One"));
        // Plays Two (index 1) while the search shows One, which sits above it in the playlist.
        player.PlayTrack(1);
        await ui.InvokeAsync(() => ui.FindAll("button").First(b => b.TextContent == "Queue next").Click());
        // Queue next moves One to just after the playing Two rather than leaving it before.
        Assert.Equal(new[] { "Two", "One", "Three" }, player.Playlist.Select(t => t.Title));
        // Two lasts 3 s, so One should become current within the 5 s wait.
        ui.WaitForAssertion(() => Assert.Equal("One", player.CurrentTrack?.Title), TimeSpan.FromSeconds(5));
    }
}
