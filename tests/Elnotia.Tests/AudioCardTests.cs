using Bunit;
using Elnotia.Audio;

namespace Elnotia.Tests;

public class AudioCardTests
{
    [Fact]
    public async Task LowKillOnTheDjEqCardKillsTheMixersLowsAndBendsTheCurve()
    {
        using var console = new ConsoleRender(p => p.MultiColumnCards = new() { new() { "card-dj-eq" }, new() });
        var curve = console.Console.Find("#card-dj-eq .dj-eq-curve").GetAttribute("d");
        await console.Console.InvokeAsync(() => console.Console.Find("#dj-low-kill").Click());
        Assert.True(console.Service<AudioDuckingMixer>().DjEq.LowKill);
        Assert.NotEqual(curve, console.Console.Find("#card-dj-eq .dj-eq-curve").GetAttribute("d"));
    }

    [Fact]
    public async Task ChoosingAPresetOnTheProcessorCardChangesTheProcessorsSettings()
    {
        using var console = new ConsoleRender(p => p.MultiColumnCards = new() { new() { "card-audio-processor" }, new() });
        await console.Console.InvokeAsync(() => console.Console.Find("#card-audio-processor select").Change("ClubPunchBass"));
        var processor = console.Service<AudioDuckingMixer>().Processor;
        Assert.Equal(BroadcastProcessorPreset.ClubPunchBass, processor.Preset);
        Assert.Equal(4.0f, processor.DriveDb);
    }
}
