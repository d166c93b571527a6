/*
 * Keeps the dashboard's card layout, the broadcast chain, mic control, virtual audio device setup
 * and the AI DJ prompt list, and writes most changes into ProfileManager.CurrentProfile and saves
 * it. Layout edits change the ConsoleColumns lists first. SaveCardLayout then copies them into the
 * profile and saves it, and ReinitDragDropAsync hands the column ids "col-0", "col-1" and so on to
 * the drag-drop script. StartBroadcast connects capture and mic streams to the active station's
 * mixer, then its transcoder, then its hub. StopBroadcast cancels the token and stops those stages
 * from the hub back to the mixer. The Active* properties look up the station pipeline again on
 * every access, so each call acts on whichever station is active when it runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Elnotia.UI.Services;
using Elnotia.Audio;
using Elnotia.Encoding;
using Microsoft.JSInterop;

namespace Elnotia.UI.Pages
{
    public partial class Dashboard
    {
        #region Card Layout & Column Drag-Drop Management

        /// <summary>
        /// Maps a column element id to its live card list, so edits to the returned list change the
        /// layout directly. Returns null for a null or empty id, an out-of-range index or an
        /// unknown name, so callers must check for null.
        /// </summary>
        private List<string> GetColumnList(string colId)
        {
            if (string.IsNullOrEmpty(colId))
                return null;

            // "col-2" parses to 2 and returns ConsoleColumns[2] when there are at least three
            // columns. "col-7" with three columns fails the range check, and "col-left" fails
            // TryParse. Both fall through to the switch, where only the named ids match.
            if (colId.StartsWith("col-") && int.TryParse(colId.Substring(4), out int index) && index >= 0 && index < ConsoleColumns.Count)
            {
                return ConsoleColumns[index];
            }

            // Fallbacks for early or legacy initializations
            return colId switch
            {
                "col-left" => ConsoleColumns.Count > 0 ? ConsoleColumns[0] : null,
                "col-center" => ConsoleColumns.Count > 1 ? ConsoleColumns[1] : null,
                "col-right" => ConsoleColumns.Count > 2 ? ConsoleColumns[2] : null,
                _ => null
            };
        }

        /// <summary>
        /// Removes the id from every column, not just the first one holding it, so duplicate
        /// placements are cleared as well.
        /// </summary>
        private void RemoveCard(string cardId)
        {
            foreach (var col in ConsoleColumns)
            {
                col.Remove(cardId);
            }
            SaveCardLayout();
            // The task is discarded, so the method returns before the script is re-registered.
            // Exceptions are dropped inside ReinitDragDropAsync.
            _ = ReinitDragDropAsync();
        }

        /// <summary>
        /// Does nothing when any column already holds the id, so a card is never placed twice by
        /// this path.
        /// </summary>
        private void AddCard(string cardId)
        {
            if (ConsoleColumns.Any(col => col.Contains(cardId))) return;
            // Without a column, OrderBy(...).First() would throw on an empty sequence. With
            // columns of 4, 4 and 3 cards, the third column gets the card. OrderBy is a stable
            // sort, so ties go to the leftmost column.
            if (ConsoleColumns.Count == 0)
            {
                ConsoleColumns.Add(new List<string>());
            }
            // Force hidden cards to the column containing the fewest cards to balance layout
            ConsoleColumns.OrderBy(c => c.Count).First().Add(cardId);
            SaveCardLayout();
            _ = ReinitDragDropAsync();
        }
        /// <summary>
        /// Cards left out of these three lists become hidden and are counted by
        /// GetHiddenCardsCount. SaveCardLayout writes the column count and names again from the
        /// same lists, and also stores the card lists.
        /// </summary>
        private void ResetLayoutToDefault()
        {
            ConsoleColumns.Clear();
            ConsoleColumns.Add(new List<string> { "card-audio-routing", "card-dj-eq", "card-network-access", "card-web-branding" });
            ConsoleColumns.Add(new List<string> { "card-vu-talk", "card-voice-fx", "card-queue", "card-chat" });
            ConsoleColumns.Add(new List<string> { "card-encoding", "card-media-player", "card-soundboard" });
            
            ColumnNames.Clear();
            ColumnNames.Add("Left Column");
            ColumnNames.Add("Center Stage");
            ColumnNames.Add("Right Console");
            
            ProfileManager.CurrentProfile.ColumnCount = 3;
            ProfileManager.CurrentProfile.ColumnNames = new List<string>(ColumnNames);
            ProfileManager.CurrentProfile.ColumnLayoutMode = "Studio";

            SaveCardLayout();
            _ = ReinitDragDropAsync();
        }

        /// <summary>
        /// After a 100 ms delay, passes one id per column, in the "col-N" form that GetColumnList
        /// parses, together with _dotNetRef. Nothing is sent while _dotNetRef is null. Any
        /// exception is dropped, and the layout state is left unchanged.
        /// </summary>
        private async Task ReinitDragDropAsync()
        {
            await Task.Delay(100);
            try
            {
                if (_dotNetRef != null)
                {
                    // Three columns give ["col-0", "col-1", "col-2"].
                    var colIds = Enumerable.Range(0, ConsoleColumns.Count).Select(i => $"col-{i}").ToArray();
                    await JSRuntime.InvokeVoidAsync("elnotiaDragDrop.init", colIds, _dotNetRef);
                }
            }
            catch { }
        }

        /// <summary>
        /// Each column is copied into a new list, so later edits to ConsoleColumns reach the
        /// profile only at the next save. MultiColumnCards holds every column. The left, center and
        /// right lists hold only the first three, and any missing ones become empty lists. Columns
        /// past the third exist only in MultiColumnCards.
        /// </summary>
        private void SaveCardLayout()
        {
            ProfileManager.CurrentProfile.ColumnCount = ConsoleColumns.Count;
            ProfileManager.CurrentProfile.ColumnNames = new List<string>(ColumnNames);
            ProfileManager.CurrentProfile.MultiColumnCards = ConsoleColumns.Select(c => new List<string>(c)).ToList();
            
            // Backward compatibility mapping
            ProfileManager.CurrentProfile.LeftColumnCards = ConsoleColumns.Count > 0 ? new List<string>(ConsoleColumns[0]) : new List<string>();
            ProfileManager.CurrentProfile.CenterColumnCards = ConsoleColumns.Count > 1 ? new List<string>(ConsoleColumns[1]) : new List<string>();
            ProfileManager.CurrentProfile.RightColumnCards = ConsoleColumns.Count > 2 ? new List<string>(ConsoleColumns[2]) : new List<string>();
            // CollapsedCards is stored as a snapshot list, not a reference to the live set.
            ProfileManager.CurrentProfile.CollapsedCards = CollapsedCards.ToList();
            
            ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
            StateHasChanged();
        }

        /// <summary>
        /// Counts the AllAvailableCards keys that no column holds. With 12 available cards and 11
        /// placed, the result is 1. Ids placed in columns but absent from AllAvailableCards do not
        /// lower the count.
        /// </summary>
        private int GetHiddenCardsCount()
        {
            var visible = ConsoleColumns.SelectMany(c => c).ToHashSet();
            return AllAvailableCards.Count(kvp => !visible.Contains(kvp.Key));
        }

        #endregion



        #region Hardware & Streaming Automation Lifecycle

        /// <summary>
        /// Window lists are compared only by their sets of process ids. A different set replaces
        /// the whole list. An equal set keeps the existing objects and copies changed titles into
        /// them. Any exception ends the refresh silently, including the auto-tracking step.
        /// </summary>
        private void RefreshWindows()
        {
            try
            {
                var newWindows = _enumerator.GetActiveWindows().ToList();
                
                var oldIds = Windows.Select(w => w.ProcessId).ToHashSet();
                var newIds = newWindows.Select(w => w.ProcessId).ToHashSet();
                
                // The same number of windows with one id swapped counts as changed. A retitled
                // window with the same id counts as unchanged.
                bool listChanged = !oldIds.SetEquals(newIds);
                
                if (listChanged)
                {
                    this.Windows = newWindows;
                }
                else
                {
                    // Lists are identical, update titles of existing ones just to be safe
                    var newWindowsById = newWindows.ToDictionary(w => w.ProcessId);
                    // If the enumerator returns two windows with the same ProcessId, the
                    // ToDictionary call above throws, and the outer catch ends the whole refresh.
                    foreach (var win in Windows)
                    {
                        if (newWindowsById.TryGetValue(win.ProcessId, out var newWin))
                        {
                            if (win.Title != newWin.Title)
                            {
                                // Title updates in place do not set listChanged, so this branch
                                // requests no render of its own.
                                win.Title = newWin.Title;
                            }
                        }
                    }
                }

                // Proactive Session-Resilient Application Auto-Tracking
                string savedName = ProfileManager.CurrentProfile.TargetProcessName;
                // Re-attaches only when a saved target name exists that is not "System Audio"
                // (case-insensitive), and the current selection is 0, 999999 or absent from the
                // list. An exact process-name match is preferred over a title substring. With a
                // saved name "player", a window whose ProcessName is "Player" wins over one titled
                // "Media Player - track".
                if (!string.IsNullOrEmpty(savedName) && 
                    !savedName.Equals("System Audio", StringComparison.OrdinalIgnoreCase))
                {
                    // Check if active process is invalid or terminated
                    if (SelectedProcessId == 0 || SelectedProcessId == 999999 || 
                        !Windows.Any(w => w.ProcessId == SelectedProcessId))
                    {
                        // Attempt to find window by exact name or partial title match
                        var match = Windows.FirstOrDefault(w => 
                                        string.Equals(w.ProcessName, savedName, StringComparison.OrdinalIgnoreCase)) ??
                                    Windows.FirstOrDefault(w => 
                                        w.Title.Contains(savedName, StringComparison.OrdinalIgnoreCase));
                                        
                        // The id check avoids saving the profile and restarting monitoring again
                        // for a process that is already selected.
                        if (match != null && match.ProcessId != SelectedProcessId)
                        {
                            SelectedProcessId = match.ProcessId;
                            // Falls back to the window title when the process name is empty.
                            SelectedProcessDisplayName = !string.IsNullOrEmpty(match.ProcessName) ? match.ProcessName : match.Title;
                            
                            ProfileManager.CurrentProfile.TargetProcessId = (int)SelectedProcessId;
                            ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
                            
                            EnsureAudioMonitoring(SelectedProcessId);
                            MetadataService.StartMonitoring(SelectedProcessId);
                            
                            // The render is queued through InvokeAsync and not awaited. A changed
                            // list can queue a second render further down in the same pass.
                            _ = InvokeAsync(() => StateHasChanged());
                        }
                    }
                }

                if (listChanged)
                {
                    _ = InvokeAsync(() => StateHasChanged());
                }
            }
            catch { }
        }

        /// <summary>
        /// Replaces the list with fresh objects every time and renders directly. It skips the title
        /// merge and the auto-tracking that RefreshWindows does.
        /// </summary>
        private void ForceRefreshWindows()
        {
            try
            {
                this.Windows = _enumerator.GetActiveWindows().ToList();
                StateHasChanged();
            }
            catch { }
        }

        /// <summary>
        /// Shows the FFmpeg modal instead of starting when FFmpeg is missing. StartBroadcast
        /// repeats the check, so calling it directly is guarded too.
        /// </summary>
        private void ToggleBroadcast()
        {
            if (IsLive)
            {
                StopBroadcast();
            }
            else
            {
                if (!FFmpegService.IsInstalled)
                {
                    ShowFFmpegModal = true;
                    return;
                }
                StartBroadcast();
            }
        }

        // === MULTI-STATION DYNAMIC ROUTING PROPERTIES ===
        private Elnotia.Server.StationPipeline ActiveStationPipeline => 
            StationManager.GetStationById(ProfileManager.CurrentProfile.ActiveStationId) ?? StationManager.GetActiveStation();
            
        /// <summary>
        /// Each access resolves the pipeline again: the station whose id the profile holds, else
        /// StationManager.GetActiveStation(). Changing the active station between start and stop
        /// sends each call to a different station's stages.
        /// </summary>
        private Elnotia.Configuration.StationConfig ActiveStationConfig => ActiveStationPipeline.Config;
        private AudioDuckingMixer ActiveMixer => ActiveStationPipeline.Mixer;
        private Elnotia.Server.BroadcastHub ActiveHub => ActiveStationPipeline.Hub;
        private MultiFormatTranscoder ActiveTranscoder => ActiveStationPipeline.Transcoder;
        private Elnotia.Metadata.SongRequestController ActiveRequestController => ActiveStationPipeline.RequestController;
        private Elnotia.Metadata.ILiveChatService ActiveChatService => ActiveStationPipeline.ChatService;
        private Elnotia.Metadata.ISongReactionService ActiveReactionService => ActiveStationPipeline.ReactionService;
        private Elnotia.Metadata.ISongHistoryService ActiveHistoryService => ActiveStationPipeline.HistoryService;
        /// <summary>
        /// Uses the page-level MetadataService when the pipeline has none.
        /// </summary>
        private Elnotia.Metadata.IMetadataService ActiveMetadataService => ActiveStationPipeline.MetadataService ?? MetadataService;
        private LocalMusicPlayerService ActivePlayer => ActiveStationPipeline.Player;
        /// <summary>
        /// A null DjEq or a null preset both read as "Flat / Bypass".
        /// </summary>
        private string ActiveDjEqPreset => ProfileManager.CurrentProfile.DjEq?.ActivePreset ?? "Flat / Bypass";

        // === STREAM ENDPOINT HELPERS ===
        private string GetNormalizedMount()
        {
            // A null or blank mount gives "stream". Otherwise whitespace is trimmed, then slashes
            // at both ends: " /live/ " becomes "live", "/a/b/" becomes "a/b", and "/" alone
            // becomes an empty string.
            var mount = ProfileManager.CurrentProfile.StreamMountPoint;
            if (string.IsNullOrWhiteSpace(mount)) return "stream";
            return mount.Trim().Trim('/');
        }

        private string GetStationWebUrl(string baseUrl)
        {
            return baseUrl;
        }

        private string GetStationStreamUrl(string baseUrl)
        {
            // Null or blank bases are returned as they are. Otherwise trailing slashes are removed
            // before joining, so a base "abc//" with mount "/live/" gives "abc/live".
            if (string.IsNullOrWhiteSpace(baseUrl)) return baseUrl;
            var cleanMount = GetNormalizedMount();
            return baseUrl.TrimEnd('/') + "/" + cleanMount;
        }

        private void OnHubBroadcastingStateChanged(object sender, bool isBroadcasting)
        {
            // The flag and the render update run on the component's dispatcher through
            // InvokeAsync, and the task is not awaited.
            _ = InvokeAsync(() =>
            {
                IsLive = isBroadcasting;
                StateHasChanged();
            });
        }

        private void StartBroadcast()
        {
            if (!FFmpegService.IsInstalled)
            {
                ShowFFmpegModal = true;
                return;
            }

            if (IsLive) return;
            // A fresh token source is made per broadcast and kept by the station's pipeline; the
            // mixer is handed its token, and StopBroadcast (from any console page) cancels it.
            ActiveStationPipeline.BroadcastCts = new CancellationTokenSource();
            var cts = ActiveStationPipeline.BroadcastCts;
            var token = cts.Token;

            try
            {
                // Stages start in data-flow order: server, process capture, metadata, mic, mixer,
                // transcoder, hub. Each later stage reads the output stream of the stage before
                // it.
                StreamServer.Start(ProfileManager.CurrentProfile.Port);
                
                string? effectiveCaptureId = ProfileManager.CurrentProfile.CaptureDeviceId;
                // A null or empty CaptureDeviceId is passed through unchanged along with the
                // process id.
                Capture.StartCapture(SelectedProcessId, effectiveCaptureId);
                if (SelectedProcessId != 0)
                {
                    // Metadata monitoring starts only when a process is selected (id not 0).
                    MetadataService.StartMonitoring(SelectedProcessId);
                }
                
                MicService.StartCapture(SelectedDeviceId);

                MicService.SetVirtualOutputDevice(null);

                // The local player and relay streams and the takeover setting are set before
                // StartMixing, so they are in place when mixing begins.
                ActiveMixer.LocalMusicAudioStream = ActivePlayer.MusicStream;
                ActiveMixer.RelayAudioStream = RelayService.RelayAudioStream;
                ActiveMixer.AutoTakeoverLocalPlayback = ProfileManager.CurrentProfile.AutoTakeoverLocalPlayback;
                
                ActiveMixer.StartMixing(
                    Capture.AudioStream,
                    MicService.MicrophoneStream,
                    token
                );
                
                // A format string that does not parse (case-insensitive) falls back to
                // default(AudioFormat), the enum's zero value.
                var format = Enum.TryParse(ActiveStationConfig.AudioFormat, true, out AudioFormat f) ? f : default(AudioFormat);
                ActiveTranscoder.SetFormat(format, ActiveStationConfig.Bitrate);
                // The transcoder reads the mixer's MixedStream, and the hub broadcasts the
                // transcoder's OutputStream.
                ActiveTranscoder.StartTranscoding(ActiveMixer.MixedStream);
                ActiveHub.StartBroadcasting(ActiveTranscoder.OutputStream);

                // IsLive becomes true only after every stage has started without throwing.
                IsLive = true;
                _ = JSRuntime.InvokeVoidAsync("eval", "document.body.setAttribute('data-broadcasting', 'true')");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error starting broadcast: {ex.Message}");
                // Cleanup on failure: marked live so StopBroadcast tears down the stages that
                // started and cancels the token, and leaves the flag false.
                IsLive = true;
                StopBroadcast();
            }
            // Renders on both the success path and the failure path.
            StateHasChanged();
        }

        private void StopBroadcast()
        {
            // Runs when either flag reports live, so the hub's own state can still trigger a
            // teardown when IsLive is already false.
            if (!IsLive && !ActiveHub.IsBroadcasting) return;
            
            IsLive = false;
            try
            {
                // The mixer's token is cancelled first, then stages stop from the hub back to the
                // mixer. An exception in any step skips the remaining steps and is only logged.
                ActiveStationPipeline.BroadcastCts?.Cancel();
                ActiveHub.StopBroadcasting();
                ActiveTranscoder.StopTranscoding();
                ActiveMixer.StopMixing();
                MetadataService.StopMonitoring();
                // Monitoring for the selected process is started again after the broadcast chain
                // stops.
                EnsureAudioMonitoring(SelectedProcessId);
                _ = JSRuntime.InvokeVoidAsync("eval", "document.body.setAttribute('data-broadcasting', 'false')");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error stopping broadcast: {ex.Message}");
            }
            StateHasChanged();
        }

        private void SetMicControlMode(MicControlMode mode)
        {
            // The mode is saved as its enum name. Switching clears the flags of the other mode, so
            // each mode starts from its released state.
            ActiveMixer.ControlMode = mode;
            
            // Persist changes in profile
            ProfileManager.CurrentProfile.MicControlMode = mode.ToString();
            ProfileManager.SaveProfile(ProfileManager.CurrentProfile);

            // Reset states on mode switch
            if (mode == MicControlMode.PushToMute)
            {
                ActiveMixer.IsToggleMuted = false;
                ActiveMixer.PushToMuteActive = false;
                // Outside a broadcast, push-to-mute starts capture, while the other modes stop it.
                // During a broadcast, capture is left as StartBroadcast set it.
                if (!IsLive) MicService.StartCapture(SelectedDeviceId);
            }
            else
            {
                ActiveMixer.LatchActive = false;
                ActiveMixer.PushToTalkActive = false;
                if (!IsLive) MicService.StopCapture();
            }
            
            StateHasChanged();
        }

        private void ToggleMicState()
        {
            // Flips only the current mode's flag: the toggle mute in push-to-mute, the latch
            // otherwise.
            if (ActiveMixer.ControlMode == MicControlMode.PushToMute)
            {
                ActiveMixer.IsToggleMuted = !ActiveMixer.IsToggleMuted;
            }
            else
            {
                ActiveMixer.LatchActive = !ActiveMixer.LatchActive;
            }
            
            // Outside a broadcast, capture follows the mixer's IsMicLive after the flip. During a
            // broadcast it is left running.
            if (ActiveMixer.IsMicLive && !IsLive)
            {
                MicService.StartCapture(SelectedDeviceId);
            }
            else if (!ActiveMixer.IsMicLive && !IsLive)
            {
                MicService.StopCapture();
            }
            StateHasChanged();
        }

        private void OnMicButtonDown()
        {
            // In push-to-mute the button only sets a flag. In the other modes, a press also starts
            // capture when not live.
            if (ActiveMixer.ControlMode == MicControlMode.PushToMute)
            {
                ActiveMixer.PushToMuteActive = true;
            }
            else
            {
                ActiveMixer.PushToTalkActive = true;
                if (!IsLive) MicService.StartCapture(SelectedDeviceId);
            }
        }

        private void OnMicButtonUp()
        {
            if (ActiveMixer.ControlMode == MicControlMode.PushToMute)
            {
                ActiveMixer.PushToMuteActive = false;
            }
            else
            {
                ActiveMixer.PushToTalkActive = false;
                // Capture keeps running after release while the latch is on, so a latched mic
                // stays open.
                if (!IsLive && !ActiveMixer.LatchActive)
                {
                    MicService.StopCapture();
                }
            }
        }

        private void ToggleHearMyself()
        {
            // The new state is saved to the profile before playback or capture change.
            MicService.IsMonitoring = !MicService.IsMonitoring;
            
            ProfileManager.CurrentProfile.MicMonitoring = MicService.IsMonitoring;
            ProfileManager.SaveProfile(ProfileManager.CurrentProfile);

            // Turning monitoring on starts capture. Turning it off stops playback only when mic
            // test mode is also off, and stops capture only when neither the broadcast nor the
            // mixer mic is live.
            if (MicService.IsMonitoring)
            {
                MicService.StartCapture(SelectedDeviceId);
            }
            else if (!MicService.IsMicTestMode)
            {
                MicService.StopMonitoringPlayback();
                if (!IsLive && !ActiveMixer.IsMicLive)
                {
                    MicService.StopCapture();
                }
            }
            StateHasChanged();
        }

        private void ToggleMicTestMode()
        {
            // Mirrors ToggleHearMyself with monitoring and test mode swapped. The test-mode flag
            // is not saved to the profile.
            MicService.IsMicTestMode = !MicService.IsMicTestMode;
            if (MicService.IsMicTestMode)
            {
                MicService.StartCapture(SelectedDeviceId);
            }
            else if (!MicService.IsMonitoring)
            {
                MicService.StopMonitoringPlayback();
                if (!IsLive && !ActiveMixer.IsMicLive)
                {
                    MicService.StopCapture();
                }
            }
            StateHasChanged();
        }

        private void OnMicrophoneChanged()
        {
            ProfileManager.CurrentProfile.SelectedMicrophoneId = SelectedDeviceId;
            
            // The name is stored as an empty string when the id matches no entry in Devices.
            // Capture restarts on the chosen device whether or not the station is live.
            var device = Devices.FirstOrDefault(d => d.Id == SelectedDeviceId);
            ProfileManager.CurrentProfile.SelectedMicrophoneName = device?.Name ?? "";
            ProfileManager.SaveProfile(ProfileManager.CurrentProfile);

            MicService.StartCapture(SelectedDeviceId);
        }

        private void OnVoiceEffectChanged()
        {
            // Stores MicService.CurrentEffect as it stands, so the effect must already be applied
            // to MicService before this runs.
            ProfileManager.CurrentProfile.SelectedVoiceEffect = MicService.CurrentEffect;
            ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
        }

        private void UnmuteAllLocalApps()
        {
            // Clears MuteAppLocally after unmuting all sessions, so the saved profile matches the
            // unmuted state.
            LocalAudioRouting.UnmuteAllSessions();
            ProfileManager.CurrentProfile.MuteAppLocally = false;
            ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
            StateHasChanged();
        }

        #endregion

        #region Virtual Audio Device & Environment Detection

        private void RefreshAudioAndWindows()
        {
            // RefreshWindows may also re-attach to the saved target process before the device
            // lists and virtual device flags are refreshed.
            RefreshWindows();
            Devices = MicService.GetDevices();
            RenderDevices = ProcessLoopbackCapture.GetRenderDevices().ToList();
            CheckVirtualDeviceStatus();
        }

        private void CheckVirtualDeviceStatus()
        {
            // Both checks fill their id and name fields through out parameters: one for the
            // VbCable device, one for any virtual device.
            IsVbCableInstalled = VirtualDeviceService.IsVbCableInstalled(out VbCableDeviceId, out VbCableDeviceName);
            IsVirtualDeviceReady = VirtualDeviceService.IsVirtualDeviceInstalled(out DetectedVirtualDeviceId, out DetectedVirtualDeviceName);
        }

        private void UseDetectedVirtualDevice(string? deviceId = null)
        {
            // Priority: the argument, else VbCableDeviceId if non-empty, else
            // DetectedVirtualDeviceId. An explicit empty string is not null, so it is chosen and
            // then rejected below, with no fallback.
            string? target = deviceId ?? (!string.IsNullOrEmpty(VbCableDeviceId) ? VbCableDeviceId : DetectedVirtualDeviceId);
            if (!string.IsNullOrEmpty(target))
            {
                ProfileManager.CurrentProfile.CaptureDeviceId = target;
                ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
                EnsureAudioMonitoring(SelectedProcessId);
                StateHasChanged();
            }
        }

        private async Task OneClickSetupVirtualAudio()
        {
            // The IsInstallingVirtualCable flag blocks a second run while one is in progress.
            if (IsInstallingVirtualCable) return;
            
            IsInstallingVirtualCable = true;
            VirtualCableInstallStatus = "Setting up virtual audio device...";
            StateHasChanged();

            // Save original default audio device to allow restoration later
            if (string.IsNullOrEmpty(OriginalDefaultDeviceId))
            {
                // The original playback device is recorded only when none is stored yet, so
                // repeated runs keep the first one for RestoreOriginalAudioDevice.
                OriginalDefaultDeviceId = VirtualDeviceService.GetDefaultPlaybackDeviceId();
                OriginalDefaultDeviceName = VirtualDeviceService.GetDefaultPlaybackDeviceName();
            }

            string? targetDeviceId = null;
            string? targetDeviceName = null;

            // Install driver if missing
            if (!VirtualDeviceService.IsVbCableInstalled(out targetDeviceId, out targetDeviceName))
            {
                VirtualCableInstallStatus = "Installing driver (please accept Windows UAC prompt)...";
                StateHasChanged();

                // A failed install resets the flag, shows the result message and returns before
                // any profile change.
                var result = await VirtualDeviceService.InstallVirtualCableAsync();
                if (!result.Success)
                {
                    IsInstallingVirtualCable = false;
                    VirtualCableInstallStatus = result.Message;
                    StateHasChanged();
                    return;
                }
                targetDeviceId = result.DeviceId;
            }

            // Refresh audio detection
            RefreshAudioAndWindows();

            // If device ID is still empty, try generic fallback check
            if (string.IsNullOrEmpty(targetDeviceId))
            {
                // The return value is ignored. Only the out id and name are used.
                VirtualDeviceService.IsVirtualDeviceInstalled(out targetDeviceId, out targetDeviceName);
            }

            if (!string.IsNullOrEmpty(targetDeviceId))
            {
                // Save the detected Virtual Device ID to our application profile
                ProfileManager.CurrentProfile.CaptureDeviceId = targetDeviceId;
                // The detected id becomes the capture device before monitoring restarts, so
                // monitoring uses the new endpoint.
                ProfileManager.SaveProfile(ProfileManager.CurrentProfile);

                // Force native Windows WASAPI loopback monitoring to restart immediately on this routing endpoint
                EnsureAudioMonitoring(SelectedProcessId);

                // Launch Windows Sound dialog for per-app output override
                VirtualDeviceService.OpenAppVolumeSettings();
                
                VirtualCableInstallStatus = $"✔ Virtual device ready! In the Windows Sound window that just opened, set your music app's output to '{targetDeviceName ?? "CABLE Input"}'.";
            }
            else
            {
                VirtualCableInstallStatus = "Driver installed. If device is not immediately visible, restart Elnotia or check Windows Sound.";
            }

            // The flag is cleared whether or not a device id was found.
            IsInstallingVirtualCable = false;
            StateHasChanged();
        }

        private void RestoreOriginalAudioDevice()
        {
            // Does nothing until OneClickSetupVirtualAudio has recorded an original device. The
            // stored id is kept afterwards, so later restores reuse it.
            if (!string.IsNullOrEmpty(OriginalDefaultDeviceId))
            {
                VirtualDeviceService.SetDefaultPlaybackDevice(OriginalDefaultDeviceId);
                
                // Clear routing ID on restore so Elnotia reverts to default capturing
                ProfileManager.CurrentProfile.CaptureDeviceId = "";
                // An empty CaptureDeviceId is passed to capture unchanged by StartBroadcast.
                ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
                
                // Disconnect FFmpeg/NAudio from CABLE
                MicService.SetVirtualOutputDevice(null);
                EnsureAudioMonitoring(SelectedProcessId);
                
                VirtualCableInstallStatus = $"✔ Restored Windows default playback to {OriginalDefaultDeviceName ?? "speakers"}.";
                StateHasChanged();
            }
        }

        // Legacy Aliases
        private async Task InstallVirtualAudioCable() => await OneClickSetupVirtualAudio();
        /// <summary>
        /// Both members only forward to the setup and settings calls.
        /// </summary>
        private void OpenWindowsAppVolume() => VirtualDeviceService.OpenAppVolumeSettings();

        #endregion

        #region AI DJ Custom Prompt Storage Engine

        private static string GetPromptsFilePath()
        {
            // Builds the path .elnotia/ai_dj/custom_prompts.json under the user profile. The
            // directory is created on each call if missing, so load and save can use the path
            // directly.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".elnotia", "ai_dj");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, "custom_prompts.json");
        }

        /// <summary>
        /// The loaded list replaces _savedPrompts only when it is non-null and has at least one
        /// entry. An empty array or an unreadable file keeps what is already in memory.
        /// </summary>
        private void LoadCustomPrompts()
        {
            try
            {
                var file = GetPromptsFilePath();
                if (File.Exists(file))
                {
                    var loaded = System.Text.Json.JsonSerializer.Deserialize<List<CustomLinerPrompt>>(File.ReadAllText(file));
                    if (loaded != null && loaded.Count > 0)
                    {
                        _savedPrompts = loaded;
                    }
                }
            }
            catch {}

            // Ensure defaults exist if empty; they are written only where no file exists, so a
            // file that could not be read is not overwritten.
            if (_savedPrompts.Count == 0)
            {
                _savedPrompts = GetDefaultPromptList();
                if (!File.Exists(GetPromptsFilePath())) SaveCustomPrompts();
            }

            // A selected id still in the list is kept. Otherwise the first prompt is selected, and
            // its template goes into the editor text.
            var activeSel = _savedPrompts.FirstOrDefault(p => p.Id == _selectedPromptId) ?? _savedPrompts.FirstOrDefault();
            if (activeSel != null)
            {
                _selectedPromptId = activeSel.Id;
                _customAiLinerText = activeSel.Template;
            }
        }

        /// <summary>
        /// Builds a new list on each call, so later edits do not change later calls. The Ids are
        /// fixed strings, and the first template comes from DefaultAiLinerText.
        /// </summary>
        private static List<CustomLinerPrompt> GetDefaultPromptList()
        {
            return new List<CustomLinerPrompt>
            {
                new CustomLinerPrompt { Id = "default-song-intro", Name = "Default New Song Announcement", Template = DefaultAiLinerText },
                new CustomLinerPrompt { Id = "quick-coming-up", Name = "Quick Song Intro", Template = "Coming up on {StationName}, here is {TrackTitle} by {Artist}!" },
                new CustomLinerPrompt { Id = "station-id", Name = "Station ID & Global Sweeper", Template = "Broadcasting 24/7 across the globe, this is {StationName}." },
                new CustomLinerPrompt { Id = "time-check", Name = "Studio Time Check", Template = "The time in the studio is {Time}. Keep it locked to {StationName}!" },
                new CustomLinerPrompt { Id = "vip-request", Name = "VIP Listener Request Shoutout", Template = "Big request going out to {RequesterName}! Spinning {TrackTitle} by {Artist} on {StationName}." },
                new CustomLinerPrompt { Id = "chat-shoutout", Name = "Live Chat Listeners Shoutout", Template = "Big shoutout to everyone tuned in live in the chat! You make {StationName} the place to be." }
            };
        }

        /// <summary>
        /// False, with the reason in the AI status notice, when the file could not be written.
        /// </summary>
        private bool SaveCustomPrompts()
        {
            // Serializes the whole list with indentation and overwrites the file. Callers set
            // their success notice only on true, so a failure notice is not overwritten.
            try
            {
                var file = GetPromptsFilePath();
                var json = System.Text.Json.JsonSerializer.Serialize(_savedPrompts, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(file, json);
                return true;
            }
            catch (Exception ex) { _aiStatusNotice = $"Could not save prompts: {ex.Message}"; return false; }
        }

        private void OnSelectPromptChanged(string promptId)
        {
            // The id is stored even when no prompt matches. In that case the editor text and
            // notice stay unchanged.
            _selectedPromptId = promptId;
            var matched = _savedPrompts.FirstOrDefault(x => x.Id == promptId);
            if (matched != null)
            {
                _customAiLinerText = matched.Template;
                _aiStatusNotice = $"Loaded prompt: '{matched.Name}'";
            }
            StateHasChanged();
        }
        private void SaveCurrentPromptChanges()
        {
            // Edits the matched prompt in place. When the selected id matches nothing, it opens
            // the new-prompt modal instead of saving.
            var selected = _savedPrompts.FirstOrDefault(x => x.Id == _selectedPromptId);
            if (selected != null)
            {
                selected.Template = _customAiLinerText;
                if (SaveCustomPrompts()) _aiStatusNotice = $"✓ Saved changes to '{selected.Name}'";
            }
            else
            {
                _showNewPromptModal = true;
            }
            StateHasChanged();
        }

        private void CreateNewPrompt()
        {
            // A blank name becomes "Custom Prompt N" with N = count + 1, so with 6 prompts the
            // name is "Custom Prompt 7". Names are not checked for duplicates.
            var name = string.IsNullOrWhiteSpace(_newPromptNameInput) ? $"Custom Prompt {_savedPrompts.Count + 1}" : _newPromptNameInput.Trim();
            // The "N" format gives 32 hex digits with no hyphens. The template is the current
            // editor text.
            var newPrompt = new CustomLinerPrompt { Id = Guid.NewGuid().ToString("N"), Name = name, Template = _customAiLinerText };
            _savedPrompts.Add(newPrompt);
            _selectedPromptId = newPrompt.Id;
            _newPromptNameInput = "";
            _showNewPromptModal = false;
            // The prompt is added and selected before saving, so it stays in memory even if the
            // write fails.
            if (SaveCustomPrompts()) _aiStatusNotice = $"✓ Created new prompt: '{name}'";
            StateHasChanged();
        }

        private void DeleteSelectedPrompt()
        {
            // Refusing at one prompt keeps the list from being emptied by deletion.
            if (_savedPrompts.Count <= 1)
            {
                _aiStatusNotice = "Cannot delete the last remaining prompt.";
                return;
            }
            var selected = _savedPrompts.FirstOrDefault(x => x.Id == _selectedPromptId);
            // When the selected id matches nothing, nothing is removed and no render is requested.
            if (selected != null)
            {
                _savedPrompts.Remove(selected);
                var first = _savedPrompts.FirstOrDefault();
                if (first != null)
                {
                    _selectedPromptId = first.Id;
                    _customAiLinerText = first.Template;
                }
                if (SaveCustomPrompts()) _aiStatusNotice = $"Deleted prompt '{selected.Name}'.";
                StateHasChanged();
            }
        }

        #endregion
    }
}
