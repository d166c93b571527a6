using Elnotia.Audio;

namespace Elnotia.Metadata;

public interface IMetadataService
{
    event EventHandler<MediaMetadata>? MetadataChanged;

    MediaMetadata CurrentMetadata { get; }
    void StartMonitoring(uint processId);
    void StopMonitoring();
    Task TogglePlayPauseAsync();
    Task SkipNextAsync();
    Task SkipPreviousAsync();
    Task SeekAsync(TimeSpan position);
}

/// <summary>
/// Now playing of one station. It follows the station's built-in player: each track change sets
/// CurrentMetadata, records the track in the history and makes it the song that reactions count
/// for; the transport buttons drive that player. Another app's media session (Windows'
/// GlobalSystemMediaTransportControls, a WinRT API) is not reachable from this build, so
/// StartMonitoring only reports that and StopMonitoring has nothing to stop.
/// </summary>
public class MetadataService : IMetadataService
{
    private readonly LocalMusicPlayerService _player;
    private readonly ISongHistoryService? _history;
    private readonly ISongReactionService? _reactions;

    public event EventHandler<MediaMetadata>? MetadataChanged;

    public MediaMetadata CurrentMetadata { get; private set; } = new();

    public MetadataService(LocalMusicPlayerService player, ISongHistoryService? history = null, ISongReactionService? reactions = null)
    {
        _player = player;
        _history = history;
        _reactions = reactions;
        _player.TrackChanged += (_, _) => Update(true);
        _player.PlaybackStateChanged += (_, _) => Update(false);
    }

    public void StartMonitoring(uint processId) =>
        Console.WriteLine($"[MetadataService] No OS media session for process {processId} in this build; now playing follows the built-in player");

    public void StopMonitoring() { }

    public Task TogglePlayPauseAsync()
    {
        if (_player.IsPlaying) _player.Pause();
        else _player.Play();
        return Task.CompletedTask;
    }

    public Task SkipNextAsync()
    {
        _player.Next();
        return Task.CompletedTask;
    }

    public Task SkipPreviousAsync()
    {
        _player.PlayTrack(Math.Max(0, _player.CurrentIndex - 1));
        return Task.CompletedTask;
    }

    public Task SeekAsync(TimeSpan position)
    {
        _player.Seek(position);
        return Task.CompletedTask;
    }

    private void Update(bool trackChanged)
    {
        var track = _player.CurrentTrack;
        var meta = track == null ? new MediaMetadata() : new MediaMetadata
        {
            Title = track.Title,
            Artist = track.Artist,
            Album = track.Album,
            AlbumArtBase64 = track.CoverArtBase64,
            Duration = track.Duration,
            Position = _player.Position,
            IsPlaying = _player.IsPlaying
        };
        CurrentMetadata = meta;
        if (trackChanged && track != null)
        {
            _history?.AddTrack(track.Title, track.Artist);
            if (_reactions != null) _reactions.CurrentSongKey = $"{track.Artist} - {track.Title}";
        }
        MetadataChanged?.Invoke(this, meta);
    }
}
