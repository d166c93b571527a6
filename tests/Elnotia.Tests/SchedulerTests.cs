/*
 * Checks that an hourly scheduled event fires once at its minute in each hour when times are fed
 * in through Tick. It also checks that a new scheduler with no provider loads the saved event
 * back.
 */
using Elnotia.Audio;
using Microsoft.Extensions.DependencyInjection;

namespace Elnotia.Tests;

public class SchedulerTests
{
    [Fact]
    public void HourlyEventFiresOncePerHourAndIsKeptOnDisk()
    {
        using var home = new TestHome();
        using var provider = Program.AddElnotiaServices(new ServiceCollection()).BuildServiceProvider();
        var scheduler = provider.GetRequiredService<EventSchedulerService>();
        int minute = (DateTime.Now.Minute + 30) % 60; // away from the real clock's timer ticks
        scheduler.AddEvent(new ScheduledEvent { Name = "ID", TriggerType = EventTriggerType.Hourly, Minute = minute, ActionType = ScheduledActionType.PostChatMessage, ActionPayload = "Hi" });
        var fired = new List<string>();
        scheduler.EventTriggered += (_, e) => fired.Add(e.Name);

        var ten = new DateTime(2025, 1, 1, 10, 0, 0);
        // A minute past the chosen one (59 wraps to 0) does not fire.
        scheduler.Tick(ten.AddMinutes((minute + 1) % 60));
        Assert.Empty(fired);
        scheduler.Tick(ten.AddMinutes(minute));
        // A second tick 30 s later in the same minute does not fire again.
        scheduler.Tick(ten.AddMinutes(minute).AddSeconds(30));
        Assert.Single(fired);
        // The same minute an hour later fires again.
        scheduler.Tick(ten.AddHours(1).AddMinutes(minute));
        Assert.Equal(2, fired.Count);

        // The reloaded event keeps its id, minute, action and payload.
        var saved = Assert.Single(new EventSchedulerService().Events);
        Assert.Equal((scheduler.Events[0].Id, minute, ScheduledActionType.PostChatMessage, "Hi"), (saved.Id, saved.Minute, saved.ActionType, saved.ActionPayload));
    }
}
