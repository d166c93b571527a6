/*
 * Checks that a track played by the built-in player becomes the now-playing metadata and is passed
 * on. MetadataChanged fires with it, it enters the song history, and its Artist - Title key
 * becomes the current reaction song. A second toggle pauses the player and clears IsPlaying.
 */
using Elnotia.Audio;
using Elnotia.Metadata;
using Microsoft.Extensions.DependencyInjection;

namespace Elnotia.Tests;

public class MetadataTests
{
    [Fact]
    public async Task BuiltInPlayerTrackIsNowPlayingAndReachesHistoryAndReactions()
    {
        using var home = new TestHome();
        var file = Path.Combine(home.Path, "Band - Song.wav");
        // The file name gives artist Band and title Song, which the assertions below expect.
        PlayerTests.WriteWav(file, 4000, seconds: 2);
        using var provider = Program.AddElnotiaServices(new ServiceCollection()).BuildServiceProvider();
        var metadata = provider.GetRequiredService<IMetadataService>();
        var player = provider.GetRequiredService<LocalMusicPlayerService>();
        var received = new List<MediaMetadata>();
        metadata.MetadataChanged += (_, m) => { lock (received) received.Add(m); };

        metadata.StartMonitoring(4242);
        player.AddTracks(new[] { file });
        // With one track queued and nothing playing, this toggle starts playback.
        await metadata.TogglePlayPauseAsync();
        Assert.Equal(("Song", "Band", true), (metadata.CurrentMetadata.Title, metadata.CurrentMetadata.Artist, metadata.CurrentMetadata.IsPlaying));
        lock (received) Assert.Contains(received, m => m.Title == "Song");
        Assert.Equal("Song", provider.GetRequiredService<ISongHistoryService>().GetHistory(5).Single().Title);
        Assert.Equal("Band - Song", provider.GetRequiredService<ISongReactionService>().CurrentSongKey);

        await metadata.TogglePlayPauseAsync();
        Assert.False(player.IsPlaying);
        Assert.False(metadata.CurrentMetadata.IsPlaying);
        metadata.StopMonitoring();
    }
}
