/*
 * Filters, sorts and pages the current player's queue, changes the selection and the queue order,
 * manages saved playlist files, and previews one track through its own audio output. Queue changes
 * go through CurrentPlayer, mostly by building a new list and handing it to LoadTracksToActive, or
 * by calling its add, remove and load methods. Most actions then show a toast. Selection is a set
 * of track ids, so it survives reorders and resorts as long as the ids stay the same.
 * FilteredTracks is recomputed on every read, and TotalPages, PagedTracks and the selection
 * helpers each read it afresh. StartAudition fills the audition reader, output and volume fields,
 * and StopAudition tears them down before any new preview begins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Timers;
using Microsoft.AspNetCore.Components;
using Elnotia.Server;
using Elnotia.Audio;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Microsoft.Win32;

namespace Elnotia.UI.Components;

public partial class StudioLibraryModal : ComponentBase, IDisposable
{
    // Selection & Filtration State
    private bool SortDescending = false;
    private bool _showCrossfadeDialog = false;

    // Explorer State
    private string? _selectedSubfolderPath = null;

    // Audition (Preview) Audio State
    private WasapiOut? _auditionOut;
    /// <summary>
    /// Decoder for the preview. Rewind, forward and seek move its CurrentTime, and StopAudition
    /// disposes it.
    /// </summary>
    private WaveStream? _auditionReader;
    /// <summary>
    /// Volume stage between the reader and the output. It is kept so that slider changes reach the
    /// playing preview without rebuilding the chain.
    /// </summary>
    private VolumeSampleProvider? _auditionVolumeSample;
    /// <summary>
    /// Started when a preview begins and stopped by StopAudition. Both calls are skipped while it
    /// is unassigned.
    /// </summary>
    private System.Timers.Timer? _auditionTimer;
    /// <summary>
    /// Id of the track being previewed, or null when nothing is loaded. ToggleAuditionTrack
    /// compares against it to decide whether a click stops the preview or starts another.
    /// </summary>
    private string? _auditionTrackId;
    /// <summary>
    /// Separates play from pause for ToggleAuditionPlayPause. A paused preview keeps its reader and
    /// output.
    /// </summary>
    private bool _isAuditionPlaying = false;

    // === Editing State (Metadata & Jingles & Rename) ===
    private LocalPlaylistTrack? _editingTrack;

    private bool _showJingleDialog = false;

    /// <summary>
    /// Optional target length, where null means no target. SaveTargetDuration never sets it below
    /// five minutes.
    /// </summary>
    private TimeSpan? _targetShowDuration = null;
    private bool _showTargetTimeDialog = false;

    /// <summary>
    /// File name, with extension, of the saved playlist being renamed. OpenRenamePlaylistDialog
    /// sets it, and ConfirmRenamePlaylist resets it to null whatever the outcome.
    /// </summary>
    private string? _renamingPlaylistOriginal;

    // === Insert Jingles between songs ===
    private void ApplyJingleInsertion()
    {
        // A zero or negative interval stops here. Without this check, the >= test below would hold
        // after every track.
        if (string.IsNullOrWhiteSpace(_jingleFilePath) || !File.Exists(_jingleFilePath) || _jingleInterval <= 0)
        {
            return;
        }

        var player = CurrentPlayer;

        // The loop works on a copy of the queue while the new order is built.
        var originalTracks = player.Playlist.ToList();
        if (originalTracks.Count == 0) return;

        // Parse jingle
        var jingle = LocalMusicPlayerService.ExtractTrackMetadata(_jingleFilePath);
        // The prefix marks the jingle in the queue and carries into every copy.
        jingle.Title = "[Station ID] " + jingle.Title;

        var newPlaylist = new List<LocalPlaylistTrack>();
        int songsSinceLastJingle = 0;
        int insertionCount = 0;

        foreach (var track in originalTracks)
        {
            newPlaylist.Add(track);
            songsSinceLastJingle++;

            // Example: interval 3 with 7 tracks gives songs 1-3, jingle, 4-6, jingle, 7, which is
            // two insertions. With 6 tracks the list also ends with a jingle.
            if (songsSinceLastJingle >= _jingleInterval)
            {
                // Each copy gets a fresh Guid id, so selection and removal, which work by id,
                // treat every jingle separately.
                var jingleClone = new LocalPlaylistTrack
                {
                    Id = Guid.NewGuid().ToString("N"),
                    FilePath = jingle.FilePath,
                    Title = jingle.Title,
                    Artist = jingle.Artist,
                    Album = jingle.Album,
                    Duration = jingle.Duration
                };
                newPlaylist.Add(jingleClone);
                songsSinceLastJingle = 0;
                insertionCount++;
            }
        }

        // The whole queue is replaced in one call with the interleaved list.
        player.LoadTracksToActive(newPlaylist);
        _showJingleDialog = false;
        ShowToast($"📢 Inserted {insertionCount} station jingles every {_jingleInterval} songs.");
    }

    // === Target Show Duration Dialog ===
    private void OpenTargetTimeDialog()
    {
        // Prefills the input with the current target in whole minutes, or 60 when none is set. A
        // 90.5-minute target shows as 90.
        _targetMinutesInput = (int)(_targetShowDuration?.TotalMinutes ?? 60);
        _showTargetTimeDialog = true;
    }

    private void SaveTargetDuration()
    {
        // Input below 5, zero or negative included, becomes 5 minutes.
        _targetShowDuration = TimeSpan.FromMinutes(Math.Max(5, _targetMinutesInput));
        _showTargetTimeDialog = false;
        ShowToast($"⏱️ Target show duration set to {_targetShowDuration.Value.TotalMinutes} minutes.");
    }

    private void ClearTargetDuration()
    {
        _targetShowDuration = null;
        _showTargetTimeDialog = false;
        ShowToast("Target show duration cleared.");
    }

    // === Saved Playlist Actions ===
    private void MergeSavedPlaylist(string playlistName)
    {
        // playlistName is a file name inside the playlists folder, as held in _savedPlaylists.
        var filePath = Path.Combine(LocalMusicPlayerService.GetPlaylistsDirectory(), playlistName);
        if (!File.Exists(filePath))
        {
            return;
        }

        try
        {
            var player = CurrentPlayer;

            var originalCount = player.Playlist.Count;
            // A separate service instance is used only to parse the file, and its tracks are then
            // appended to the active player.
            var loadedTracks = new LocalMusicPlayerService();
            loadedTracks.LoadPlaylist(filePath);
            var tracksToMerge = loadedTracks.Playlist;

            // The tracks go after the queue's existing tracks.
            player.EnqueueTracks(tracksToMerge);
            ShowToast($"Appended {tracksToMerge.Count} tracks from {playlistName}.");
        }
        catch (Exception ex)
        {
            // Read or parse errors are shown to the user instead of propagating.
            ShowToast("Failed to merge playlist: " + ex.Message);
        }
    }

    private void CloneSavedPlaylist(string playlistName)
    {
        var dir = LocalMusicPlayerService.GetPlaylistsDirectory();
        var sourcePath = Path.Combine(dir, playlistName);
        if (!File.Exists(sourcePath))
        {
            return;
        }

        // Example: "Morning.m3u8" becomes "Morning (Copy).m3u8".
        var extension = Path.GetExtension(playlistName);
        var nameWithoutExt = Path.GetFileNameWithoutExtension(playlistName);
        var newFileName = nameWithoutExt + " (Copy)" + extension;
        var destPath = Path.Combine(dir, newFileName);

        try
        {
            // Overwrite is true, so cloning the same playlist again replaces the earlier copy
            // instead of adding a second one.
            File.Copy(sourcePath, destPath, true);
            // Rescans the folder so the new file shows in the list.
            _savedPlaylists = ScanSavedPlaylistsFast();
            ShowToast("Duplicated playlist as '" + newFileName + "'.");
        }
        catch (Exception ex)
        {
            ShowToast("Error duplicating: " + ex.Message);
        }
    }

    private void OpenRenamePlaylistDialog(string playlistName)
    {
        _renamingPlaylistOriginal = playlistName;
        // The edit box gets the name without its extension, and the original extension is added
        // back on confirm.
        _renamingPlaylistNewName = Path.GetFileNameWithoutExtension(playlistName);
    }

    private void ConfirmRenamePlaylist()
    {
        if (string.IsNullOrEmpty(_renamingPlaylistOriginal) || string.IsNullOrWhiteSpace(_renamingPlaylistNewName))
        {
            return;
        }

        var dir = LocalMusicPlayerService.GetPlaylistsDirectory();
        var sourcePath = Path.Combine(dir, _renamingPlaylistOriginal);
        var extension = Path.GetExtension(_renamingPlaylistOriginal);
        // Example: original "Mix.json" with new name "  Evening " gives "Evening.json".
        var destPath = Path.Combine(dir, _renamingPlaylistNewName.Trim() + extension);

        try
        {
            // The move happens only if the source still exists and the target name is free.
            // Otherwise nothing changes and no toast is shown.
            if (File.Exists(sourcePath) && !File.Exists(destPath))
            {
                File.Move(sourcePath, destPath);
                _savedPlaylists = ScanSavedPlaylistsFast();
                ShowToast("Renamed playlist to '" + Path.GetFileName(destPath) + "'.");
            }
        }
        catch (Exception ex)
        {
            ShowToast("Error renaming: " + ex.Message);
        }
        finally
        {
            // Clears the rename state whether the move succeeded, was skipped or threw.
            _renamingPlaylistOriginal = null;
        }
    }

    private void DeleteSavedPlaylist(string playlistName)
    {
        var path = Path.Combine(LocalMusicPlayerService.GetPlaylistsDirectory(), playlistName);
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
                // Updates the list in place without a rescan. The name leaves the list only after
                // the file is gone.
                _savedPlaylists.Remove(playlistName);
                ShowToast("Deleted playlist '" + playlistName + "'.");
            }
        }
        catch (Exception ex)
        {
            ShowToast("Error deleting: " + ex.Message);
        }
    }

    // === Metadata Editor ===
    private void OpenMetadataEditor(LocalPlaylistTrack track)
    {
        _editingTrack = track;
        // Edit fields start from the track's current values, and a null album shows as empty.
        _editTitle = track.Title;
        _editArtist = track.Artist;
        _editAlbum = track.Album ?? "";
    }

    private void SaveMetadataEdit()
    {
        if (_editingTrack == null)
        {
            return;
        }

        // Values are trimmed, and an empty album is stored as an empty string, not null.
        _editingTrack.Title = _editTitle.Trim();
        _editingTrack.Artist = _editArtist.Trim();
        _editingTrack.Album = _editAlbum.Trim();

        // Clearing the field closes the editor before the rerender below.
        _editingTrack = null;
        ShowToast("✓ Updated broadcast metadata.");
        StateHasChanged();
    }

    // === Multi-Selection Queue Reordering ===
    private void MoveSelectedToTop()
    {
        if (SelectedTrackIds.Count == 0) return;
        var player = CurrentPlayer;

        // Both lists keep queue order, so the selected tracks keep their relative order. Example:
        // queue A B C D with B and D selected becomes B D A C.
        var selectedTracks = player.Playlist.Where(t => SelectedTrackIds.Contains(t.Id)).ToList();
        var unselectedTracks = player.Playlist.Where(t => !SelectedTrackIds.Contains(t.Id)).ToList();

        var newOrder = new List<LocalPlaylistTrack>();
        newOrder.AddRange(selectedTracks);
        newOrder.AddRange(unselectedTracks);

        player.LoadTracksToActive(newOrder);
        ShowToast($"Moved {selectedTracks.Count} tracks to top of queue.");
    }

    private void MoveSelectedToBottom()
    {
        if (SelectedTrackIds.Count == 0) return;
        var player = CurrentPlayer;

        // Same split as MoveSelectedToTop with the groups swapped: A B C D with B selected becomes
        // A C D B.
        var selectedTracks = player.Playlist.Where(t => SelectedTrackIds.Contains(t.Id)).ToList();
        var unselectedTracks = player.Playlist.Where(t => !SelectedTrackIds.Contains(t.Id)).ToList();

        var newOrder = new List<LocalPlaylistTrack>();
        newOrder.AddRange(unselectedTracks);
        newOrder.AddRange(selectedTracks);

        player.LoadTracksToActive(newOrder);
        ShowToast($"Moved {selectedTracks.Count} tracks to end of queue.");
    }

    private void InvertSelection()
    {
        // Only tracks visible under the current filters count. A selected track hidden by a filter
        // leaves the selection.
        var allFilteredIds = FilteredTracks.Select(t => t.Id).ToHashSet();
        var newSelected = new HashSet<string>();
        foreach (var id in allFilteredIds)
        {
            if (!SelectedTrackIds.Contains(id))
            {
                newSelected.Add(id);
            }
        }
        SelectedTrackIds = newSelected;
    }

    // === Core Data Availability Logic ===
    private List<LocalPlaylistTrack> FilteredTracks
    {
        get
        {
            // Rebuilt on every get. TotalPages and PagedTracks each call it, so they both filter
            // and sort from scratch.
            var player = CurrentPlayer;

            IEnumerable<LocalPlaylistTrack> filtered = player.Playlist;

            // Filter by subfolder directory if configured
            if (_libraryViewMode == "SUBFOLDERS" && !string.IsNullOrEmpty(_selectedSubfolderPath))
            {
                if (_includeNestedSubfolders)
                {
                    // A prefix match ending at a folder separator, so files in every nested folder
                    // below the chosen one are included and sibling folders sharing its name are not.
                    var prefix = Path.TrimEndingDirectorySeparator(_selectedSubfolderPath!) + Path.DirectorySeparatorChar;
                    // Example: the folder "Music\Rock" gives the prefix "Music\Rock\", which
                    // matches "Music\Rock\Live\a.mp3" but not "Music\Rockabilly\b.mp3".
                    filtered = filtered.Where(t => t.FilePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
                }
                else
                {
                    // Without nesting, only files whose own folder equals the chosen one match,
                    // ignoring case.
                    filtered = filtered.Where(t => string.Equals(Path.GetDirectoryName(t.FilePath), _selectedSubfolderPath, StringComparison.OrdinalIgnoreCase));
                }
            }

            // Search Query
            if (!string.IsNullOrWhiteSpace(SearchQuery))
            {
                // The trimmed query is a case-insensitive substring match on title, artist, album
                // and file name. A null field counts as no match.
                var q = SearchQuery.Trim();
                filtered = filtered.Where(t =>
                    (t.Title?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (t.Artist?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (t.Album?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (Path.GetFileName(t.FilePath)?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false));
            }

            // Format Filter
            if (FormatFilter != "ALL")
            {
                filtered = filtered.Where(t =>
                {
                    // The extension is upper-cased without its dot, so "song.aac" gives "AAC".
                    // That passes an AAC filter and also the M4A filter.
                    var ext = Path.GetExtension(t.FilePath).TrimStart('.').ToUpperInvariant();
                    return ext == FormatFilter || (FormatFilter == "M4A" && (ext == "M4A" || ext == "AAC"));
                });
            }

            // Source Filter
            if (SourceFilter == "CLOUD")
            {
                // Cloud versus local rests only on IsCloudPath's text checks of the path.
                filtered = filtered.Where(t => IsCloudPath(t.FilePath));
            }
            else if (SourceFilter == "LOCAL")
            {
                filtered = filtered.Where(t => !IsCloudPath(t.FilePath));
            }

            // Sorting
            filtered = SortColumn switch
            {
                "Artist" => SortDescending ? filtered.OrderByDescending(t => t.Artist) : filtered.OrderBy(t => t.Artist),
                "Duration" => SortDescending ? filtered.OrderByDescending(t => t.Duration) : filtered.OrderBy(t => t.Duration),
                "Type" => SortDescending ? filtered.OrderByDescending(t => Path.GetExtension(t.FilePath)) : filtered.OrderBy(t => Path.GetExtension(t.FilePath)),
                _ => SortDescending ? filtered.OrderByDescending(t => t.Title) : filtered.OrderBy(t => t.Title)
            };

            // Returns a list, so callers get a fixed result rather than a query that would run
            // again.
            return filtered.ToList();
        }
    }

    // Pagination Properties
    private int TotalPages => Math.Max(1, (int)Math.Ceiling(FilteredTracks.Count / (double)PageSize));

    /// <summary>
    /// CurrentPage counts from 1. Page 2 with PageSize 25 skips 25 tracks and takes up to 25. An
    /// empty result still gives TotalPages 1 and an empty page.
    /// </summary>
    private List<LocalPlaylistTrack> PagedTracks => FilteredTracks
        .Skip((CurrentPage - 1) * PageSize)
        .Take(PageSize)
        .ToList();

    // === Selection Controls ===
    private void ToggleTrackSelection(string id)
    {
        if (SelectedTrackIds.Contains(id))
        {
            SelectedTrackIds.Remove(id);
        }
        else
        {
            SelectedTrackIds.Add(id);
        }
    }

    private void SelectAllFiltered()
    {
        // Adds to the existing selection instead of replacing it.
        var filtered = FilteredTracks;
        foreach (var t in filtered)
        {
            SelectedTrackIds.Add(t.Id);
        }
    }

    private void ClearSelection()
    {
        SelectedTrackIds.Clear();
    }

    private void RemoveSelectedTracks()
    {
        var player = CurrentPlayer;

        // Matches are collected first, so the playlist is not being enumerated while RemoveTrack
        // changes it.
        var toRemove = player.Playlist.Where(t => SelectedTrackIds.Contains(t.Id)).ToList();
        foreach (var t in toRemove)
        {
            player.RemoveTrack(t);
        }
        // Clears the whole selection, including ids that were hidden by filters.
        SelectedTrackIds.Clear();
        ShowToast($"Removed {toRemove.Count} tracks.");
    }

    private void RemoveSingleTrack(LocalPlaylistTrack track)
    {
        var player = CurrentPlayer;

        player.RemoveTrack(track);
        // Drops the id so the selection no longer refers to the removed track.
        SelectedTrackIds.Remove(track.Id);
    }

    private void ClearEntirePlaylist()
    {
        var player = CurrentPlayer;

        player.ClearPlaylist();
        SelectedTrackIds.Clear();
        // Also ends any preview that is playing.
        StopAudition();
        ShowToast("Cleared active station playlist.");
    }

    private void PlayTrackDirectly(LocalPlaylistTrack track)
    {
        var player = CurrentPlayer;

        player.PlayTrack(track);
    }

    private void PlayFirstSelected()
    {
        var player = CurrentPlayer;

        // Picks the first selected track in queue order, not in the order it was clicked.
        var first = player.Playlist.FirstOrDefault(t => SelectedTrackIds.Contains(t.Id));
        if (first != null)
        {
            PlayTrackDirectly(first);
        }
    }

    // === Multi-Station Switcher ===
    private void SwitchStation(string stationId)
    {
        SelectedStationId = stationId;
        // The station choice is saved to the profile at once.
        ProfileManager.CurrentProfile.ActiveStationId = stationId;
        ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
        // Page and selection are reset because they referred to the queue shown before the switch.
        CurrentPage = 1;
        SelectedTrackIds.Clear();
        StateHasChanged();
    }

    private void OnStationChanged(ChangeEventArgs e)
    {
        // A null or empty value from the select is ignored.
        var stationId = e.Value?.ToString();
        if (!string.IsNullOrEmpty(stationId))
        {
            SwitchStation(stationId);
        }
    }

    // === Audio Audition (Preview Track) ===
    private void ToggleAuditionTrack(LocalPlaylistTrack track)
    {
        // Clicking the track being previewed stops it. Any other track replaces the preview.
        if (_auditionTrackId == track.Id)
        {
            StopAudition();
        }
        else
        {
            StartAudition(track);
        }
    }

    private void StartAudition(LocalPlaylistTrack track)
    {
        // Tears down any earlier preview first, so only one preview output exists at a time.
        StopAudition();

        // A missing or blank file path does nothing.
        if (string.IsNullOrEmpty(track.FilePath) || !File.Exists(track.FilePath))
        {
            return;
        }

        try
        {
            _auditionReader = new MediaFoundationReader(track.FilePath);
            _auditionDuration = _auditionReader.TotalTime;
            _auditionPosition = TimeSpan.Zero;
            _auditionTrackId = track.Id;

            // Shared mode with 100 ms latency lets the preview play alongside other audio on the
            // device.
            _auditionOut = new WasapiOut(NAudio.CoreAudioApi.AudioClientShareMode.Shared, 100);
            // The volume slider sets this chain's volume while it plays.
            _auditionVolumeSample = new VolumeSampleProvider(_auditionReader.ToSampleProvider()) { Volume = _auditionVolume };
            _auditionOut.Init(_auditionVolumeSample);
            _auditionOut.Play();

            _isAuditionPlaying = true;
            _auditionTimer?.Start();
        }
        catch (Exception ex)
        {
            Console.WriteLine("[StudioLibrary] Audition error: " + ex.Message);
            // Releases whatever was created before the failure and resets the state.
            StopAudition();
        }
    }

    private void ToggleAuditionPlayPause()
    {
        // Does nothing when no preview is loaded.
        if (_auditionOut == null || _auditionReader == null) return;

        if (_isAuditionPlaying)
        {
            _auditionOut.Pause();
            _isAuditionPlaying = false;
        }
        else
        {
            _auditionOut.Play();
            _isAuditionPlaying = true;
        }
    }

    private void StopAudition()
    {
        _isAuditionPlaying = false;
        // The flag and timer stop before the audio objects are disposed.
        _auditionTimer?.Stop();

        try
        {
            // Output and reader are disposed in separate tries with errors ignored, so a failure
            // in one still lets the other be released.
            _auditionOut?.Stop();
            _auditionOut?.Dispose();
            _auditionOut = null;
        }
        catch { }

        try
        {
            _auditionReader?.Dispose();
            _auditionReader = null;
        }
        catch { }

        // Resets the id and times so no track shows as previewing.
        _auditionTrackId = null;
        _auditionPosition = TimeSpan.Zero;
        _auditionDuration = TimeSpan.Zero;
    }

    private void RewindAudition()
    {
        if (_auditionReader != null)
        {
            // Example: at 0:03 a rewind gives -0:02, which is clamped to 0:00.
            var skip = _auditionReader.CurrentTime - TimeSpan.FromSeconds(5);
            if (skip < TimeSpan.Zero) skip = TimeSpan.Zero;
            _auditionReader.CurrentTime = skip;
            _auditionPosition = skip;
        }
    }

    private void ForwardAudition()
    {
        if (_auditionReader != null)
        {
            var skip = _auditionReader.CurrentTime + TimeSpan.FromSeconds(5);
            // Clamped to the total length taken when the preview started.
            if (skip > _auditionDuration) skip = _auditionDuration;
            _auditionReader.CurrentTime = skip;
            _auditionPosition = skip;
        }
    }

    private void OnAuditionSeek(ChangeEventArgs e)
    {
        // The slider value is read as seconds, and non-numeric input is ignored.
        if (_auditionReader != null && double.TryParse(e.Value?.ToString(), out var secs))
        {
            var ts = TimeSpan.FromSeconds(secs);
            _auditionReader.CurrentTime = ts;
            _auditionPosition = ts;
        }
    }

    private void OnAuditionVolumeChanged(ChangeEventArgs e)
    {
        if (float.TryParse(e.Value?.ToString(), out var vol))
        {
            // Clamped to 0-1, so 1.4 becomes 1. The value is stored even with no preview, and
            // StartAudition uses it for the next one.
            _auditionVolume = Math.Clamp(vol, 0f, 1f);
            if (_auditionVolumeSample != null) _auditionVolumeSample.Volume = _auditionVolume;
        }
    }

    // === Native File/Folder Scanning & Browsing ===
    private void OpenAddAudioFilesDialog()
    {
        try
        {
            var openFileDialog = new OpenFileDialog
            {
                Title = "Add Audio Tracks to Library",
                Filter = "All Audio Files (*.mp3;*.wav;*.m4a;*.aac;*.flac;*.wma;*.ogg)|*.mp3;*.wav;*.m4a;*.aac;*.flac;*.wma;*.ogg|" +
                         "MP3 Audio (*.mp3)|*.mp3|FLAC Lossless (*.flac)|*.flac|WAV Audio (*.wav)|*.wav|M4A / AAC (*.m4a;*.aac)|*.m4a;*.aac|All Files (*.*)|*.*",
                Multiselect = true
            };

            // ShowDialog returns a nullable bool, and only an explicit true goes on.
            if (openFileDialog.ShowDialog() == true && openFileDialog.FileNames.Length > 0)
            {
                var player = CurrentPlayer;
                player.AddTracks(openFileDialog.FileNames);
                ShowToast($"Added {openFileDialog.FileNames.Length} audio files to playlist.");
            }
        }
        catch (Exception ex)
        {
            // Errors go to the console only, with no toast.
            Console.WriteLine("[StudioLibrary] Error adding files: " + ex.Message);
        }
    }

    private void OpenLoadPlaylistDialog()
    {
        try
        {
            var playlistsDir = LocalMusicPlayerService.GetPlaylistsDirectory();
            var openFileDialog = new OpenFileDialog
            {
                Title = "Import Playlist",
                Filter = "Playlist Files (*.m3u;*.m3u8;*.json)|*.m3u;*.m3u8;*.json|M3U Playlist (*.m3u)|*.m3u|M3U8 Playlist (*.m3u8)|*.m3u8|JSON Playlist (*.json)|*.json|All Files (*.*)|*.*",
                InitialDirectory = playlistsDir
            };

            // The chosen file loads into the current player.
            if (openFileDialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(openFileDialog.FileName))
            {
                var player = CurrentPlayer;
                player.LoadPlaylist(openFileDialog.FileName);
                ShowToast("Loaded playlist '" + Path.GetFileName(openFileDialog.FileName) + "'.");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[StudioLibrary] Error importing playlist: " + ex.Message);
        }
    }

    private void OpenSavePlaylistDialog()
    {
        try
        {
            var playlistsDir = LocalMusicPlayerService.GetPlaylistsDirectory();
            var saveFileDialog = new SaveFileDialog
            {
                Title = "Save Library Playlist",
                Filter = "M3U8 Playlist (*.m3u8)|*.m3u8|M3U Playlist (*.m3u)|*.m3u|JSON Playlist (*.json)|*.json",
                InitialDirectory = playlistsDir,
                FileName = $"StationMix_{DateTime.Now:yyyyMMdd_HHmm}.m3u8"
            };

            if (saveFileDialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(saveFileDialog.FileName))
            {
                var player = CurrentPlayer;
                player.SavePlaylist(saveFileDialog.FileName);
                // Rescans so the new file shows in the list.
                _savedPlaylists = ScanSavedPlaylistsFast();
                ShowToast("Saved playlist to '" + Path.GetFileName(saveFileDialog.FileName) + "'.");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[StudioLibrary] Error saving playlist: " + ex.Message);
        }
    }

    private void LoadSavedPlaylist(string playlistName)
    {
        var filePath = Path.Combine(LocalMusicPlayerService.GetPlaylistsDirectory(), playlistName);
        if (File.Exists(filePath))
        {
            var player = CurrentPlayer;
            player.LoadPlaylist(filePath);
            ShowToast($"Loaded '{playlistName}' into {CurrentStation.Config.Name}.");
        }
    }

    // === Utilities & Path Formatting ===
    private static string GetFolderName(string path)
    {
        // A blank path gives "Folder".
        if (string.IsNullOrWhiteSpace(path)) return "Folder";
        try
        {
            // Trailing separators are stripped, so "C:\Music\" gives "Music". If no name is left,
            // the path itself is returned.
            var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var name = Path.GetFileName(trimmed);
            return string.IsNullOrEmpty(name) ? path : name;
        }
        catch
        {
            return path;
        }
    }

    private static string GetFolderIcon(string path)
    {
        // Uses the same text checks as IsCloudPath and returns the cloud icon for any match.
        if (path.StartsWith(@"G:\", StringComparison.OrdinalIgnoreCase) || path.Contains("Google Drive", StringComparison.OrdinalIgnoreCase))
            return "☁️";
        if (path.StartsWith(@"P:\", StringComparison.OrdinalIgnoreCase) || path.Contains("pCloud", StringComparison.OrdinalIgnoreCase))
            return "☁️";
        if (path.Contains("OneDrive", StringComparison.OrdinalIgnoreCase))
            return "☁️";
        if (path.Contains("Dropbox", StringComparison.OrdinalIgnoreCase))
            return "☁️";
        return "📁";
    }

    private static bool IsCloudPath(string path)
    {
        // A null or empty path counts as local.
        if (string.IsNullOrEmpty(path)) return false;
        return path.StartsWith(@"G:\", StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith(@"P:\", StringComparison.OrdinalIgnoreCase) ||
               path.Contains("Google Drive", StringComparison.OrdinalIgnoreCase) ||
               path.Contains("pCloud", StringComparison.OrdinalIgnoreCase) ||
               path.Contains("OneDrive", StringComparison.OrdinalIgnoreCase) ||
               path.Contains("Dropbox", StringComparison.OrdinalIgnoreCase);
    }

    private static string GetFormatName(string path)
    {
        if (string.IsNullOrEmpty(path)) return "AUDIO";
        var ext = Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
        // A path with no extension gives "AUDIO".
        return string.IsNullOrEmpty(ext) ? "AUDIO" : ext;
    }

    private static string GetFormatClass(string path)
    {
        // Only flac, wav and mp3 get a class name, and every other format gets an empty string.
        var ext = GetFormatName(path).ToLowerInvariant();
        return ext switch
        {
            "flac" => "flac",
            "wav" => "wav",
            "mp3" => "mp3",
            _ => ""
        };
    }
}
