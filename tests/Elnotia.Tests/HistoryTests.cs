/*
 * Checks the song history against the profile's limit. With a limit of 2 only the two newest
 * tracks remain, newest first, and GetHistory caps the count it returns. Removing a single track
 * and clearing both work.
 */
using Elnotia.Configuration;
using Elnotia.Metadata;
using Microsoft.Extensions.DependencyInjection;

namespace Elnotia.Tests;

public class HistoryTests
{
    [Fact]
    public void PlayedTracksNewestFirstUpToLimitRemovableAndCleared()
    {
        using var home = new TestHome();
        using var provider = Program.AddElnotiaServices(new ServiceCollection()).BuildServiceProvider();
        var history = provider.GetRequiredService<ISongHistoryService>();
        provider.GetRequiredService<IProfileManager>().CurrentProfile.SongHistoryLimit = 2;
        int changes = 0;
        history.HistoryChanged += _ => changes++;

        history.AddTrack("One", "A");
        history.AddTrack("Two", "B");
        history.AddTrack("Three", "C");
        Assert.Equal(new[] { "Three", "Two" }, history.GetHistory(10).Select(i => i.Title));
        Assert.Equal(new[] { "Three" }, history.GetHistory(1).Select(i => i.Title));

        history.RemoveTrack(history.GetHistory(10)[0].Id);
        Assert.Equal(new[] { "Two" }, history.GetHistory(10).Select(i => i.Title));
        history.Clear();
        Assert.Empty(history.GetHistory(10));
        // Each change raises HistoryChanged once: three adds, one remove and one clear make 5.
        Assert.Equal(5, changes);
    }
}
