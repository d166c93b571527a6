/*
 * Checks that reactions are counted under the current song key, that Reset clears only the current
 * song (Band B here, leaving Band A), and that ResetSong clears the named song.
 */
using Elnotia.Metadata;
using Microsoft.Extensions.DependencyInjection;

namespace Elnotia.Tests;

public class ReactionTests
{
    [Fact]
    public void ReactionsCountPerSongAndReset()
    {
        var reactions = Program.AddElnotiaServices(new ServiceCollection()).BuildServiceProvider().GetRequiredService<ISongReactionService>();
        reactions.CurrentSongKey = "Band A - First";
        reactions.AddReaction("🔥");
        reactions.AddReaction("🔥");
        reactions.CurrentSongKey = "Band B - Second";
        // AddReaction returns the current song's counts: one heart for Band B, while Band A keeps
        // its two fires.
        Assert.Equal(1, reactions.AddReaction("❤️").Counts["❤️"]);
        Assert.Equal(2, reactions.GetAllCounts()["Band A - First"].Counts["🔥"]);

        reactions.Reset();
        Assert.Equal(new[] { "Band A - First" }, reactions.GetAllCounts().Keys);
        reactions.ResetSong("Band A - First");
        Assert.Empty(reactions.GetAllCounts());
    }
}
