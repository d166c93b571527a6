/*
 * Drives a Blazor dashboard page that restores audio, device and layout choices from the current
 * stream profile, starts capture, mixing and the stream server, and keeps the Now Playing panel
 * and meters current. OnInitialized is the entry point: it checks saved devices and processes
 * against what is present, with fallbacks when they are missing, subscribes handlers to many
 * services, and starts a one-second refresh timer and a 50 ms meter timer. Selecting, creating and
 * importing a profile, and deleting the current one, go through SwitchToProfile, which reloads
 * columns, collapsed cards and equalizer state from ProfileManager.CurrentProfile. Card layout
 * lives in ConsoleColumns and CollapsedCards and is persisted through SaveCardLayout, both when a
 * card is toggled and when JavaScript reports a drop through OnCardDropped. Metadata and timer
 * callbacks go through InvokeAsync before touching the displayed track state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Elnotia.UI.Pages
{
    public partial class Dashboard : ComponentBase, IDisposable
    {
        // Computed column accessors
        List<string> LeftColumn   => ConsoleColumns.Count > 0 ? ConsoleColumns[0] : _fallbackEmpty;
        /// <summary>
        /// Like the left accessor, an index past the end of ConsoleColumns yields the shared
        /// _fallbackEmpty list, so a profile with a single column renders empty center and right
        /// columns instead of throwing.
        /// </summary>
        List<string> CenterColumn => ConsoleColumns.Count > 1 ? ConsoleColumns[1] : _fallbackEmpty;
        List<string> RightColumn  => ConsoleColumns.Count > 2 ? ConsoleColumns[2] : _fallbackEmpty;

        bool IsCardCollapsed(string cardId) => CollapsedCards.Contains(cardId);

        void ToggleCardCollapsed(string cardId)
        {
            // HashSet.Add returns false when the id is already present, so a failed add means the
            // card was collapsed and is removed instead; one call toggles either way, and the
            // layout is saved on every toggle.
            if (!CollapsedCards.Add(cardId)) CollapsedCards.Remove(cardId);
            SaveCardLayout();
            StateHasChanged();
        }

        void OnUiScaleChanged(int newScale)
        {
            StateHasChanged();
        }

        void RefreshProfileList()
        {
            // Builds a new list from the manager on each call; create, delete and import each call
            // it after changing the profile set so the picker shows the result.
            AvailableProfileNames = ProfileManager.GetAvailableProfiles().ToList();
        }

        void OnProfileSelectChanged(ChangeEventArgs e)
        {
            // A null value or an empty string leaves the current profile in place.
            var name = e.Value?.ToString();
            if (!string.IsNullOrEmpty(name))
            {
                SwitchToProfile(name);
            }
        }

        void QuickSaveCurrentProfile()
        {
            SaveCardLayout();
            // The message names whichever profile is current; nothing is persisted here beyond
            // what SaveCardLayout writes.
            ProfileModalMessage = $"Saved active state to profile '{ProfileManager.CurrentProfile.ProfileName}'!";
            StateHasChanged();
        }

        void CreateNewProfileFromCurrent()
        {
            // Null, empty or whitespace-only input returns without a message; otherwise the name
            // is trimmed, so "  Night  " becomes "Night".
            if (string.IsNullOrWhiteSpace(NewProfileNameInput)) return;
            var name = NewProfileNameInput.Trim();
            
            // SaveCardLayout runs before DuplicateProfile, so what it persists for the current
            // profile is in place when that profile is copied under the new name.
            SaveCardLayout();
            if (ProfileManager.DuplicateProfile(ProfileManager.CurrentProfile.ProfileName, name))
            {
                RefreshProfileList();
                SwitchToProfile(name);
                // The input box is cleared only on success, so a rejected name stays there to be
                // edited.
                NewProfileNameInput = "";
                ProfileModalMessage = $"Created and switched to profile '{name}'!";
            }
            else
            {
                ProfileModalMessage = "Failed to create profile. Name may be invalid.";
            }
            StateHasChanged();
        }

        void DeleteCustomProfile(string name)
        {
            // When DeleteProfile returns false only the rerender happens and the previous message
            // stays.
            if (ProfileManager.DeleteProfile(name))
            {
                RefreshProfileList();
                // If the deleted name matches the current profile, ignoring case ("night" matches
                // "Night"), the page switches to the profile named Default.
                if (string.Equals(ProfileManager.CurrentProfile.ProfileName, name, StringComparison.OrdinalIgnoreCase))
                {
                    SwitchToProfile("Default");
                }
                ProfileModalMessage = $"Deleted profile '{name}'.";
            }
            StateHasChanged();
        }

        void ExportCurrentProfile()
        {
            try
            {
                // The layout is persisted before ExportProfile writes the file for the current
                // profile.
                SaveCardLayout();
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = $"{ProfileManager.CurrentProfile.ProfileName}.json",
                    Filter = "Elnotia Profile (*.json)|*.json|All files (*.*)|*.*",
                    Title = "Export Stream Profile"
                };
                // ShowDialog returns a nullable bool; only true proceeds, so a cancelled dialog
                // changes no message.
                if (dialog.ShowDialog() == true)
                {
                    ProfileManager.ExportProfile(ProfileManager.CurrentProfile.ProfileName, dialog.FileName);
                    ProfileModalMessage = $"Exported profile to {Path.GetFileName(dialog.FileName)}!";
                }
            }
            catch (Exception ex)
            {
                // Errors from the dialog or the export are shown in the modal message instead of
                // propagating; the rerender below still runs.
                ProfileModalMessage = $"Export error: {ex.Message}";
            }
            StateHasChanged();
        }

        void ImportProfileFromFile()
        {
            try
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "Elnotia Profile (*.json)|*.json|All files (*.*)|*.*",
                    Title = "Import Stream Profile"
                };
                if (dialog.ShowDialog() == true)
                {
                    // The profile is switched to the name ImportProfile reports, which need not
                    // match the file name; a false result leaves the current profile active.
                    if (ProfileManager.ImportProfile(dialog.FileName, out string importedName))
                    {
                        RefreshProfileList();
                        SwitchToProfile(importedName);
                        ProfileModalMessage = $"Successfully imported and loaded profile '{importedName}'!";
                    }
                    else
                    {
                        ProfileModalMessage = "Failed to import profile. Invalid file format.";
                    }
                }
            }
            catch (Exception ex)
            {
                ProfileModalMessage = $"Import error: {ex.Message}";
            }
            StateHasChanged();
        }

        void SwitchToProfile(string profileName)
        {
            try
            {
                // The profile is loaded first, then its columns, collapsed cards and equalizer
                // values are copied into the page; the drag-drop reinit is started without
                // awaiting, so this method returns before the JavaScript side has rebound the
                // columns.
                ProfileManager.LoadProfile(profileName);
                var newProfile = ProfileManager.CurrentProfile;

                LoadColumnsFromProfile(newProfile);
                // A profile with null CollapsedCards keeps the set from the previous profile; a
                // non-null one is copied into a new set, so later toggles change the page's set,
                // not the profile's collection.
                if (newProfile.CollapsedCards != null)
                    CollapsedCards = new HashSet<string>(newProfile.CollapsedCards);

                SyncDjEqFromProfile();
                _ = ReinitDragDropAsync();
            }
            catch (Exception ex)
            {
                // Any step that throws is logged and reported; steps completed before the
                // exception keep their effect, and the rerender still runs.
                Console.WriteLine($"[Dashboard] Error switching to profile '{profileName}': {ex.Message}");
                ProfileModalMessage = $"Error switching to profile '{profileName}'.";
            }
            StateHasChanged();
        }

        int ListenerCount => ActiveHub.ActiveClientCount;

        /// <summary>
        /// True only when a capture device is set and equals the VB-Cable id or the detected
        /// virtual device id; an empty CaptureDeviceId gives false even if those ids are also
        /// empty.
        /// </summary>
        bool IsVirtualDeviceActive =>
            !string.IsNullOrEmpty(ProfileManager.CurrentProfile.CaptureDeviceId) &&
            (ProfileManager.CurrentProfile.CaptureDeviceId == VbCableDeviceId ||
             ProfileManager.CurrentProfile.CaptureDeviceId == DetectedVirtualDeviceId);

        bool IsSelectedMicVirtualCable
        {
            get
            {
                // Matching is by name substring, ignoring case, so a device named "Line In
                // (Virtual)" counts; the same three substrings exclude devices in the microphone
                // fallback in OnInitialized.
                if (string.IsNullOrEmpty(SelectedDeviceId)) return false;
                var dev = Devices.FirstOrDefault(d => d.Id == SelectedDeviceId);
                if (dev == null) return false;
                return dev.Name.Contains("cable", StringComparison.OrdinalIgnoreCase)
                    || dev.Name.Contains("vb-audio", StringComparison.OrdinalIgnoreCase)
                    || dev.Name.Contains("virtual", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Order matters: microphone and render devices are read before virtual-device detection
        /// and before the profile's saved ids are checked against them, and the columns are loaded
        /// before the first render, where OnAfterRenderAsync builds column ids from ConsoleColumns.
        /// </summary>
        protected override void OnInitialized()
        {
            // Load profiles list
            RefreshProfileList();

            // Enumerate Windows & Devices
            RefreshWindows();
            Devices = MicService.GetDevices();
            RenderDevices = Elnotia.Audio.ProcessLoopbackCapture.GetRenderDevices().ToList();

            LocalAudioRouting.RestoreAllMuted();

            // Detect VB-Cable / Voicemeeter after render devices are loaded
            CheckVirtualDeviceStatus();

            // Initialize collapsible cards and multi-column customization layout
            var profile = ProfileManager.CurrentProfile;
            // The song request switch is taken from the profile once, at page start.
            RequestController.IsEnabled = profile.EnableSongRequests;

            LoadColumnsFromProfile(profile);
            if (profile.CollapsedCards != null)
                CollapsedCards = new HashSet<string>(profile.CollapsedCards);

            // Subscribe to metadata changes
            MetadataService.MetadataChanged += OnMetadataReceived;

            // Subscribe to chat messages from the active chat service
            HookChatService(ActiveChatService);

            // Subscribe to reactions changes
            ReactionService.ReactionReceived += OnReactionReceived;
            ReactionService.CountsReset += OnReactionCountsReset;

            // Subscribe to History updates
            HistoryService.HistoryChanged += OnHistoryChanged;
            PluginLoader.PluginsChanged += OnPluginsChanged;

            // Subscribe to song requests
            RequestController.QueueChanged += OnQueueChanged;

            // Subscribe to polls
            StreamServer.PollChanged += OnPollChanged;

            DualDeck.StateChanged += OnDualDeckChanged;
            SchedulerService.EventsChanged += OnSchedulerChanged;
            SchedulerService.EventTriggered += OnSchedulerActionTriggered;
            DeadAirService.StateChanged += OnDeadAirStateChanged;

            // Subscribe to local player events for sync
            LocalPlayer.TrackChanged += OnLocalTrackChanged;
            LocalPlayer.PlaybackStateChanged += OnLocalPlaybackStateChanged;
            LocalPlayer.PositionChanged += OnLocalPositionChanged;
            LocalPlayer.PlaylistUpdated += OnLocalPlaylistUpdated;

            // Relay stream events
            RelayService.StreamsChanged += OnRelayStreamsChanged;
            RelayService.StreamStatusUpdated += OnRelayStreamStatusUpdated;
            RelayService.ActiveRelayDisconnected += OnActiveRelayDisconnected;
            RelayService.RemoteGreenRoomMessageReceived += OnRemoteGreenRoomMessageReceived;
            // The relay stream is assigned here and again on each EnsureAudioMonitoring call.
            ActiveMixer.RelayAudioStream = RelayService.RelayAudioStream;

            // Sync auto-takeover setting to mixer state
            ActiveMixer.AutoTakeoverLocalPlayback = ProfileManager.CurrentProfile.AutoTakeoverLocalPlayback;

            // Green Room show alerts feed
            _greenRoomMessages = StreamServer.GetGreenRoomMessages().ToList();
            StreamServer.GreenRoomMessagePosted += OnGreenRoomMessagePosted;

            // Local music library scan progress
            LibraryScanner.ProgressChanged += OnLibraryScanProgress;
            LibraryScanner.ScanCompleted += OnLibraryScanDone;

            // Wire now-playing and station name getters for the AI host
            AiHost.OnGetLiveTrackInfo = GetLiveOnAirTrackInfo;
            // The lambda reads ActiveStationConfig.Name on each call, so the AI host sees a
            // station name changed after startup.
            AiHost.OnGetStationName = () => ActiveStationConfig.Name;

            // Load custom prompts
            LoadCustomPrompts();

            // Restore Now Playing panel if we have an active track from a previous session
            if (!string.IsNullOrWhiteSpace(MetadataService.CurrentMetadata.Title))
            {
                // An empty artist is shown as "Live Stream" and an empty album as "Broadcast
                // Audio"; art prefers the base64 image over the URL, and LastPositionUpdate is set
                // now so the timer's interpolation counts from this moment.
                CurrentTrackTitle = MetadataService.CurrentMetadata.Title;
                CurrentTrackArtist = string.IsNullOrWhiteSpace(MetadataService.CurrentMetadata.Artist) ? "Live Stream" : MetadataService.CurrentMetadata.Artist;
                CurrentTrackExtra = string.IsNullOrWhiteSpace(MetadataService.CurrentMetadata.Album) ? "Broadcast Audio" : MetadataService.CurrentMetadata.Album;
                CurrentTrackAlbumArtBase64 = !string.IsNullOrEmpty(MetadataService.CurrentMetadata.AlbumArtBase64) ? MetadataService.CurrentMetadata.AlbumArtBase64 : MetadataService.CurrentMetadata.AlbumArtUrl;
                CurrentTrackDuration = MetadataService.CurrentMetadata.Duration;
                CurrentTrackPosition = MetadataService.CurrentMetadata.Position;
                LastPositionUpdate = DateTimeOffset.UtcNow;
                IsPlayingMedia = MetadataService.CurrentMetadata.IsPlaying;
            }

            // Load saved settings with self-healing fallbacks
            if (!string.IsNullOrEmpty(profile.SelectedMicrophoneId) && Devices.Any(d => d.Id == profile.SelectedMicrophoneId))
            {
                // The saved id wins when a device with that id is still present.
                SelectedDeviceId = profile.SelectedMicrophoneId;
            }
            else if (!string.IsNullOrEmpty(profile.SelectedMicrophoneName) &&
                     Devices.Any(d => string.Equals(d.Name, profile.SelectedMicrophoneName, StringComparison.OrdinalIgnoreCase)))
            {
                // When the id is gone but a device carries the saved name, ignoring case, that
                // device's current id is adopted and written back to the profile.
                var match = Devices.FirstOrDefault(d => string.Equals(d.Name, profile.SelectedMicrophoneName, StringComparison.OrdinalIgnoreCase));
                SelectedDeviceId = match?.Id ?? "";
                profile.SelectedMicrophoneId = SelectedDeviceId;
                ProfileManager.SaveProfile(profile);
            }
            else if (string.IsNullOrEmpty(profile.SelectedMicrophoneId))
            {
                // Reached when neither id nor name matched and no id was saved: no microphone is
                // selected and nothing is saved.
                SelectedDeviceId = "";
            }
            else if (string.IsNullOrEmpty(SelectedDeviceId) && Devices.Any())
            {
                // Fallback to default (or first non-virtual device)
                var defaultDevice = Devices.FirstOrDefault(d => !d.Name.Contains("cable", StringComparison.OrdinalIgnoreCase) &&
                                                                !d.Name.Contains("vb-audio", StringComparison.OrdinalIgnoreCase) &&
                                                                !d.Name.Contains("virtual", StringComparison.OrdinalIgnoreCase))
                                      ?? Devices.First();
                // Reached when a saved id matches no device and no name matches. Example: devices
                // "Line (Virtual)" and "Desk Mic" pick "Desk Mic"; if every device looks virtual,
                // the first one is used; both id and name are saved.
                SelectedDeviceId = defaultDevice.Id;
                profile.SelectedMicrophoneId = SelectedDeviceId;
                profile.SelectedMicrophoneName = defaultDevice.Name;
                ProfileManager.SaveProfile(profile);
            }

            if (!string.IsNullOrEmpty(profile.SelectedVoiceEffect))
            {
                // An empty saved effect leaves the microphone service's current effect in place.
                MicService.CurrentEffect = profile.SelectedVoiceEffect;
            }

            // Parsing ignores case; an empty or unrecognized mode string leaves the mixer's
            // current control mode unchanged.
            if (Enum.TryParse<Elnotia.Audio.MicControlMode>(profile.MicControlMode, true, out var savedMicMode))
            {
                ActiveMixer.ControlMode = savedMicMode;
            }
            // Monitoring is only switched on here, never off.
            if (profile.MicMonitoring)
            {
                MicService.IsMonitoring = true;
            }

            Elnotia.Windows.WindowInfo? selectedProc = null;
            if (!string.IsNullOrEmpty(profile.TargetProcessName) && !profile.TargetProcessName.Equals("System Audio", StringComparison.OrdinalIgnoreCase))
            {
                // Tries an exact process name first, ignoring case, then any window whose title
                // contains the saved name; "System Audio" is treated as no process.
                selectedProc = Windows.FirstOrDefault(w => string.Equals(w.ProcessName, profile.TargetProcessName, StringComparison.OrdinalIgnoreCase))
                            ?? Windows.FirstOrDefault(w => w.Title.Contains(profile.TargetProcessName, StringComparison.OrdinalIgnoreCase));
            }
            // With no saved name it falls back to the saved process id. A saved name that no
            // window matches means that program is not running, and its old id may now belong to
            // another process.
            if (selectedProc == null && profile.TargetProcessId > 0 && string.IsNullOrEmpty(profile.TargetProcessName))
            {
                selectedProc = Windows.FirstOrDefault(w => (int)w.ProcessId == profile.TargetProcessId);
            }

            if (selectedProc != null)
            {
                SelectedProcessId = selectedProc.ProcessId;
                // Display prefers the process name and falls back to the window title when the
                // name is empty.
                SelectedProcessDisplayName = !string.IsNullOrEmpty(selectedProc.ProcessName) ? selectedProc.ProcessName : selectedProc.Title;
                MetadataService.StartMonitoring(SelectedProcessId);
                EnsureAudioMonitoring(SelectedProcessId);
            }
            else if (!string.IsNullOrEmpty(profile.TargetProcessName) && !profile.TargetProcessName.Equals("System Audio", StringComparison.OrdinalIgnoreCase))
            {
                // The named program has no window: the name is kept for display, metadata
                // monitoring uses the saved id, or 999999 when none is saved, and audio capture
                // uses pid 0.
                SelectedProcessId = (uint)(profile.TargetProcessId > 0 ? profile.TargetProcessId : 999999);
                SelectedProcessDisplayName = profile.TargetProcessName;
                MetadataService.StartMonitoring(SelectedProcessId);
                EnsureAudioMonitoring(0);
            }
            else
            {
                // No usable name and no id match: capture and metadata both use pid 0, displayed
                // as System Audio.
                SelectedProcessId = 0;
                SelectedProcessDisplayName = "System Audio";
                EnsureAudioMonitoring(0);
            }

            // Runs only when a capture device is saved but no render device has that id; an empty
            // CaptureDeviceId skips the whole repair.
            if (!string.IsNullOrEmpty(profile.CaptureDeviceId) &&
                !RenderDevices.Any(d => d.id == profile.CaptureDeviceId))
            {
                // Device not found, attempt name match fallback
                if (!string.IsNullOrEmpty(profile.CaptureDeviceName))
                {
                    var match = RenderDevices.FirstOrDefault(d => string.Equals(d.name, profile.CaptureDeviceName, StringComparison.OrdinalIgnoreCase));
                    // RenderDevices holds tuples, so FirstOrDefault returns a default tuple with a
                    // null id when no name matches; the null check is how a miss is detected.
                    if (match.id != null)
                    {
                        profile.CaptureDeviceId = match.id;
                        ProfileManager.SaveProfile(profile);
                    }
                }

                // Still invalid? Fall back to Virtual Cable or default
                if (!RenderDevices.Any(d => d.id == profile.CaptureDeviceId))
                {
                    // VB-Cable is preferred over another detected virtual device; if neither is
                    // available the saved id stays as it was and nothing is saved.
                    if (IsVbCableInstalled && !string.IsNullOrEmpty(VbCableDeviceId))
                    {
                        profile.CaptureDeviceId = VbCableDeviceId;
                        ProfileManager.SaveProfile(profile);
                    }
                    else if (IsVirtualDeviceReady && !string.IsNullOrEmpty(DetectedVirtualDeviceId))
                    {
                        profile.CaptureDeviceId = DetectedVirtualDeviceId;
                        ProfileManager.SaveProfile(profile);
                    }
                }
            }

            MicService.SetVirtualOutputDevice(null); // Decouple hardware cable from live dashboard mic monitoring

            // Initialize mixer defaults
            ActiveMixer.AppVolume = ActiveStationConfig.AppStreamVolume / 100f;

            // Seeds the editable bitrate and port inputs from the current profile.
            CustomBitrateInput = ProfileManager.CurrentProfile.Bitrate;
            CustomPortInput = ProfileManager.CurrentProfile.Port;

            // Load custom plugin configurations
            LoadAllPluginConfigs();

            // Sync 5-Band Equalizer UI controls directly from persisted profile
            SyncDjEqFromProfile();

            // Refresh Console saved playlists
            RefreshConsoleSavedPlaylists();

            // Start the stream server right away
            try { StreamServer.Start(ProfileManager.CurrentProfile.Port); } catch { }
            // IsLive mirrors the hub now; later changes arrive through
            // OnHubBroadcastingStateChanged.
            IsLive = Hub.IsBroadcasting;
            Hub.BroadcastingStateChanged += OnHubBroadcastingStateChanged;

            // Subscribe to station list changes
            StationManager.StationsChanged += OnStationsChanged;

            if (!FFmpegService.IsInstalled)
            {
                // The modal is only raised here; installing FFmpeg later does not clear it from
                // this method.
                ShowFFmpegModal = true;
            }

            // Auto-start broadcast if toggled in console settings
            if (profile.BroadcastOnOpen && !IsLive)
            {
                // Starting only when not already live leaves a running broadcast alone.
                StartBroadcast();
            }

            // Refresh public IP address proactively
            _ = Task.Run(async () =>
            {
                // The IP lookup runs off the render thread; the rerender afterwards goes through
                // InvokeAsync.
                await NetworkDiscovery.RefreshPublicIpAsync();
                await InvokeAsync(StateHasChanged);
            });

            // Refresh window list + progress periodically
            _refreshTimer = new System.Timers.Timer(1000.0);
            // Runs on a timer thread once a second: restarts the stream server if it stopped
            // listening, refreshes windows, advances the position, syncs lyrics, then rerenders; a
            // failing Start is swallowed and retried on the next tick.
            _refreshTimer.Elapsed += (s, e) =>
            {
                if (!StreamServer.IsListening)
                {
                    try { StreamServer.Start(ProfileManager.CurrentProfile.Port); } catch { }
                }
                RefreshWindows();

                // Interpolate offline progress so progress bar perfectly matches wall-clock time,
                // on the renderer's dispatcher, where metadata updates set the position too
                _ = InvokeAsync(() =>
                {
                    if (IsPlayingMedia && CurrentTrackDuration > TimeSpan.Zero)
                    {
                        var now = DateTimeOffset.UtcNow;
                        var delta = now - LastPositionUpdate;
                        // Example: last update 1.2 s ago at 30.0 s moves the position to 31.2 s; a
                        // tick under 0.7 s after an update adds nothing; 3:58 plus 5 s on a 4:00
                        // track clamps to 4:00.
                        if (delta >= TimeSpan.FromSeconds(0.7))
                        {
                            CurrentTrackPosition += delta;
                            if (CurrentTrackPosition > CurrentTrackDuration)
                                CurrentTrackPosition = CurrentTrackDuration;
                            LastPositionUpdate = now;
                        }
                    }
                });

                // Real-time OBS lyrics overlay sync
                try
                {
                    var lyricsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".elnotia", "obs", "lyrics.txt");
                    if (File.Exists(lyricsPath))
                    {
                        // The file is read on every tick and the lyric stored only when the
                        // trimmed text differs; a missing file or a read error keeps the last
                        // lyric.
                        var lyric = File.ReadAllText(lyricsPath).Trim();
                        if (_currentLiveLyric != lyric)
                        {
                            _currentLiveLyric = lyric;
                        }
                    }
                }
                catch { }

                // A rerender is queued on every tick, whether or not anything changed.
                InvokeAsync(StateHasChanged);
            };
            _refreshTimer.Start();

            // Animate mixer meters at 20 FPS
            _vuTimer = new System.Timers.Timer(50);
            // A 50 ms interval gives 20 updates a second; levels and IsLive are copied into locals
            // on the timer thread and then passed to JavaScript on the renderer, and any failure
            // is swallowed so the timer keeps running.
            _vuTimer.Elapsed += async (s, e) =>
            {
                try
                {
                    float left = ActiveMixer.LeftLevel;
                    float right = ActiveMixer.RightLevel;
                    float mic = MicService.InputLevel;
                    bool isLive = IsLive;

                    // Dead Air broadcast level monitor
                    DeadAirService.UpdateCurrentLevel(Math.Max(left, right));
                    
                    // Track Peak Listener Count
                    var currentCount = ActiveHub.ActiveClientCount;
                    // The peak only grows; nothing in this method lowers it.
                    if (currentCount > _peakListenerCount) _peakListenerCount = currentCount;

                    // Update JS StreamOut LED gauge meters
                    await InvokeAsync(async () =>
                    {
                        try
                        {
                            await JSRuntime.InvokeVoidAsync("elnotiaDragDrop.setStreamOutLevels", left, right, mic, isLive);
                        }
                        catch { }
                    });
                }
                catch { }
            };
            _vuTimer.Start();
        }

        private void OnProcessChanged()
        {
            // A nonzero pid is always saved; the name is updated only when the process still has a
            // window in Windows, otherwise the previous TargetProcessName stays next to the new
            // id.
            if (SelectedProcessId != 0)
            {
                var win = Windows.FirstOrDefault(w => w.ProcessId == SelectedProcessId);
                
                // Persist selection immediately to profile
                ProfileManager.CurrentProfile.TargetProcessId = (int)SelectedProcessId;
                
                if (win != null)
                {
                    // Prefer ProcessName and fallback to Window Title if ProcessName is empty
                    SelectedProcessDisplayName = !string.IsNullOrEmpty(win.ProcessName) ? win.ProcessName : win.Title;
                    ProfileManager.CurrentProfile.TargetProcessName = SelectedProcessDisplayName;
                }
                ProfileManager.SaveProfile(ProfileManager.CurrentProfile);

                MetadataService.StartMonitoring(SelectedProcessId);
                EnsureAudioMonitoring(SelectedProcessId);
            }
            else
            {
                // System Audio is stored as id 0 together with the literal name, which
                // OnInitialized recognizes on the next start.
                SelectedProcessDisplayName = "System Audio";
                ProfileManager.CurrentProfile.TargetProcessId = 0;
                ProfileManager.CurrentProfile.TargetProcessName = "System Audio";
                ProfileManager.SaveProfile(ProfileManager.CurrentProfile);

                MetadataService.StartMonitoring(0);
                EnsureAudioMonitoring(0);
            }

            // Refresh the Now Playing panel from current metadata unless the local player is driving playback
            if (!LocalPlayer.IsPlaying)
            {
                var meta = MetadataService.CurrentMetadata;
                // Empty titles and the "Awaiting Audio Source..." placeholder are skipped so the
                // panel keeps the previous track; the defaults match those used in OnInitialized.
                if (meta != null && !string.IsNullOrWhiteSpace(meta.Title) && meta.Title != "Awaiting Audio Source...")
                {
                    CurrentTrackTitle = meta.Title;
                    CurrentTrackArtist = string.IsNullOrWhiteSpace(meta.Artist) ? "Live Stream" : meta.Artist;
                    CurrentTrackExtra = string.IsNullOrWhiteSpace(meta.Album) ? "Broadcast Audio" : meta.Album;
                    CurrentTrackAlbumArtBase64 = !string.IsNullOrEmpty(meta.AlbumArtBase64) ? meta.AlbumArtBase64 : meta.AlbumArtUrl;
                    CurrentTrackDuration = meta.Duration;
                    CurrentTrackPosition = meta.Position;
                    LastPositionUpdate = DateTimeOffset.UtcNow;
                    IsPlayingMedia = meta.IsPlaying;
                }
            }
            StateHasChanged();
        }

        private void OnCaptureDeviceChanged()
        {
            // A missing id yields a default tuple whose name is null, saved as an empty string.
            var dev = RenderDevices.FirstOrDefault(d => d.id == ProfileManager.CurrentProfile.CaptureDeviceId);
            ProfileManager.CurrentProfile.CaptureDeviceName = dev.name ?? "";
            ProfileManager.SaveProfile(ProfileManager.CurrentProfile);

            MicService.SetVirtualOutputDevice(null);

            // Restart capture with new device
            EnsureAudioMonitoring(SelectedProcessId);
            StateHasChanged();
        }

        private void OnAutoTakeoverChanged()
        {
            // The mixer flag is copied from the profile before saving; EnsureAudioMonitoring
            // copies it again on each call.
            ActiveMixer.AutoTakeoverLocalPlayback = ProfileManager.CurrentProfile.AutoTakeoverLocalPlayback;
            ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
            StateHasChanged();
        }

        /// <summary>
        /// Starts or restarts app/system capture and the microphone, and rewires the mixer's side
        /// streams on every call. The mixer itself is started only once. An exception is logged,
        /// so a bad device leaves capture silent with a message in the log.
        /// </summary>
        private void EnsureAudioMonitoring(uint pid)
        {
            try
            {
                var activeDeviceId = ProfileManager.CurrentProfile.CaptureDeviceId;
                // Callers pass pid 0 for System Audio and for a saved program that has no window.
                Capture.StartCapture(pid, activeDeviceId);

                MicService.StartCapture(SelectedDeviceId);
                MicService.SetVirtualOutputDevice(null);

                // Wire local player music stream and relay before starting mixer
                ActiveMixer.LocalMusicAudioStream = ActivePlayer.MusicStream;
                ActiveMixer.RelayAudioStream = RelayService.RelayAudioStream;
                ActiveMixer.AutoTakeoverLocalPlayback = ProfileManager.CurrentProfile.AutoTakeoverLocalPlayback;

                // The capture and microphone streams are handed to the mixer only at this first
                // start; later calls only replace the local music and relay streams set above.
                if (!ActiveMixer.IsMixing)
                {
                    ActiveMixer.StartMixing(Capture.AudioStream, MicService.MicrophoneStream, CancellationToken.None);
                }
            }
            catch (Exception ex) { Console.WriteLine($"[Dashboard] Audio monitoring could not start: {ex.Message}"); }
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // Created once on first render; the reference lets JavaScript call back into
                // [JSInvokable] methods such as OnCardDropped.
                _dotNetRef = DotNetObjectReference.Create(this);

                // Three columns give the ids "col-0", "col-1" and "col-2".
                var colIds = Enumerable.Range(0, ConsoleColumns.Count).Select(i => $"col-{i}").ToArray();
                await JSRuntime.InvokeVoidAsync("elnotiaDragDrop.init", colIds, _dotNetRef);

                // The chat is scrolled only when it already holds messages at first render.
                if (ConsoleChatMessages.Count > 0)
                {
                    await AutoScrollChatAsync();
                }
            }
        }

        private void OnMetadataReceived(object? sender, Elnotia.Metadata.MediaMetadata meta)
        {
            // The event can be raised off the render thread, so the whole update runs through
            // InvokeAsync.
            InvokeAsync(() =>
            {
                // An empty title changes nothing and only rerenders.
                if (!string.IsNullOrWhiteSpace(meta.Title))
                {
                    // Ignore metadata from other apps if our own local player is driving playback
                    if (LocalPlayer.IsPlaying)
                    {
                        // Returning here also skips the rerender at the end.
                        return;
                    }

                    // Title and artist are compared case-insensitively against the displayed
                    // values. A source with an empty artist compares as "Live Stream", the artist
                    // it is displayed with.
                    bool trackChanged = !string.Equals(meta.Title, CurrentTrackTitle, StringComparison.OrdinalIgnoreCase) || 
                                        !string.Equals(string.IsNullOrWhiteSpace(meta.Artist) ? "Live Stream" : meta.Artist, CurrentTrackArtist, StringComparison.OrdinalIgnoreCase);

                    CurrentTrackTitle = meta.Title;
                    CurrentTrackArtist = string.IsNullOrWhiteSpace(meta.Artist) ? "Live Stream" : meta.Artist;
                    CurrentTrackExtra = string.IsNullOrWhiteSpace(meta.Album) ? "Broadcast Audio" : meta.Album;

                    if (trackChanged)
                    {
                        // Prepend to broadcast track log
                        _broadcastTrackLog.Insert(0, (DateTime.Now, CurrentTrackTitle, CurrentTrackArtist));
                        // The log is newest first and capped at 40 entries; a 41st insert drops
                        // the oldest.
                        if (_broadcastTrackLog.Count > 40) _broadcastTrackLog.RemoveAt(_broadcastTrackLog.Count - 1);

                        // Notify the AI host that a new track started
                        if (!string.IsNullOrWhiteSpace(CurrentTrackTitle) && CurrentTrackTitle != "Awaiting Audio Source...")
                        {
                            // The AI host is told only on a real track change, and never for the
                            // placeholder title.
                            AiHost.OnTrackStarted(ActiveStationConfig.Name, CurrentTrackTitle, CurrentTrackArtist, null);
                        }
                    }

                    // Art falls back from base64 to URL; with neither, the same track keeps its
                    // art and a new track clears it.
                    if (!string.IsNullOrEmpty(meta.AlbumArtBase64))
                    {
                        CurrentTrackAlbumArtBase64 = meta.AlbumArtBase64;
                    }
                    else if (!string.IsNullOrEmpty(meta.AlbumArtUrl))
                    {
                        CurrentTrackAlbumArtBase64 = meta.AlbumArtUrl;
                    }
                    else if (trackChanged)
                    {
                        CurrentTrackAlbumArtBase64 = null;
                    }

                    // A zero duration keeps the known length for the same track and resets it for
                    // a new one.
                    if (meta.Duration > TimeSpan.Zero)
                    {
                        CurrentTrackDuration = meta.Duration;
                    }
                    else if (trackChanged)
                    {
                        CurrentTrackDuration = TimeSpan.Zero;
                    }

                    // Smart drift correction from OS media sessions
                    double delta = (meta.Position - CurrentTrackPosition).TotalSeconds;
                    // Forward drift over 0.3 s snaps, backward drift only beyond 2.5 s. Example:
                    // shown 60.0 s, reported 60.5 s snaps; reported 59.0 s keeps 60.0 s while
                    // playing; paused or new tracks always take the reported position.
                    if (trackChanged || Math.Abs(delta) > 2.5 || delta > 0.3 || !meta.IsPlaying)
                    {
                        CurrentTrackPosition = meta.Position;
                        LastPositionUpdate = DateTimeOffset.UtcNow;
                    }
                    IsPlayingMedia = meta.IsPlaying;
                }
                StateHasChanged();
            });
        }

        [JSInvokable]
        public void OnCardDropped(int oldIndex, int newIndex, string sourceColId, string targetColId)
        {
            var sourceList = GetColumnList(sourceColId);
            var targetList = GetColumnList(targetColId);

            // A null from either lookup, or an oldIndex outside the source, drops the event
            // without saving.
            if (sourceList != null && targetList != null && oldIndex >= 0 && oldIndex < sourceList.Count)
            {
                string cardName = sourceList[oldIndex];
                sourceList.RemoveAt(oldIndex);
                // Removal happens first, so within one column the clamp sees the shorter list:
                // four cards, moving index 0 to 4, clamps to 3, the end; into a three-card column,
                // index 7 becomes 3.
                var safeNewIndex = Math.Clamp(newIndex, 0, targetList.Count);
                targetList.Insert(safeNewIndex, cardName);

                SaveCardLayout();
                // The rerender is queued through InvokeAsync since this method is called from
                // JavaScript.
                InvokeAsync(StateHasChanged);
            }
        }
    }
}
