/*
 * Backs the studio library modal with mic controls, a persisted list of music folders, library
 * scanning and playlist tools. Mic handlers call the parent's callback when one is bound, and
 * otherwise change the effective mixer or mic service directly. OnInitialized picks the station,
 * reads the folder list from JSON, starts the audition and toast timers, subscribes to scanner
 * events and starts a folder tree refresh. Folder edits save the list and then start a scan, whose
 * batches are queued on the current player and whose completion refreshes the tree and shows a
 * toast. Each playlist tool reads CurrentPlayer.Playlist, builds a new list and writes it back
 * through LoadTracksToActive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Elnotia.Server;
using Elnotia.Configuration;
using Elnotia.Audio;

namespace Elnotia.UI.Components
{
    public partial class StudioLibraryModal : ComponentBase, IDisposable
    {
        // ==========================================
        // Parameters
        // ==========================================
        [Parameter] public bool IsOpen { get; set; }
        [Parameter] public EventCallback<bool> IsOpenChanged { get; set; }
        [Parameter] public MicrophoneCaptureService? MicService { get; set; }
        [Parameter] public AudioDuckingMixer? ActiveMixer { get; set; }
        [Parameter] public EventCallback OnToggleMicState { get; set; }
        [Parameter] public EventCallback OnMicDown { get; set; }
        [Parameter] public EventCallback OnMicUp { get; set; }
        [Parameter] public EventCallback OnToggleHearMyself { get; set; }

        /// <summary>
        /// The bound parameter wins, then the current station's mixer; when both are null, the
        /// fallback branches of the mic handlers do nothing.
        /// </summary>
        private AudioDuckingMixer? EffectiveMixer => ActiveMixer ?? CurrentStation?.Mixer;
        private MicrophoneCaptureService? EffectiveMicService => MicService;

        /// <summary>
        /// A bound parent callback takes over completely; otherwise push-to-mute flips
        /// IsToggleMuted, and every other control mode flips LatchActive.
        /// </summary>
        private async Task HandleToggleMic()
        {
            if (OnToggleMicState.HasDelegate) await OnToggleMicState.InvokeAsync();
            else if (EffectiveMixer != null)
            {
                if (EffectiveMixer.ControlMode == MicControlMode.PushToMute)
                    EffectiveMixer.IsToggleMuted = !EffectiveMixer.IsToggleMuted;
                else
                    EffectiveMixer.LatchActive = !EffectiveMixer.LatchActive;
            }
        }

        /// <summary>
        /// Press half of a press/release pair: it raises the momentary flag for the mixer's mode,
        /// and HandleMicUp lowers the flag that matches the mode at release.
        /// </summary>
        private async Task HandleMicDown()
        {
            if (OnMicDown.HasDelegate) await OnMicDown.InvokeAsync();
            else if (EffectiveMixer != null)
            {
                if (EffectiveMixer.ControlMode == MicControlMode.PushToMute) EffectiveMixer.PushToMuteActive = true;
                else EffectiveMixer.PushToTalkActive = true;
            }
        }

        private async Task HandleMicUp()
        {
            if (OnMicUp.HasDelegate) await OnMicUp.InvokeAsync();
            else if (EffectiveMixer != null)
            {
                if (EffectiveMixer.ControlMode == MicControlMode.PushToMute) EffectiveMixer.PushToMuteActive = false;
                else EffectiveMixer.PushToTalkActive = false;
            }
        }

        /// <summary>
        /// With no parent callback, monitoring is flipped on the MicService parameter only; unlike
        /// the mixer, this has no station fallback.
        /// </summary>
        private async Task HandleToggleHearMyself()
        {
            if (OnToggleHearMyself.HasDelegate) await OnToggleHearMyself.InvokeAsync();
            else if (EffectiveMicService != null)
                EffectiveMicService.IsMonitoring = !EffectiveMicService.IsMonitoring;
        }

        /// <summary>
        /// Set and cleared only by LoadSavedPlaylistsAsync, so a parameter update during a load
        /// does not start a second one.
        /// </summary>
        private bool _isLoadingPlaylists;
        /// <summary>
        /// Total tracks in the library database, refreshed together with the folder tree.
        /// </summary>
        private int _sqliteTrackCount = 0;
        private System.Timers.Timer? _toastTimer;
        /// <summary>
        /// Members that use this require CurrentStation to resolve to a station.
        /// </summary>
        private LocalMusicPlayerService CurrentPlayer => CurrentStation!.Player;

        /// <summary>
        /// False both for light-less themes and when the profile's theme name finds no theme.
        /// </summary>
        private bool IsLightTheme => ThemeService.GetTheme(ProfileManager.CurrentProfile.WebTheme)?.IsLight == true;
        /// <summary>
        /// The selected ID is tried first, and the active station is used when nothing matches it.
        /// </summary>
        private StationPipeline? CurrentStation => StationManager.GetStationById(SelectedStationId) ?? StationManager.GetActiveStation();
        
        protected override void OnInitialized()
        {
            // An empty profile station ID falls back to the active station's ID, so later lookups
            // start from a real station.
            SelectedStationId = ProfileManager.CurrentProfile.ActiveStationId;
            if (string.IsNullOrEmpty(SelectedStationId)) SelectedStationId = StationManager.GetActiveStation().Config.Id;

            _configuredFolders = LoadConfiguredFolders();
            
            _auditionTimer = new System.Timers.Timer(250);
            // Elapsed runs on a pool thread, so the position is copied only while audition is
            // playing and the re-render is marshalled through InvokeAsync.
            _auditionTimer.Elapsed += (s, e) => 
            {
                if (_auditionReader != null && _isAuditionPlaying)
                {
                    _auditionPosition = _auditionReader.CurrentTime;
                    _ = InvokeAsync(StateHasChanged);
                }
            };

            _toastTimer = new System.Timers.Timer(5000);
            // One-shot: the message clears 5 seconds after the most recent Start.
            _toastTimer.AutoReset = false;
            _toastTimer.Elapsed += (s, e) => { _toolStatusMessage = ""; _ = InvokeAsync(StateHasChanged); };

            // Progress events only trigger re-renders; completion refreshes the tree and reports
            // totals.
            LibraryScanner.ProgressChanged += OnScannerProgressChanged;
            LibraryScanner.ScanCompleted += OnScannerCompleted;

            // Not awaited; RefreshFolderTreeAsync logs its own errors and re-renders when it is
            // done.
            _ = RefreshFolderTreeAsync();
        }

        protected override async Task OnParametersSetAsync()
        {
            // Loads saved playlist names the first time the modal is seen open. An empty playlists
            // folder leaves the list empty, so later parameter updates while open read the folder
            // again.
            if (IsOpen && _savedPlaylists.Count == 0 && !_isLoadingPlaylists)
                await LoadSavedPlaylistsAsync();
        }

        /// <summary>
        /// Stop before Start restarts the countdown, so each new message stays up the full 5
        /// seconds. It calls StateHasChanged directly, so off-thread callers wrap it in
        /// InvokeAsync.
        /// </summary>
        private void ShowToast(string message)
        {
            _toolStatusMessage = message;
            _toastTimer?.Stop();
            _toastTimer?.Start();
            StateHasChanged();
        }

        private void SetWindowSize(string size) { _windowSize = size; StateHasChanged(); }
        /// <summary>
        /// Only positive integers are accepted, and the page goes back to 1 because the old page
        /// may lie past the new end; "50" sets 50, while "abc" or "0" changes nothing.
        /// </summary>
        private void OnPageSizeChanged(ChangeEventArgs e) { if (int.TryParse(e.Value?.ToString(), out int pageSize) && pageSize > 0) { PageSize = pageSize; CurrentPage = 1; StateHasChanged(); } }

        // ==========================================
        // Data Projections & Computed UI Properties
        // ==========================================
        private bool IsScanningLibrary => LibraryScanner.IsScanning;
        /// <summary>
        /// Read live from the scanner on every render; progress events cause those renders.
        /// </summary>
        private int ScanScannedCount => LibraryScanner.ScannedCount;
        private int ScanTotalCount => LibraryScanner.TotalCount;
        private string ScanCurrentFile => LibraryScanner.CurrentFile;

        /// <summary>
        /// Null when nothing is auditioning or the track has since left the playlist.
        /// </summary>
        private LocalPlaylistTrack? CurrentAuditionTrack => 
            string.IsNullOrEmpty(_auditionTrackId) ? null : CurrentPlayer.Playlist.FirstOrDefault(t => t.Id == _auditionTrackId);

        /// <summary>
        /// Recomputed on every read by summing all track durations.
        /// </summary>
        private TimeSpan TotalPlaylistDuration
        {
            get
            {
                var total = TimeSpan.Zero;
                foreach (var t in CurrentPlayer.Playlist) total += t.Duration;
                return total;
            }
        }

        /// <summary>
        /// An exact match counts as "over", and the text then reads "+00h 00m".
        /// </summary>
        private string TargetDiffClass => _targetShowDuration == null ? "" : (TotalPlaylistDuration < _targetShowDuration ? "under" : "over");
        private string TargetDiffText
        {
            get
            {
                if (_targetShowDuration == null) return "";
                // For example, 2h50m of tracks against a 3h target gives a difference of -10
                // minutes, shown as "-00h 10m".
                var diff = TotalPlaylistDuration - _targetShowDuration.Value;
                var sign = diff >= TimeSpan.Zero ? "+" : "-";
                var absDiff = diff.Duration();
                return $"{sign}{absDiff.Hours:D2}h {absDiff.Minutes:D2}m";
            }
        }

        // ==========================================
        // Persistence & Path Helpers
        // ==========================================
        private static string GetConfiguredFoldersFilePath()
        {
            // The folder list lives in a ".elnotia" folder under the user profile. A failure to
            // create the folder is swallowed, and the later write then fails and is logged
            // instead.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".elnotia");
            if (!Directory.Exists(dir))
            {
                try { Directory.CreateDirectory(dir); } catch { }
            }
            return Path.Combine(dir, "music_folders.json");
        }

        /// <summary>
        /// Blank entries are dropped, and duplicates that differ only in case keep their first
        /// occurrence. A missing file, unreadable JSON or a JSON null yields an empty list.
        /// </summary>
        private List<string> LoadConfiguredFolders()
        {
            try
            {
                var foldersPath = GetConfiguredFoldersFilePath();
                if (File.Exists(foldersPath))
                {
                    var json = File.ReadAllText(foldersPath);
                    var folders = System.Text.Json.JsonSerializer.Deserialize<List<string>>(json);
                    if (folders != null)
                        return folders.Where(f => !string.IsNullOrWhiteSpace(f)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                }
            }
            catch { }
            return new List<string>();
        }

        /// <summary>
        /// Overwrites the file with the whole list as an indented JSON array. On failure the error
        /// is only logged, and the in-memory list keeps its changes.
        /// </summary>
        private void SaveConfiguredFolders(List<string> folders)
        {
            try
            {
                var foldersPath = GetConfiguredFoldersFilePath();
                var json = System.Text.Json.JsonSerializer.Serialize(folders, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(foldersPath, json);
            }
            catch (Exception ex) { Console.WriteLine($"[StudioLibrary] Error saving folders: {ex.Message}"); }
        }

        private async Task EditMusicFolderAsync(string oldFolder)
        {
            try
            {
                // The dialog is modal and blocks until closed; it opens at the old folder only
                // when that folder still exists.
                var dialog = new Microsoft.Win32.OpenFolderDialog
                {
                    Title = "Change Music Folder Location",
                    InitialDirectory = Directory.Exists(oldFolder) ? oldFolder : null
                };
                if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.FolderName))
                {
                    var newFolder = dialog.FolderName;
                    // Replacing in place keeps the list order; when the old entry is no longer
                    // present, the new folder is appended.
                    var idx = _configuredFolders.FindIndex(f => string.Equals(f, oldFolder, StringComparison.OrdinalIgnoreCase));
                    if (idx >= 0) _configuredFolders[idx] = newFolder;
                    else _configuredFolders.Add(newFolder);

                    SaveConfiguredFolders(_configuredFolders);
                    // Dropped without notice if a scan is already running.
                    StartBackgroundScan(newFolder);
                }
            }
            catch (Exception ex) { Console.WriteLine($"[StudioLibrary] Error editing folder: {ex.Message}"); }
        }

        private void RemoveMusicFolder(string folder)
        {
            // For example, removing "C:\Music" uses the prefix "C:\Music\", which matches
            // "C:\Music\a.mp3" but not "C:\Music2\b.mp3".
            _configuredFolders.RemoveAll(f => string.Equals(f, folder, StringComparison.OrdinalIgnoreCase));
            SaveConfiguredFolders(_configuredFolders);

            // Matching is a case-insensitive prefix that ends at a folder separator, so tracks in
            // sibling folders whose names share the prefix stay.
            var prefix = Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar;
            // Materialised first, because RemoveTrack changes the playlist being filtered.
            var itemsToRemove = CurrentPlayer.Playlist.Where(t => t.FilePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var item in itemsToRemove)
            {
                CurrentPlayer.RemoveTrack(item);
                // Removed IDs are also dropped from the selection, so it holds no tracks that are
                // gone.
                SelectedTrackIds.Remove(item.Id);
            }
            // The database removal is not awaited; the tree refreshes once it has completed.
            _ = LibraryDb.RemoveTracksUnderDirectoryAsync(folder).ContinueWith(_ => RefreshFolderTreeAsync());
            // The count covers playlist tracks only, not the database rows.
            ShowToast($"Removed folder and {itemsToRemove.Count} tracks from library.");
            StateHasChanged();
        }

        // ==========================================
        // Background Lazy Loaders & Scanner Orchestration
        // ==========================================
        private async Task LoadSavedPlaylistsAsync()
        {
            if (_isLoadingPlaylists) return;
            _isLoadingPlaylists = true;
            try
            {
                // The directory listing runs on the thread pool to keep the UI responsive.
                _savedPlaylists = await Task.Run(() => ScanSavedPlaylistsFast());
            }
            catch (Exception ex) { Console.WriteLine($"[StudioLibrary] Error reading saved playlists: {ex.Message}"); }
            finally { _isLoadingPlaylists = false; await InvokeAsync(StateHasChanged); }
        }

        /// <summary>
        /// Returns bare file names of top-level .m3u, .m3u8 and .json files, newest write first; a
        /// missing directory yields an empty list.
        /// </summary>
        private List<string> ScanSavedPlaylistsFast()
        {
            var dir = LocalMusicPlayerService.GetPlaylistsDirectory();
            if (!Directory.Exists(dir)) return new List<string>();
            var validExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".m3u", ".m3u8", ".json" };
            var dirInfo = new DirectoryInfo(dir);
            return dirInfo.EnumerateFiles("*.*", SearchOption.TopDirectoryOnly)
                .Where(f => validExts.Contains(f.Extension))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Select(f => f.Name)
                .ToList();
        }

        private void StartBackgroundScan(string folderPath)
        {
            // Only one scan runs at a time.
            if (LibraryScanner.IsScanning) return;
            _ = LibraryScanner.StartScanAsync(folderPath, ScanSubfolders, batch =>
            {
                // The scanner may deliver batches off the UI thread. CurrentPlayer is resolved
                // when each batch is applied, so batches go to whichever station is current at
                // that moment.
                _ = InvokeAsync(() =>
                {
                    CurrentPlayer.EnqueueTracks(batch);
                    StateHasChanged();
                });
            });
        }

        private void CancelLibraryScan()
        {
            LibraryScanner.CancelScan();
        }

        private void OnScannerProgressChanged(object? sender, LibraryScanProgressEventArgs e)
        {
            _ = InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// async void because it is an event handler. The tree refresh catches its own errors. For
        /// example, 1200 total, 1000 cached, 200 new and 3.456s read "✓ Indexed 1,200 tracks (1,000
        /// cached, 200 new) in 3.5s.", with digit grouping taken from the current culture.
        /// </summary>
        private async void OnScannerCompleted(object? sender, LibraryScanCompletedEventArgs e)
        {
            await RefreshFolderTreeAsync();
            string msg = e.WasCancelled 
                ? "Folder indexing cancelled." 
                : $"✓ Indexed {e.TotalIndexed:N0} tracks ({e.CacheHits:N0} cached, {e.NewlyIndexed:N0} new) in {e.Elapsed.TotalSeconds:0.0}s.";
            await InvokeAsync(() => ShowToast(msg));
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// The tree covers only the configured folders, while the count spans the whole database.
        /// On error the previous tree and count stay.
        /// </summary>
        private async Task RefreshFolderTreeAsync()
        {
            try
            {
                _folderTree = await LibraryDb.GetFolderTreeAsync(_configuredFolders);
                _sqliteTrackCount = await LibraryDb.GetTotalTrackCountAsync();
                await InvokeAsync(StateHasChanged);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[StudioLibrary] Error refreshing folder tree: {ex.Message}");
            }
        }

        /// <summary>
        /// Switches the list to subfolder view; a null path clears the folder filter value, and
        /// paging restarts at 1.
        /// </summary>
        private void SelectFolderFilter(string? folderPath)
        {
            _libraryViewMode = "SUBFOLDERS";
            _selectedSubfolderPath = folderPath;
            CurrentPage = 1;
            StateHasChanged();
        }

        private void ToggleExpandFolder(string folderPath)
        {
            if (_expandedFolders.Contains(folderPath)) _expandedFolders.Remove(folderPath);
            else _expandedFolders.Add(folderPath);
        }

        /// <summary>
        /// Tracks already in the database are queued at once. An empty result starts a scan of that
        /// folder, whose batches are then queued as they are found, unless another scan is running.
        /// </summary>
        private async Task EnqueueSubfolderAsync(string subfolderPath, bool recursive = true)
        {
            try
            {
                var tracks = await LibraryDb.GetTracksForFolderAsync(subfolderPath, recursive);
                if (tracks.Count > 0)
                {
                    var playlistTracks = tracks.Select(t => t.ToPlaylistTrack()).ToList();
                    CurrentPlayer.EnqueueTracks(playlistTracks);
                    ShowToast($"✓ Added {playlistTracks.Count} tracks from {Path.GetFileName(subfolderPath)} to active channel queue.");
                }
                else
                {
                    StartBackgroundScan(subfolderPath);
                }
            }
            catch (Exception ex)
            {
                ShowToast($"Failed to enqueue subfolder: {ex.Message}");
            }
        }

        /// <summary>
        /// Recursive: each level emits its own list div and nests child levels through AddContent.
        /// Sequence numbers are fixed per call site and reused in each loop iteration, as Blazor's
        /// diffing expects. A row is marked "active" when subfolder view is on and its path matches
        /// case-insensitively.
        /// </summary>
        private RenderFragment RenderSubfolderNodes(List<SubfolderNode> nodes) => builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "studio-subfolder-list");
            foreach (var node in nodes)
            {
                bool isSelected = _libraryViewMode == "SUBFOLDERS" && string.Equals(_selectedSubfolderPath, node.FullPath, StringComparison.OrdinalIgnoreCase);
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", $"studio-subfolder-item {(isSelected ? "active" : "")}");

                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "studio-subfolder-item-row");
                // The foreach variable is fresh in each iteration, so each row's click selects its
                // own folder.
                builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () =>
                {
                    SelectFolderFilter(node.FullPath);
                }));
                builder.AddAttribute(9, "title", node.FullPath);
                builder.AddMarkupContent(10, "<span class=\"studio-subfolder-icon\">📁</span>\n                        ");

                builder.OpenElement(12, "span");
                builder.AddAttribute(13, "class", "studio-subfolder-name");
                builder.AddContent(14, node.Name);
                builder.CloseElement();

                builder.AddMarkupContent(15, "\n                        ");
                builder.OpenElement(16, "span");
                builder.AddAttribute(17, "class", "studio-subfolder-count");
                builder.AddContent(18, "(");
                // Renders the count in brackets, for example "(42)".
                builder.AddContent(19, node.TotalTrackCount);
                builder.AddContent(20, ")");
                builder.CloseElement();
                builder.CloseElement();

                if (node.Children.Count > 0)
                {
                    builder.OpenElement(21, "div");
                    builder.AddAttribute(22, "class", "studio-subfolder-nested");
                    builder.AddContent(23, RenderSubfolderNodes(node.Children));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        };

        // ==========================================
        // DiscJockey Automation Tools
        // ==========================================
        private void DeduplicatePlaylist()
        {
            var existing = CurrentPlayer.Playlist;
            if (existing.Count == 0) return;

            var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenTitles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var unique = new List<LocalPlaylistTrack>();
            int removed = 0;

            foreach (var t in existing)
            {
                // A null artist gives the key " - Title", so artist-less tracks with the same
                // title count as duplicates of each other.
                var key = string.IsNullOrWhiteSpace(t.Title) ? "" : $"{t.Artist?.Trim()} - {t.Title?.Trim()}";
                if (seenPaths.Contains(t.FilePath) || (!string.IsNullOrWhiteSpace(key) && seenTitles.Contains(key)))
                {
                    removed++;
                }
                else
                {
                    seenPaths.Add(t.FilePath);
                    if (!string.IsNullOrWhiteSpace(key)) seenTitles.Add(key);
                    unique.Add(t);
                }
            }

            if (removed > 0)
            {
                // The playlist is rewritten only when something was removed.
                CurrentPlayer.LoadTracksToActive(unique, false);
                ShowToast($"🧹 Removed {removed} duplicate tracks from playlist.");
            }
            else
            {
                ShowToast("✓ No duplicates found. Playlist is clean!");
            }
        }

        private async Task PruneMissingFilesAsync()
        {
            var existing = CurrentPlayer.Playlist;
            if (existing.Count == 0) return;

            ShowToast("Scanning playlist files on disk...");
            var missingIds = new HashSet<string>();

            // File existence checks run off the UI thread. The set is written only inside this
            // single worker and read after the await.
            await Task.Run(() =>
            {
                foreach (var t in existing)
                {
                    if (!File.Exists(t.FilePath)) missingIds.Add(t.Id);
                }
            });

            // Kept on the component after every run, even when empty, replacing the previous
            // result.
            _missingTrackIds = missingIds;
            if (missingIds.Count > 0)
            {
                // Filtered from the playlist as it is now, so tracks a scan enqueued meanwhile stay.
                CurrentPlayer.LoadTracksToActive(CurrentPlayer.Playlist.Where(t => !missingIds.Contains(t.Id)), false);
                ShowToast($"⚠️ Pruned {missingIds.Count} missing audio files from playlist.");
            }
            else
            {
                ShowToast("✓ All audio files verified successfully on disk.");
            }

            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Fisher-Yates shuffle on a copy: each step swaps position n with a random index from 0 to
        /// n. With 0 or 1 tracks the method returns with no toast.
        /// </summary>
        private void ReshufflePlaylistOrder()
        {
            var tracks = CurrentPlayer.Playlist.ToList();
            if (tracks.Count <= 1) return;

            var rng = new Random();
            int n = tracks.Count;
            while (n > 1)
            {
                n--;
                int k = rng.Next(n + 1);
                var temp = tracks[k];
                tracks[k] = tracks[n];
                tracks[n] = temp;
            }

            CurrentPlayer.LoadTracksToActive(tracks, false);
            ShowToast("🔀 Playlist order permanently reshuffled in-place.");
        }

        /// <summary>
        /// Groups tracks by trimmed, lower-cased artist (null counts as "") into queues in playlist
        /// order. Each step greedily takes the largest group whose artist is not among the last
        /// minSeparation placed; when all are blocked, it takes the largest group anyway.
        /// </summary>
        private void ApplyArtistSeparation()
        {
            var tracks = CurrentPlayer.Playlist.ToList();
            if (tracks.Count <= 2) return;

            var groups = tracks.GroupBy(x => x.Artist?.Trim().ToLowerInvariant() ?? "")
                          .OrderByDescending(g => g.Count())
                          .Select(g => new Queue<LocalPlaylistTrack>(g))
                          .ToList();

            var spaced = new List<LocalPlaylistTrack>(tracks.Count);
            int totalNeeded = tracks.Count;
            var lastUsedArtists = new Queue<string>();
            // The window is capped at 4 and at one less than the number of artists. With a single
            // artist it is 0, so the window stays empty.
            int minSeparation = Math.Min(4, groups.Count - 1);

            while (spaced.Count < totalNeeded)
            {
                bool placed = false;
                // Ties keep their first-seen group order because the sort is stable. For example,
                // with A×3, B×1, C×1 and a window of 2, the result is A, B, C, A, then A through
                // the fallback.
                foreach (var group in groups.OrderByDescending(g => g.Count))
                {
                    if (group.Count == 0) continue;
                    var nextTrack = group.Peek();
                    var artistKey = nextTrack.Artist?.Trim().ToLowerInvariant() ?? "";

                    if (!lastUsedArtists.Contains(artistKey))
                    {
                        group.Dequeue();
                        spaced.Add(nextTrack);
                        lastUsedArtists.Enqueue(artistKey);
                        if (lastUsedArtists.Count > minSeparation) lastUsedArtists.Dequeue();
                        placed = true;
                        break;
                    }
                }

                // Each loop iteration places one track or breaks, so the loop always ends.
                if (!placed)
                {
                    var fallbackGroup = groups.Where(g => g.Count > 0).OrderByDescending(g => g.Count).FirstOrDefault();
                    if (fallbackGroup != null)
                    {
                        var track = fallbackGroup.Dequeue();
                        spaced.Add(track);
                        var artistKey = track.Artist?.Trim().ToLowerInvariant() ?? "";
                        lastUsedArtists.Enqueue(artistKey);
                        if (lastUsedArtists.Count > minSeparation) lastUsedArtists.Dequeue();
                    }
                    else break;
                }
            }

            CurrentPlayer.LoadTracksToActive(spaced, false);
            ShowToast("⚖️ Applied radio artist separation across playlist.");
        }

        private void OpenJingleDialog() => _showJingleDialog = true;
        /// <summary>
        /// The path is set only when the dialog is confirmed; any failure is ignored and the
        /// previous path kept.
        /// </summary>
        private void BrowseJingleFile()
        {
            try
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Select Station ID or Jingle Audio File",
                    Filter = "Audio Files (*.mp3;*.wav;*.m4a;*.flac;*.ogg)|*.mp3;*.wav;*.m4a;*.flac;*.ogg"
                };
                if (dialog.ShowDialog() == true) _jingleFilePath = dialog.FileName;
            }
            catch { }
        }
    }
}
