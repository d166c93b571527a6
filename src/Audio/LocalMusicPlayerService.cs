using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using Elnotia.Encoding;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Elnotia.Audio;

/// <summary>
/// The built-in player. It decodes its playlist into MusicStream (16-bit stereo PCM at 44.1 kHz)
/// and paces the stream in real time on its own clock, so it plays with no sound device.
/// Events may fire from the playback thread.
/// </summary>
public class LocalMusicPlayerService : IDisposable
{
    private const int Rate = 44100;
    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".wav", ".m4a", ".aac", ".flac", ".wma", ".aiff", ".ogg"
    };

    private readonly object _lock = new();
    private readonly List<LocalPlaylistTrack> _playlist = new();
    private readonly Channel<byte[]> _music = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(50)
    {
        FullMode = BoundedChannelFullMode.DropOldest
    });
    private LocalPlaylistTrack? _currentTrack;
    private Deck? _deck;       // the track on air
    private Deck? _outgoing;   // the previous track while it fades out under a crossfade
    private long _outFadeFrames, _outFadeLeft;
    private bool _paused;      // the decks are kept and output holds until Play()
    private Task? _loop;

    public ChannelReader<byte[]> MusicStream => _music.Reader;
    public IReadOnlyList<LocalPlaylistTrack> Playlist { get { lock (_lock) return _playlist.ToList(); } }
    public LocalPlaylistTrack? CurrentTrack => _currentTrack;
    /// <summary>
    /// -1 when nothing is playing or the playing track is no longer in the playlist.
    /// </summary>
    public int CurrentIndex { get { lock (_lock) return _currentTrack == null ? -1 : _playlist.IndexOf(_currentTrack); } }
    public bool IsPlaying => _deck != null && !_paused;
    public TimeSpan Position => _deck is { } d ? TimeSpan.FromSeconds((double)d.Pos / Rate) : TimeSpan.Zero;
    public LocalPlayerRepeatMode RepeatMode { get; set; } = LocalPlayerRepeatMode.Off;
    public bool EnableCrossfade { get; set; }
    public double CrossfadeDurationSeconds { get; set; } = 3.0;
    public bool EnableFadeInOut { get; set; }
    public double FadeInDurationSeconds { get; set; } = 1.0;
    public double FadeOutDurationSeconds { get; set; } = 1.0;

    public event EventHandler? PlaybackStateChanged;
    public event EventHandler? PlaylistUpdated;
    public event EventHandler? PositionChanged;
    public event EventHandler? TrackChanged;

    private sealed class Deck : IDisposable
    {
        public WaveStream Stream = null!;
        public ISampleProvider Samples = null!;
        public long Pos, Length, FadeIn;
        public void Dispose() => Stream.Dispose();
    }

    // ── Transport ──────────────────────────────────────────────

    /// <summary>
    /// Resumes a paused track where it was, else starts the current track (or the first).
    /// </summary>
    public void Play()
    {
        if (_paused)
        {
            lock (_lock) _paused = false;
            Raise(false, false);
        }
        else if (!IsPlaying) PlayTrack(Math.Max(0, CurrentIndex));
    }

    /// <summary>
    /// Holds output and keeps the track's place, so Play() resumes there.
    /// </summary>
    public void Pause()
    {
        bool wasPlaying;
        lock (_lock)
        {
            wasPlaying = IsPlaying;
            _paused = _deck != null;
        }
        Raise(wasPlaying, false);
    }

    public void PlayTrack(LocalPlaylistTrack track)
    {
        int index;
        lock (_lock) index = _playlist.IndexOf(track);
        PlayTrack(index);
    }

    /// <summary>
    /// With EnableCrossfade on and a track playing, the playing track fades out under the new one.
    /// </summary>
    public void PlayTrack(int index)
    {
        bool wasPlaying, changed;
        lock (_lock)
        {
            if (index < 0 || index >= _playlist.Count) return;
            wasPlaying = IsPlaying;
            changed = StartTrack(index, EnableCrossfade && wasPlaying);
        }
        Raise(wasPlaying, changed);
    }

    /// <summary>
    /// Skips to the next track; past the last one it wraps unless RepeatMode is Off, which stops.
    /// </summary>
    public void Next()
    {
        bool wasPlaying, changed = false;
        lock (_lock)
        {
            wasPlaying = IsPlaying;
            int next = NextIndex(false);
            if (next < 0) StopDecks();
            else changed = StartTrack(next, EnableCrossfade && wasPlaying);
        }
        Raise(wasPlaying, changed);
    }

    /// <summary>
    /// Stops output and keeps the current track, so Play() starts it again.
    /// </summary>
    public void Stop()
    {
        bool wasPlaying;
        lock (_lock)
        {
            wasPlaying = IsPlaying;
            _deck?.Dispose();
            _outgoing?.Dispose();
            _deck = _outgoing = null;
            _paused = false;
        }
        Raise(wasPlaying, false);
    }

    public void Seek(TimeSpan position)
    {
        lock (_lock)
        {
            if (_deck == null) return;
            var t = TimeSpan.FromTicks(Math.Clamp(position.Ticks, 0, _deck.Stream.TotalTime.Ticks));
            _deck.Stream.CurrentTime = t;
            _deck.Pos = (long)(t.TotalSeconds * Rate);
        }
        PositionChanged?.Invoke(this, EventArgs.Empty);
    }

    // ── Playlist ──────────────────────────────────────────────

    public void EnqueueTracks(IEnumerable<LocalPlaylistTrack> tracks)
    {
        var list = tracks.ToList();
        lock (_lock) _playlist.AddRange(list);
        PlaylistUpdated?.Invoke(this, EventArgs.Empty);
    }

    public void AddTracks(IEnumerable<string> filePaths) => EnqueueTracks(filePaths.Select(ExtractTrackMetadata).ToList());

    public void AddDirectory(string folderPath, bool recursive = true) =>
        EnqueueTracks(ScanFolder(folderPath, recursive, null, CancellationToken.None));

    /// <summary>
    /// Reads the folder's audio files off the caller's thread, reporting (scanned, total, file name)
    /// per file. A cancelled scan throws OperationCanceledException and adds nothing.
    /// </summary>
    public async Task AddDirectoryAsync(string folderPath, bool recursive = true,
        IProgress<(int scanned, int total, string currentFile)>? progress = null, CancellationToken cancellationToken = default)
    {
        EnqueueTracks(await Task.Run(() => ScanFolder(folderPath, recursive, progress, cancellationToken), cancellationToken));
    }

    /// <summary>
    /// Replaces the playlist. A playing track keeps playing; autoPlay starts the first track.
    /// </summary>
    public void LoadTracksToActive(IEnumerable<LocalPlaylistTrack> tracks, bool autoPlay = false)
    {
        var list = tracks.ToList();
        lock (_lock)
        {
            _playlist.Clear();
            _playlist.AddRange(list);
        }
        PlaylistUpdated?.Invoke(this, EventArgs.Empty);
        if (autoPlay) PlayTrack(0);
    }

    public void MoveTrack(int fromIndex, int toIndex)
    {
        lock (_lock)
        {
            if (fromIndex < 0 || fromIndex >= _playlist.Count || toIndex < 0 || toIndex >= _playlist.Count) return;
            var track = _playlist[fromIndex];
            _playlist.RemoveAt(fromIndex);
            _playlist.Insert(toIndex, track);
        }
        PlaylistUpdated?.Invoke(this, EventArgs.Empty);
    }

    public void RemoveTrack(LocalPlaylistTrack track)
    {
        lock (_lock) _playlist.Remove(track);
        PlaylistUpdated?.Invoke(this, EventArgs.Empty);
    }

    public void ClearPlaylist()
    {
        lock (_lock) _playlist.Clear();
        PlaylistUpdated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Writes JSON for a ".json" path, otherwise an extended M3U.
    /// </summary>
    public void SavePlaylist(string filePath)
    {
        var tracks = Playlist;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
        if (Path.GetExtension(filePath).Equals(".json", StringComparison.OrdinalIgnoreCase))
            File.WriteAllText(filePath, JsonSerializer.Serialize(tracks, new JsonSerializerOptions { WriteIndented = true }));
        else
            File.WriteAllLines(filePath, tracks
                .SelectMany(t => new[] { $"#EXTINF:{(int)t.Duration.TotalSeconds},{t.Artist} - {t.Title}", t.FilePath })
                .Prepend("#EXTM3U"));
    }

    /// <summary>
    /// Replaces the playlist with a ".json" or M3U file; M3U paths are relative to the file's folder
    /// and their tags are read again. An unreadable file leaves the playlist as it was.
    /// </summary>
    public void LoadPlaylist(string filePath)
    {
        try
        {
            List<LocalPlaylistTrack> tracks;
            if (Path.GetExtension(filePath).Equals(".json", StringComparison.OrdinalIgnoreCase))
            {
                tracks = JsonSerializer.Deserialize<List<LocalPlaylistTrack>>(File.ReadAllText(filePath)) ?? new();
            }
            else
            {
                var dir = Path.GetDirectoryName(Path.GetFullPath(filePath))!;
                tracks = File.ReadLines(filePath).Select(l => l.Trim())
                    .Where(l => l.Length > 0 && !l.StartsWith('#'))
                    .Select(l => ExtractTrackMetadata(Path.GetFullPath(Path.Combine(dir, l))))
                    .ToList();
            }
            LoadTracksToActive(tracks);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[LocalMusicPlayerService] Cannot load playlist {filePath}: {ex.Message}");
        }
    }

    public static string GetPlaylistsDirectory()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".elnotia", "playlists");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// File names of the .m3u, .m3u8 and .json playlists in GetPlaylistsDirectory(), by name.
    /// </summary>
    public static List<string> ListSavedPlaylists() => Directory.EnumerateFiles(GetPlaylistsDirectory())
        .Where(f => Path.GetExtension(f).ToLowerInvariant() is ".m3u" or ".m3u8" or ".json")
        .Select(f => Path.GetFileName(f))
        .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>
    /// Title, artist, album and duration from the file's tags. A missing title or artist comes
    /// from a file name of the form "Artist - Title" (else the whole name is the title).
    /// </summary>
    public static LocalPlaylistTrack ExtractTrackMetadata(string filePath)
    {
        var track = new LocalPlaylistTrack { FilePath = filePath };
        string? title = null, artist = null;
        try
        {
            using var file = TagLib.File.Create(filePath);
            title = file.Tag.Title;
            artist = file.Tag.FirstPerformer ?? file.Tag.FirstAlbumArtist;
            track.Album = file.Tag.Album ?? "";
            track.Duration = file.Properties?.Duration ?? TimeSpan.Zero;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[LocalMusicPlayerService] No tags read from {filePath}: {ex.Message}");
        }
        var parts = Path.GetFileNameWithoutExtension(filePath).Split(" - ", 2, StringSplitOptions.TrimEntries);
        track.Title = string.IsNullOrWhiteSpace(title) ? parts[^1] : title;
        if (!string.IsNullOrWhiteSpace(artist)) track.Artist = artist;
        else if (parts.Length == 2) track.Artist = parts[0];
        return track;
    }

    public void Dispose()
    {
        lock (_lock) StopDecks();
    }

    // ── Engine ──────────────────────────────────────────────

    private static List<LocalPlaylistTrack> ScanFolder(string folderPath, bool recursive,
        IProgress<(int, int, string)>? progress, CancellationToken ct)
    {
        var files = Directory.EnumerateFiles(folderPath, "*.*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
            .Where(f => AudioExtensions.Contains(Path.GetExtension(f)))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var tracks = new List<LocalPlaylistTrack>(files.Count);
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            tracks.Add(ExtractTrackMetadata(file));
            progress?.Report((tracks.Count, files.Count, Path.GetFileName(file)));
        }
        return tracks;
    }

    /// <summary>
    /// WAV and AIFF decode everywhere; other formats through Media Foundation (Windows) where it
    /// opens them, else through ffmpeg. A file neither can read throws and the player skips it.
    /// </summary>
    private static Deck OpenDeck(string path)
    {
        WaveStream stream = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".wav" => new WaveFileReader(path),
            ".aif" or ".aiff" => new AiffFileReader(path),
            _ => OpenWithMediaFoundationOrFFmpeg(path)
        };
        ISampleProvider samples = stream.ToSampleProvider();
        if (samples.WaveFormat.Channels == 1) samples = new MonoToStereoSampleProvider(samples);
        else if (samples.WaveFormat.Channels > 2) samples = new MultiplexingSampleProvider(new[] { samples }, 2);
        if (samples.WaveFormat.SampleRate != Rate) samples = new WdlResamplingSampleProvider(samples, Rate);
        return new Deck { Stream = stream, Samples = samples, Length = (long)(stream.TotalTime.TotalSeconds * Rate) };
    }

    /// <summary>
    /// Decodes the whole file with the program's ffmpeg into 16-bit stereo PCM at 44.1 kHz in
    /// memory, so it seeks and has a length, where Media Foundation cannot open it.
    /// </summary>
    private static WaveStream OpenWithMediaFoundationOrFFmpeg(string path)
    {
        try
        {
            return new MediaFoundationReader(path);
        }
        catch (Exception)
        {
            Console.WriteLine($"[LocalMusicPlayerService] Media Foundation cannot open {path}; decoding it with ffmpeg");
        }
        using var ffmpeg = Process.Start(new ProcessStartInfo(FFmpegService.ExecutablePath,
            new[] { "-nostdin", "-loglevel", "error", "-i", path, "-f", "s16le", "-ar", "44100", "-ac", "2", "pipe:1" })
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        var error = ffmpeg.StandardError.ReadToEndAsync();
        var pcm = new MemoryStream();
        ffmpeg.StandardOutput.BaseStream.CopyTo(pcm);
        ffmpeg.WaitForExit();
        if (ffmpeg.ExitCode != 0) throw new InvalidDataException($"ffmpeg: {error.Result.Trim()}");
        pcm.Position = 0;
        return new RawSourceWaveStream(pcm, new WaveFormat(Rate, 16, 2));
    }

    /// <summary>
    /// Under _lock. Tracks that cannot be opened are skipped; false when none could be started.
    /// </summary>
    private bool StartTrack(int index, bool crossfade)
    {
        for (int tries = 0; tries < _playlist.Count && index >= 0; tries++)
        {
            var track = _playlist[index];
            try
            {
                var deck = OpenDeck(track.FilePath);
                long xf = (long)(CrossfadeDurationSeconds * Rate);
                _outgoing?.Dispose();
                _outgoing = null;
                if (crossfade && _deck != null && xf > 0)
                {
                    _outgoing = _deck;
                    _outFadeFrames = _outFadeLeft = xf;
                    deck.FadeIn = xf;
                }
                else
                {
                    _deck?.Dispose();
                    deck.FadeIn = EnableFadeInOut ? (long)(FadeInDurationSeconds * Rate) : 0;
                }
                _deck = deck;
                _paused = false;
                _currentTrack = track;
                // The decoded length is exact where the tags' estimate may not be (some MP3 headers).
                track.Duration = deck.Stream.TotalTime;
                _loop ??= Task.Run(RunLoopAsync);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[LocalMusicPlayerService] Cannot play {track.FilePath}: {ex.Message}");
                index = index + 1 < _playlist.Count ? index + 1 : RepeatMode == LocalPlayerRepeatMode.Off ? -1 : 0;
            }
        }
        StopDecks();
        return false;
    }

    /// <summary>
    /// Under _lock. auto: the playing track ended (RepeatMode One replays it). -1 means stop.
    /// </summary>
    private int NextIndex(bool auto)
    {
        if (_playlist.Count == 0) return -1;
        int cur = _currentTrack == null ? -1 : _playlist.IndexOf(_currentTrack);
        if (auto && RepeatMode == LocalPlayerRepeatMode.One && cur >= 0) return cur;
        if (cur + 1 < _playlist.Count) return cur + 1;
        return RepeatMode == LocalPlayerRepeatMode.Off ? -1 : 0;
    }

    private void StopDecks()
    {
        _deck?.Dispose();
        _outgoing?.Dispose();
        _deck = _outgoing = null;
        _paused = false;
        _currentTrack = null;
    }

    private void Raise(bool wasPlaying, bool trackChanged)
    {
        if (trackChanged) TrackChanged?.Invoke(this, EventArgs.Empty);
        if (wasPlaying != IsPlaying) PlaybackStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Every 20 ms writes as many frames as the clock says are due (at most 200 ms, so a stall
    /// skips instead of bursting). Ends when playback stops.
    /// </summary>
    private async Task RunLoopAsync()
    {
        var clock = Stopwatch.StartNew();
        long sent = 0;
        var lastPositionEvent = TimeSpan.Zero;
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(20));
        while (await timer.WaitForNextTickAsync())
        {
            long due = (long)(clock.Elapsed.TotalSeconds * Rate) - sent;
            if (due > Rate / 5) { sent += due - Rate / 5; due = Rate / 5; }
            if (due <= 0) continue;
            sent += due;

            byte[]? chunk = null;
            bool changed = false, ended;
            lock (_lock)
            {
                if (_deck != null && !_paused) chunk = Render((int)due, ref changed);
                ended = _deck == null;
                if (ended) _loop = null;
            }
            if (chunk != null) _music.Writer.TryWrite(chunk);
            if (changed) TrackChanged?.Invoke(this, EventArgs.Empty);
            if (ended)
            {
                if (chunk != null) PlaybackStateChanged?.Invoke(this, EventArgs.Empty);
                return;
            }
            if (clock.Elapsed - lastPositionEvent >= TimeSpan.FromMilliseconds(500))
            {
                lastPositionEvent = clock.Elapsed;
                PositionChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Under _lock. Mixes the next frames: the playing track with its fades, moving on to the next
    /// track when it ends (or a crossfade's length before), plus the outgoing track fading out.
    /// </summary>
    private byte[] Render(int frames, ref bool trackChanged)
    {
        var mix = new float[frames * 2];
        int done = 0, outFrom = 0;
        long fadeOut = EnableFadeInOut ? (long)(FadeOutDurationSeconds * Rate) : 0;
        while (done < frames && _deck != null)
        {
            var d = _deck;
            long xf = (long)(CrossfadeDurationSeconds * Rate);
            bool canFade = EnableCrossfade && _outgoing == null && xf > 0;
            if (canFade && d.Length - d.Pos <= xf && NextIndex(true) is var n and >= 0)
            {
                trackChanged |= StartTrack(n, true);
                outFrom = done;
                continue;
            }
            int want = frames - done;
            // Stop at the crossfade point so the fade starts on the exact frame.
            if (canFade && d.Length - d.Pos > xf) want = (int)Math.Min(want, d.Length - d.Pos - xf);
            int got = d.Samples.Read(mix.AsSpan(done * 2, want * 2)) / 2;
            for (int i = done; i < done + got; i++, d.Pos++)
            {
                float g = d.Pos < d.FadeIn ? (float)d.Pos / d.FadeIn : 1f;
                if (d.Length - d.Pos < fadeOut) g *= Math.Max(0f, (float)(d.Length - d.Pos) / fadeOut);
                mix[2 * i] *= g;
                mix[2 * i + 1] *= g;
            }
            done += got;
            if (got < want)
            {
                int next = NextIndex(true);
                if (next < 0) StopDecks();
                else trackChanged |= StartTrack(next, false);
            }
        }
        if (_outgoing != null)
        {
            int count = (int)Math.Min(frames - outFrom, _outFadeLeft);
            var outgoingSamples = new float[count * 2];
            int got = _outgoing.Samples.Read(outgoingSamples) / 2;
            for (int i = 0; i < got; i++, _outFadeLeft--)
            {
                float g = (float)_outFadeLeft / _outFadeFrames;
                mix[2 * (outFrom + i)] += outgoingSamples[2 * i] * g;
                mix[2 * (outFrom + i) + 1] += outgoingSamples[2 * i + 1] * g;
            }
            if (got < count || _outFadeLeft <= 0)
            {
                _outgoing.Dispose();
                _outgoing = null;
            }
        }
        var pcm = new byte[frames * 4];
        for (int i = 0; i < mix.Length; i++)
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), (short)(Math.Clamp(mix[i], -1f, 1f) * 32767));
        return pcm;
    }
}
