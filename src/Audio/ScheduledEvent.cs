namespace Elnotia.Audio;

public enum EventTriggerType
{
    Hourly
}

public enum ScheduledActionType
{
    PlayJingle,
    PostChatMessage,
    SwitchTheme,
    TriggerPoll
}

/// <summary>
/// One entry of the show clock: an hourly event fires at its minute of every hour.
/// </summary>
public class ScheduledEvent
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public EventTriggerType TriggerType { get; set; }
    public int Minute { get; set; }
    public ScheduledActionType ActionType { get; set; }
    public string ActionPayload { get; set; } = "";
}
