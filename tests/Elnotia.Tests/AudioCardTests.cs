/*
 * Renders the whole console through ConsoleRender with a chosen card alone in the first column,
 * clicks its controls, and checks the mixer service and the saved profile. It covers the DJ EQ low
 * kill under a comma-decimal culture, push-to-talk ended by the pointer leaving a button, and a
 * processor preset.
 */
using System.Globalization;
using Bunit;
using Elnotia.Audio;
using Elnotia.Configuration;
using Microsoft.AspNetCore.Components.Web;

namespace Elnotia.Tests;

public class AudioCardTests
{
    [Fact]
    public async Task LowKillOnTheDjEqCardKillsTheMixersLowsAndBendsTheCurve()
    {
        // A profile with no saved EQ, on a machine whose numbers take a decimal comma.
        var culture = CultureInfo.CurrentCulture;
        // CurrentCulture is process-wide state, so the finally block puts it back for other tests.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // The first column holds only the DJ EQ card, and the second column is empty.
            using var console = new ConsoleRender(p => { p.MultiColumnCards = new() { new() { "card-dj-eq" }, new() }; p.DjEq = null!; });
            var curve = console.Console.Find("#card-dj-eq .dj-eq-curve").GetAttribute("d");
            // SVG path data needs dot decimals, so a comma from de-DE formatting would break the
            // curve.
            Assert.DoesNotContain(",", curve);
            await console.Console.InvokeAsync(() => console.Console.Find("#dj-low-kill").Click());
            // The click has to reach both the live mixer and the saved profile.
            Assert.True(console.Service<AudioDuckingMixer>().DjEq.LowKill);
            Assert.True(console.Service<IProfileManager>().CurrentProfile.DjEq.LowKill);
            Assert.NotEqual(curve, console.Console.Find("#card-dj-eq .dj-eq-curve").GetAttribute("d"));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public async Task PushToTalkPressedThenLeftWithoutAReleaseEndsTalk()
    {
        using var console = new ConsoleRender(p => p.MultiColumnCards = new() { new() { "card-vu-talk" }, new() });
        var mixer = console.Service<AudioDuckingMixer>();
        // Both buttons must act as push-to-talk.
        foreach (var label in new[] { "Push To Talk", "🎙 Mic off" })
        {
            // The index is found once. Button() looks the element up again each time, because a
            // re-render replaces the elements.
            int index = console.Console.FindAll("#card-vu-talk button").ToList().FindIndex(b => b.TextContent.Contains(label));
            AngleSharp.Dom.IElement Button() => console.Console.FindAll("#card-vu-talk button")[index];
            await console.Console.InvokeAsync(() => Button().MouseDown());
            Assert.True(mixer.PushToTalkActive);
            // A mouseleave without a mouseup must still end talk.
            await console.Console.InvokeAsync(() => Button().TriggerEvent("onmouseleave", new MouseEventArgs()));
            Assert.False(mixer.PushToTalkActive);
        }
    }

    [Fact]
    public async Task ChoosingAPresetOnTheProcessorCardChangesTheProcessorsSettings()
    {
        using var console = new ConsoleRender(p => p.MultiColumnCards = new() { new() { "card-audio-processor" }, new() });
        await console.Console.InvokeAsync(() => console.Console.Find("#card-audio-processor select").Change("ClubPunchBass"));
        var processor = console.Service<AudioDuckingMixer>().Processor;
        Assert.Equal(BroadcastProcessorPreset.ClubPunchBass, processor.Preset);
        // The ClubPunchBass preset sets the drive to 4 dB.
        Assert.Equal(4.0f, processor.DriveDb);
    }
}
