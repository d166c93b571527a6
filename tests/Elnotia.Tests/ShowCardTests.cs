/*
 * Drives the scheduler through the rendered console and checks what its events do. The first test
 * fills and submits the scheduler card's form inside one dispatch, then ticks the service at two
 * times and waits for the posted host chat message. The second test adds jingle events straight to
 * the service and watches the active station's mixer level. It checks a 16-bit jingle and then a
 * 24-bit one, waiting for silence between them so each level reading belongs to one jingle.
 */
using Bunit;
using Elnotia.Audio;
using Elnotia.Server;
using NAudio.Wave;

namespace Elnotia.Tests;

public class ShowCardTests
{
    private static readonly DateTime TopOfHour = new(2025, 1, 1, 10, 0, 0);

    [Fact]
    public async Task EventAddedOnTheSchedulerCardPostsItsChatMessageAtItsMinute()
    {
        // The layout puts only the scheduler card in the first column and leaves the second column
        // empty, so the card's inputs can be found by id.
        using var console = new ConsoleRender(p => p.MultiColumnCards = new() { new() { "card-event-scheduler" }, new() });
        var card = console.Console;
        // The console re-renders on its own timers, so the form is filled inside one dispatch.
        await card.InvokeAsync(() =>
        {
            card.Find("#scheduler-name").Change("Hello");
            // The card's second select is the action type; it is set by the enum member's name.
            card.FindAll("#card-event-scheduler select")[1].Change(nameof(ScheduledActionType.PostChatMessage));
            card.Find("#scheduler-payload").Change("Top of the hour on Elnotia!");
            card.Find("#scheduler-add").Click();
        });

        var scheduler = console.Service<EventSchedulerService>();
        var ev = Assert.Single(scheduler.Events);
        // The form sets no minute, so the event is stored for minute 0.
        Assert.Equal((ScheduledActionType.PostChatMessage, 0), (ev.ActionType, ev.Minute));
        var chat = console.Service<IMultiStationManager>().GetActiveStation().ChatService;
        // A tick at 10:01 does not match minute 0, so the message must not appear yet.
        scheduler.Tick(TopOfHour.AddMinutes(1));
        Assert.DoesNotContain(chat.GetRecentMessages(), m => m.Text == "Top of the hour on Elnotia!");
        scheduler.Tick(TopOfHour);
        // Posting can land after the tick returns, so this assertion is retried until it passes.
        card.WaitForAssertion(() => Assert.Contains(chat.GetRecentMessages(), m => m.Text == "Top of the hour on Elnotia!" && m.IsHost));
    }

    [Fact]
    public void ScheduledJinglePlaysItsWavIntoTheActiveMixer()
    {
        using var console = new ConsoleRender();
        var wav = Path.Combine(console.Home.Path, "id.wav");
        // An amplitude of 16000 out of 32767 is about 0.49 full scale, well above the 0.3 level
        // expected below.
        TestHome.WriteToneWav(wav, 16000);
        var mixer = console.Service<IMultiStationManager>().GetActiveStation().Mixer;
        Assert.True(mixer.IsMixing);
        // The mixer is running but idle, so after a short wait its level must be near zero.
        Thread.Sleep(200);
        Assert.True(mixer.LeftLevel < 0.01);

        var scheduler = console.Service<EventSchedulerService>();
        scheduler.AddEvent(new ScheduledEvent { Name = "Station ID", ActionType = ScheduledActionType.PlayJingle, ActionPayload = wav });
        scheduler.Tick(TopOfHour);
        Assert.True(SpinWait.SpinUntil(() => mixer.LeftLevel > 0.3, 2000));

        // A 24-bit jingle plays at its own level.
        var wav24 = Path.Combine(console.Home.Path, "id24.wav");
        using (var writer = new WaveFileWriter(wav24, new WaveFormat(44100, 24, 1)))
            for (int i = 0; i < 44100; i++) writer.WriteSample(0.25f * MathF.Sin(i * 0.06f));
        // Waits for the first jingle to finish, so the peak read below comes from the 24-bit file
        // alone.
        Assert.True(SpinWait.SpinUntil(() => mixer.LeftLevel < 0.01, 3000));
        scheduler.AddEvent(new ScheduledEvent { Name = "Deep ID", ActionType = ScheduledActionType.PlayJingle, ActionPayload = wav24, Minute = 5 });
        scheduler.Tick(TopOfHour.AddMinutes(5));
        Assert.True(SpinWait.SpinUntil(() => mixer.LeftLevel > 0.2, 2000));
        float peak = 0;
        // The condition can never be true, so this just samples the level for 500 ms and keeps its
        // highest value in peak.
        SpinWait.SpinUntil(() => (peak = Math.Max(peak, mixer.LeftLevel)) < 0, 500);
        // The 0.25 amplitude should come out between 0.2 and 0.3.
        Assert.InRange(peak, 0.2f, 0.3f);
    }
}
