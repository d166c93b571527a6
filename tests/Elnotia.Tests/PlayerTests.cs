/*
 * Drives the local music player end to end against generated WAV files in which every sample of a
 * track holds one constant level. Reading the player's PCM stream and noting which levels are held
 * therefore shows which track played and in what order. The main test adds a folder, plays it
 * through, seeks and steps, switches repeat modes with crossfade, and saves and reloads playlists
 * in two formats. Levels reads MusicStream at the same time as playback, and Until polls for state
 * changes, so each reader must start before the action it watches ends.
 */
using System.Threading.Channels;
using Elnotia.Audio;
using Microsoft.Extensions.DependencyInjection;
using NAudio.Wave;

namespace Elnotia.Tests;

public class PlayerTests
{
    /// <summary>
    /// Writes (int)(rate * seconds) 16-bit frames, each holding level on every channel. With the
    /// defaults that is 17640 stereo frames, 0.4 s. Disposing the writer at the end of the method
    /// finalises the WAV header before any reader opens the file.
    /// </summary>
    internal static void WriteWav(string path, short level, double seconds = 0.4, int rate = 44100, int channels = 2)
    {
        using var writer = new WaveFileWriter(path, new WaveFormat(rate, 16, channels));
        var frame = Enumerable.Repeat(level, channels).ToArray();
        for (int i = 0; i < (int)(rate * seconds); i++) writer.WriteSamples(frame, 0, channels);
    }

    /// <summary>
    /// Collects, until cancelled, the left-channel levels (in thousands) held for at least 10 ms.
    /// </summary>
    private static async Task<List<int>> Levels(ChannelReader<byte[]> stream, CancellationToken stop)
    {
        var levels = new List<int>();
        int level = int.MinValue, run = 0;
        try
        {
            // Each 4 bytes are read as one interleaved 16-bit stereo frame, and only the left
            // sample is used. The player's output must be 44.1 kHz stereo whatever the file's
            // format, since track B (mono, 22050 Hz) is still expected to show as 8.
            await foreach (var chunk in stream.ReadAllAsync(stop))
                for (int i = 0; i < chunk.Length; i += 4)
                {
                    // Samples are rounded to thousands, so 4000 gives 4 and 11600 gives 12. Small
                    // ripples in a crossfade then still count as one level.
                    int v = (int)Math.Round(BitConverter.ToInt16(chunk, i) / 1000.0);
                    // run counts consecutive frames at the same rounded level. At 441 frames (10
                    // ms at 44.1 kHz) the level is recorded once. Silence (0) is skipped, and so
                    // is a level equal to the last one recorded.
                    run = v == level ? run + 1 : 1;
                    level = v;
                    if (run == 441 && v != 0 && (levels.Count == 0 || levels[^1] != v)) levels.Add(v);
                }
        }
        catch (OperationCanceledException) { }
        return levels;
    }

    private static async Task Until(Func<bool> condition)
    {
        // Polls up to 500 times, 10 ms apart (about 5 s). The final assert makes a timeout fail
        // the test instead of carrying on silently.
        for (int i = 0; i < 500 && !condition(); i++) await Task.Delay(10);
        Assert.True(condition());
    }

    [Fact]
    public async Task PlaysFolderInOrderWithRepeatCrossfadeAndSavedPlaylists()
    {
        using var home = new TestHome();
        var folder = Directory.CreateDirectory(Path.Combine(home.Path, "Music")).FullName;
        WriteWav(Path.Combine(folder, "A - One.wav"), 4000);
        WriteWav(Path.Combine(folder, "B - Two.wav"), 8000, rate: 22050, channels: 1);
        WriteWav(Path.Combine(folder, "C - Three.wav"), 12000);
        File.WriteAllText(Path.Combine(folder, "cover.txt"), "not audio");
        using var provider = Program.AddElnotiaServices(new ServiceCollection()).BuildServiceProvider();
        var player = provider.GetRequiredService<LocalMusicPlayerService>();
        int trackChanges = 0;
        player.TrackChanged += (_, _) => Interlocked.Increment(ref trackChanges);

        // A token that is already cancelled must make the call throw. The exact three-title
        // playlist asserted below shows it also added nothing.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            player.AddDirectoryAsync(folder, cancellationToken: new CancellationToken(true)));
        var reports = new List<(int, int, string)>();
        await player.AddDirectoryAsync(folder, progress: new SyncProgress(reports));
        // Titles are the text after " - " in the file name. Files come in name order, and
        // cover.txt is left out.
        Assert.Equal(new[] { "One", "Two", "Three" }, player.Playlist.Select(t => t.Title));
        // The last progress report is (3, 3, "C - Three.wav"): the non-audio file is not counted
        // among the three.
        Assert.Equal((3, 3, "C - Three.wav"), reports[^1]);

        // In order, then stop at the end (repeat off).
        using (var cts = new CancellationTokenSource())
        {
            // The reader starts before Play so no chunk is missed. After playback stops, reading
            // runs 100 ms longer to drain chunks already queued.
            var levels = Levels(player.MusicStream, cts.Token);
            player.Play();
            await Until(() => !player.IsPlaying);
            cts.CancelAfter(100);
            Assert.Equal(new[] { 4, 8, 12 }, await levels);
            // -1 marks no current track once the list has ended with repeat off.
            Assert.Equal(-1, player.CurrentIndex);
        }

        player.PlayTrack(0);
        // Seeks 0.3 s into a 0.4 s track. The range allows up to 0.35 s for playback that advances
        // in the meantime.
        player.Seek(TimeSpan.FromSeconds(0.3));
        Assert.InRange(player.Position.TotalSeconds, 0.3, 0.35);
        player.Next();
        Assert.Equal(1, player.CurrentIndex);

        // Repeat one replays "Three"; repeat all then wraps to "One", crossfading into it.
        using (var cts = new CancellationTokenSource())
        {
            player.RepeatMode = LocalPlayerRepeatMode.One;
            // With repeat One, reaching the end of track 2 raises TrackChanged while CurrentIndex
            // stays 2.
            player.PlayTrack(2);
            var levels = Levels(player.MusicStream, cts.Token);
            int changes = trackChanges;
            await Until(() => trackChanges > changes);
            Assert.Equal(2, player.CurrentIndex);
            player.RepeatMode = LocalPlayerRepeatMode.All;
            // The crossfade is set before track 2 ends again, so repeat All wraps to index 0 while
            // fading. Its 0.1 s is 4410 frames, which the eight steps from 12 down to 4 must share
            // at 441 frames each to be recorded.
            player.CrossfadeDurationSeconds = 0.1;
            player.EnableCrossfade = true;
            await Until(() => player.CurrentIndex == 0);
            await Task.Delay(300);
            cts.Cancel();
            // SkipWhile drops levels read before this replay of track 2, such as leftover chunks
            // of track 1 that were still queued.
            Assert.Equal(new[] { 12, 11, 10, 9, 8, 7, 6, 5, 4 }, (await levels).SkipWhile(l => l != 12));
        }

        var m3u = Path.Combine(LocalMusicPlayerService.GetPlaylistsDirectory(), "show.m3u");
        var json = Path.Combine(LocalMusicPlayerService.GetPlaylistsDirectory(), "show.json");
        // The format is taken from the extension, and both files go to the shared playlists
        // directory.
        player.SavePlaylist(m3u);
        player.SavePlaylist(json);
        // Both saved names are listed, with the .json file first.
        Assert.Equal(new[] { "show.json", "show.m3u" }, LocalMusicPlayerService.ListSavedPlaylists());
        foreach (var file in new[] { m3u, json })
        {
            // A fresh service per file shows that each file alone restores path, artist, title and
            // duration.
            var loaded = new LocalMusicPlayerService();
            loaded.LoadPlaylist(file);
            Assert.Equal(player.Playlist.Select(t => (t.FilePath, t.Artist, t.Title, t.Duration)),
                loaded.Playlist.Select(t => (t.FilePath, t.Artist, t.Title, t.Duration)));
        }
    }

    /// <summary>
    /// Adds each value to the list inside Report itself. Progress&lt;T&gt;, by contrast, posts to a
    /// synchronisation context or the thread pool. Every report is therefore present as soon as the
    /// awaited call returns.
    /// </summary>
    private sealed class SyncProgress(List<(int, int, string)> reports) : IProgress<(int, int, string)>
    {
        public void Report((int, int, string) value) => reports.Add(value);
    }
}
