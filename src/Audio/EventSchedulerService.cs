/*
 * Loads the event list once at construction, rewrites the whole file on every add, and on a
 * 15-second timer fires each hourly event whose Minute equals the current minute. _lastFiredHour,
 * keyed by event Id, holds the hour each event last fired, so the up to four ticks that fall in
 * one minute fire it only once. Due events are collected under the lock and raised after it is
 * released.
 */
using System.Text.Json;

namespace Elnotia.Audio;

/// <summary>
/// Keeps the show clock's events in ~/.elnotia/scheduled_events.json and raises EventTriggered
/// when an event's time comes. The timer calls Tick with the local time every 15 seconds.
/// </summary>
public class EventSchedulerService
{
    private readonly string _filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".elnotia", "scheduled_events.json");
    /// <summary>
    /// Values are the start of the hour; a tick at 14:37:20 stores 14:00 for every event it fires.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastFiredHour = new();
    private readonly object _lock = new();
    private readonly Timer _timer;

    public List<ScheduledEvent> Events { get; private set; } = new();
    public event EventHandler? EventsChanged;
    public event EventHandler<ScheduledEvent>? EventTriggered;

    public EventSchedulerService()
    {
        try
        {
            if (File.Exists(_filePath))
                Events = JsonSerializer.Deserialize<List<ScheduledEvent>>(File.ReadAllText(_filePath)) ?? new();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[EventSchedulerService] Failed to load events: {ex.Message}");
        }
        // The first tick comes 15 s after construction; timer callbacks run on thread-pool
        // threads, which is why Tick and AddEvent share the lock.
        _timer = new Timer(_ => Tick(DateTime.Now), null, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
    }

    public void AddEvent(ScheduledEvent ev)
    {
        lock (_lock)
        {
            Events.Add(ev);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
                File.WriteAllText(_filePath, JsonSerializer.Serialize(Events, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[EventSchedulerService] Failed to save events: {ex.Message}");
            }
        }
        EventsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Fires every event whose minute is now's minute, once per hour each.
    /// </summary>
    public void Tick(DateTime now)
    {
        var hour = now.Date.AddHours(now.Hour);
        List<ScheduledEvent> due;
        lock (_lock)
        {
            // Only Hourly triggers match; an event with Minute 37 fires on the first tick between
            // 14:37:00 and 14:37:59 and not again until 15:37.
            due = Events.Where(e => e.TriggerType == EventTriggerType.Hourly && e.Minute == now.Minute
                && !(_lastFiredHour.TryGetValue(e.Id, out var last) && last == hour)).ToList();
            foreach (var e in due) _lastFiredHour[e.Id] = hour;
        }
        foreach (var e in due)
        {
            Console.WriteLine($"[EventSchedulerService] Triggering '{e.Name}' ({e.ActionType})");
            EventTriggered?.Invoke(this, e);
        }
    }
}
