/*
 * Counts reactions per song key in memory under one lock. CurrentSongKey, which MetadataService
 * sets on each track change, picks the entry that AddReaction creates on first use and then
 * increments. Events and return values carry copies, so callers never hold the live dictionaries.
 */
namespace Elnotia.Metadata;

public interface ISongReactionService
{
    event Action<string, ReactionCounts>? ReactionReceived;
    event Action<ReactionCounts>? CountsReset;

    string CurrentSongKey { get; set; }
    ReactionCounts AddReaction(string reaction);
    IReadOnlyDictionary<string, ReactionCounts> GetAllCounts();
    void Reset();
    void ResetSong(string songKey);
}

/// <summary>
/// Listeners' reactions counted per song. CurrentSongKey ("Artist - Title", "Default" when no song
/// is known) is the song that new reactions and Reset apply to.
/// </summary>
public class SongReactionService : ISongReactionService
{
    private readonly object _lock = new();
    private readonly Dictionary<string, ReactionCounts> _songs = new();

    public event Action<string, ReactionCounts>? ReactionReceived;
    public event Action<ReactionCounts>? CountsReset;

    public string CurrentSongKey { get; set; } = "Default";

    public ReactionCounts AddReaction(string reaction)
    {
        ReactionCounts snapshot;
        lock (_lock)
        {
            var key = CurrentSongKey;
            if (!_songs.TryGetValue(key, out var counts)) _songs[key] = counts = new ReactionCounts { SongKey = key };
            // A reaction not seen before starts from 0, so the first "👍" for a song gives 1.
            counts.Counts[reaction] = counts.Counts.GetValueOrDefault(reaction) + 1;
            snapshot = Copy(counts);
        }
        ReactionReceived?.Invoke(reaction, snapshot);
        return snapshot;
    }

    public IReadOnlyDictionary<string, ReactionCounts> GetAllCounts()
    {
        lock (_lock) return _songs.ToDictionary(s => s.Key, s => Copy(s.Value));
    }

    public void Reset() => ResetSong(CurrentSongKey);

    public void ResetSong(string songKey)
    {
        lock (_lock) _songs.Remove(songKey);
        // Raised with an empty count set for that key, even when no entry existed.
        CountsReset?.Invoke(new ReactionCounts { SongKey = songKey });
    }

    /// <summary>
    /// The counts dictionary is copied too, so later increments do not change a snapshot already
    /// handed out.
    /// </summary>
    private static ReactionCounts Copy(ReactionCounts c) => new() { SongKey = c.SongKey, Counts = new(c.Counts) };
}
