using Bunit;
using Elnotia.Audio;

namespace Elnotia.Tests;

public class PlayerCardTests
{
    [Fact]
    public async Task SoundboardEffectIsMixedIntoTheStationWhileAnAppIsTheSource()
    {
        using var console = new ConsoleRender(p => { p.MultiColumnCards = new() { new() { "card-soundboard" }, new() }; p.TargetProcessName = "Spotify"; });
        var mixer = console.Service<AudioDuckingMixer>();
        await console.Console.InvokeAsync(() => console.Console.FindAll("button").First(b => b.TextContent.Contains("Airhorn")).Click());
        float peak = 0;
        for (var start = DateTime.UtcNow; peak < 0.3f && DateTime.UtcNow - start < TimeSpan.FromSeconds(5); await Task.Delay(10))
            peak = Math.Max(peak, mixer.LeftLevel);
        Assert.True(peak >= 0.3f, $"peak {peak}");
    }
}
