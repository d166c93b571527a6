/*
 * Backs the dashboard's settings panels. It covers the AI liner prompt reset, cloned voice
 * profiles, line-in mixer channels, the app stream volume, the console column grid and its layout,
 * audio format and bitrate, web branding and themes, listener polls, media transport and the
 * progress bar, the server port, and sound effects. Most handlers follow the same pattern: change
 * a field on `ProfileManager.CurrentProfile` or `ActiveStationConfig`, save the profile, push the
 * change to the running service (mixer, transcoder, stream server), then call `StateHasChanged` to
 * re-render. The column helpers keep `ConsoleColumns` and `ColumnNames` in step and copy both into
 * the profile before saving.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Elnotia.Audio;
using Elnotia.Configuration;
using Elnotia.Metadata;
using Elnotia.Server;

namespace Elnotia.UI.Pages
{
    public partial class Dashboard
    {
        /// <summary>
        /// Looks up the default prompt by its fixed id first, then by any name containing "Default"
        /// in any case, and builds a new one from `DefaultAiLinerText` if neither exists. Selecting
        /// it also clears `PendingNextTrackLiner`, so a queued one-off liner is dropped as well.
        /// </summary>
        private void ResetAiLinerPrompt()
        {
            var def = _savedPrompts.FirstOrDefault(x => x.Id == "default-song-intro")
                      ?? _savedPrompts.FirstOrDefault(x => x.Name.Contains("Default", StringComparison.OrdinalIgnoreCase));

            // Fallback safety to prevent crashes
            if (def == null)
            {
                def = new CustomLinerPrompt
                {
                    Id = "default-song-intro",
                    Name = "Default New Song Announcement",
                    Template = DefaultAiLinerText
                };
            }

            // Bring back to front if missing from index
            if (!_savedPrompts.Any(x => x.Id == def.Id))
            {
                // Only a freshly built default reaches this insert, because a prompt found in the
                // list already has its id there. It goes to the front and the list is persisted at
                // once.
                _savedPrompts.Insert(0, def);
                SaveCustomPrompts();
            }

            _selectedPromptId = def.Id;
            _customAiLinerText = def.Template;
            AiHost.PendingNextTrackLiner = null; // Clears any standing override queue

            _aiStatusNotice = "↺ Reset to standard new song announcement.";
            StateHasChanged();
        }

        /// <summary>
        /// Does nothing unless both the name and the reference audio path are filled in. If the
        /// file is missing or creation throws, only the status notice changes and the modal fields
        /// are kept, so the user can correct them and retry.
        /// </summary>
        private async Task CreateNewVoiceProfile()
        {
            if (string.IsNullOrWhiteSpace(_newCloneVoiceName) || string.IsNullOrWhiteSpace(_newCloneAudioPath))
                return;

            try
            {
                // Verify path exists
                if (!File.Exists(_newCloneAudioPath))
                {
                    _aiStatusNotice = "Reference audio file not found. Check the path.";
                    StateHasChanged();
                    return;
                }

                // The new voice's name is "custom:" plus the profile id. `DeleteVoiceProfile`
                // rebuilds the same key to find and deselect it, so the prefix must match in both
                // places.
                var profile = await AiHost.ProfileManager.CreateProfileAsync(
                    _newCloneVoiceName,
                    _newCloneAudioPath,
                    VoiceCloningEngineType.LocalNeuralCloner,
                    ""
                );

                // Add to dropdown engines and select automatically
                AiHost.AvailableVoices.Add(new InstalledVoiceItem
                {
                    Name = "custom:" + profile.Id,
                    DisplayName = $"{profile.Name} (Cloned Profile)",
                    Gender = "Custom Cloned",
                    Culture = "User Voice",
                    IsNeural = true
                });
                // The new clone becomes the active voice straight away.
                AiHost.SelectedVoiceName = "custom:" + profile.Id;

                // Reset modal states
                _newCloneVoiceName = "";
                // The form is cleared and the modal closed only on success.
                _newCloneAudioPath = "";
                _showVoiceCloneModal = false;

                _aiStatusNotice = $"✓ Cloned voice '{profile.Name}' saved to user directory (~/.elnotia/voices/)!";
                StateHasChanged();
            }
            catch (Exception ex)
            {
                _aiStatusNotice = $"Error saving voice: {ex.Message}";
                StateHasChanged();
            }
        }

        /// <summary>
        /// The voice list and the selection change only when the profile manager reports a
        /// successful delete. On failure nothing changes and no notice is shown.
        /// </summary>
        private void DeleteVoiceProfile(string id)
        {
            bool success = AiHost.ProfileManager.DeleteProfile(id);
            if (success)
            {
                AiHost.AvailableVoices.RemoveAll(v => v.Name == "custom:" + id);

                // If the deleted voice was selected, pick the first default one
                if (AiHost.SelectedVoiceName == "custom:" + id)
                {
                    // Falls back to the first remaining voice, or to an empty name when no voices
                    // are left.
                    AiHost.SelectedVoiceName = AiHost.AvailableVoices.FirstOrDefault()?.Name ?? "";
                }
                _aiStatusNotice = "Voice profile removed from user folder.";
                StateHasChanged();
            }
        }

        // ─── INTERFACE MIXER CHANNEL CONFIGURATION ──────────────────────
        private void AddLineInChannel()
        {
            // The number comes from the current count, not from a running counter. For example,
            // after adding Line-In 1, 2 and 3 and removing Line-In 1, the next channel is named
            // "Line-In 3" again. Channels are removed by `Id`, so the duplicate display names do
            // not collide.
            int nextNumber = CustomLineChannels.Count + 1;
            CustomLineChannels.Add(new MixerChannelItem
            {
                Name = $"Line-In {nextNumber}",
                Volume = 100,
                IsMuted = false
            });
            StateHasChanged();
        }

        private void RemoveLineInChannel(string id)
        {
            CustomLineChannels.RemoveAll(c => c.Id == id);
            StateHasChanged();
        }

        private void OnAppStreamVolumeInput(ChangeEventArgs e)
        {
            // Input that does not parse as an integer, including a null value, is ignored.
            if (int.TryParse(e.Value?.ToString(), out int volume))
            {
                SetAppStreamVolume(volume);
            }
        }

        private void SetAppStreamVolume(int volume)
        {
            // The range is 0–150, and the mixer gets the value as a gain factor. For example, 120
            // becomes 1.2f and 150 becomes 1.5f. The value is written to the station config, the
            // mixer and the saved profile, so all three stay equal.
            volume = Math.Clamp(volume, 0, 150);
            ActiveStationConfig.AppStreamVolume = volume;
            ActiveMixer.AppVolume = volume / 100f;
            ProfileManager.CurrentProfile.AppStreamVolume = volume;
            ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
            StateHasChanged();
        }

        private void ToggleMuteStreamVolume()
        {
            // Muting stores the current level first, and unmuting restores it. If no non-zero
            // level was ever stored, unmuting uses 100.
            if (ProfileManager.CurrentProfile.AppStreamVolume > 0)
            {
                _previousNonZeroAppVolume = ProfileManager.CurrentProfile.AppStreamVolume;
                SetAppStreamVolume(0);
            }
            else
            {
                SetAppStreamVolume(_previousNonZeroAppVolume > 0 ? _previousNonZeroAppVolume : 100);
            }
        }

        // --- Dynamic Customizable CSS Grid Layout Builders ---
        private string GetGridColumnStyle()
        {
            // A column count of zero or less is treated as 3, so the layout-mode ratios still
            // apply.
            int count = ConsoleColumns.Count;
            if (count <= 0) count = 3;

            // If we have 4+ columns, constrain width to 100% of viewport to allow wrapping
            string viewportConstraint = count >= 4 ? "max-width: 100%;" : "";

            // Quadrad Studio / Trio layout (3 columns) ratio mapping
            if (count == 3)
            {
                // Only a three-column grid uses the saved layout mode. "Custom" uses the two
                // stored pixel widths around a flexible centre. For example, 300 and 360 give
                // "300px 1fr 360px". Any unknown mode falls back to 310px/1fr/340px.
                string ratioCss = ProfileManager.CurrentProfile.ColumnLayoutMode switch
                {
                    "Equal" => "grid-template-columns: 1fr 1fr 1fr;",
                    "WideLeft" => "grid-template-columns: 420px 1fr 310px;",
                    "WideRight" => "grid-template-columns: 310px 1fr 440px;",
                    "CenterStage" => "grid-template-columns: 260px 1fr 280px;",
                    "Custom" => $"grid-template-columns: {ProfileManager.CurrentProfile.CustomLeftWidth}px 1fr {ProfileManager.CurrentProfile.CustomRightWidth}px;",
                    _ => "grid-template-columns: 310px 1fr 340px;" // Default Studio
                };
                // With three columns the constraint is empty, and `Trim` drops the trailing space
                // it would leave.
                return $"{ratioCss} {viewportConstraint}".Trim();
            }
            else if (count == 2)
            {
                return "grid-template-columns: 1fr 1fr;";
            }
            else
            {
                // A count of 1, or of 4 or more, gives equal columns at least 280px wide. The
                // max-width constraint is added only from 4 columns up.
                return $"grid-template-columns: repeat({count}, minmax(280px, 1fr)); {viewportConstraint}".Trim();
            }
        }

        private string GetLayoutModeName()
        {
            // This label must agree with `GetGridColumnStyle`: modes are named only for exactly
            // three columns.
            if (ConsoleColumns.Count != 3)
                return $"{ConsoleColumns.Count} Columns Grid";

            return ProfileManager.CurrentProfile.ColumnLayoutMode switch
            {
                "Equal" => "Equal (1:1:1)",
                "WideLeft" => "Wide Left",
                "WideRight" => "Wide Right",
                "CenterStage" => "Center Stage",
                "Custom" => $"Custom ({ProfileManager.CurrentProfile.CustomLeftWidth} / {ProfileManager.CurrentProfile.CustomRightWidth})",
                _ => "Studio"
            };
        }

        private void SetColumnLayoutMode(string mode)
        {
            ProfileManager.CurrentProfile.ColumnLayoutMode = mode;
            ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
            StateHasChanged();
        }

        private void OnCustomWidthChanged(int leftWidth, int rightWidth)
        {
            ProfileManager.CurrentProfile.CustomLeftWidth = leftWidth;
            ProfileManager.CurrentProfile.CustomRightWidth = rightWidth;
            ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
            StateHasChanged();
        }

        // --- Column CRUD Operations ---
        private void AddColumn()
        {
            // New columns start empty and get a numbered name. For example, adding to 3 columns
            // creates "Column 4". Count and names are copied into the profile before the card
            // layout is saved.
            ConsoleColumns.Add(new List<string>());
            ColumnNames.Add($"Column {ConsoleColumns.Count}");
            ProfileManager.CurrentProfile.ColumnCount = ConsoleColumns.Count;
            ProfileManager.CurrentProfile.ColumnNames = new List<string>(ColumnNames);
            SaveCardLayout();
            ReinitDragDropAsync();
        }

        private void RemoveLastColumn()
        {
            // Two columns is the minimum, and the same floor is checked again in
            // `RemoveSpecificColumn`.
            if (ConsoleColumns.Count <= 2) return;
            RemoveSpecificColumn(ConsoleColumns.Count - 1);
        }

        private void RemoveSpecificColumn(int colIndex)
        {
            // The call is ignored when only two columns remain or when the index is out of range.
            if (ConsoleColumns.Count <= 2 || colIndex < 0 || colIndex >= ConsoleColumns.Count) return;

            // Move cards to previous column before removing
            var removedCards = ConsoleColumns[colIndex];
            // Cards in the removed column are kept. They are appended to the column on its left,
            // or, when the first column is removed, to the column that moves into slot 0. For
            // example, removing column 0 from [A, B, C] leaves [B, C] with A's cards at the end of
            // B.
            ConsoleColumns.RemoveAt(colIndex);

            // Names can be shorter than the column list, so the name is removed only when one
            // exists at that index.
            if (colIndex < ColumnNames.Count)
                ColumnNames.RemoveAt(colIndex);

            if (removedCards.Count > 0)
            {
                int targetCol = Math.Max(0, colIndex - 1);
                ConsoleColumns[targetCol].AddRange(removedCards);
            }

            ProfileManager.CurrentProfile.ColumnCount = ConsoleColumns.Count;
            ProfileManager.CurrentProfile.ColumnNames = new List<string>(ColumnNames);
            SaveCardLayout();
            ReinitDragDropAsync();
        }

        /// <summary>
        /// Requests below 2 are raised to 2. Growing adds empty columns and numbered names.
        /// Shrinking removes columns from the right and folds each one's cards into the new last
        /// column. For example, going from 5 to 3 moves column 5's cards into column 4, then all of
        /// column 4's cards into column 3.
        /// </summary>
        private void SetColumnCount(int count)
        {
            count = Math.Max(2, count);
            while (ConsoleColumns.Count < count)
            {
                ConsoleColumns.Add(new List<string>());
            }
            while (ColumnNames.Count < count)
            {
                ColumnNames.Add($"Column {ColumnNames.Count + 1}");
            }
            while (ConsoleColumns.Count > count)
            {
                int last = ConsoleColumns.Count - 1;
                var removedCards = ConsoleColumns[last];
                ConsoleColumns.RemoveAt(last);
                if (removedCards.Count > 0)
                {
                    ConsoleColumns[ConsoleColumns.Count - 1].AddRange(removedCards);
                }
            }
            while (ColumnNames.Count > count)
            {
                ColumnNames.RemoveAt(ColumnNames.Count - 1);
            }
            ProfileManager.CurrentProfile.ColumnCount = ConsoleColumns.Count;
            ProfileManager.CurrentProfile.ColumnNames = new List<string>(ColumnNames);
            SaveCardLayout();
            ReinitDragDropAsync();
        }

        /// <summary>
        /// The default name depends on how many columns exist now. Index 0 is "Left Deck" in a
        /// two-column layout, "Left Column" in a three-column one and "Column 1" otherwise.
        /// </summary>
        private string GetDefaultColumnName(int index)
        {
            if (ConsoleColumns.Count == 2)
            {
                return index == 0 ? "Left Deck" : "Right Deck";
            }
            if (ConsoleColumns.Count == 3)
            {
                return index switch
                {
                    0 => "Left Column",
                    1 => "Center Stage",
                    2 => "Right Console",
                    _ => $"Column {index + 1}"
                };
            }
            return $"Column {index + 1}";
        }

        private string GetColumnHeaderName(int index)
        {
            // A saved name that is missing or whitespace-only falls back to the default for the
            // current column count.
            if (index >= 0 && index < ColumnNames.Count && !string.IsNullOrWhiteSpace(ColumnNames[index]))
                return ColumnNames[index];
            return GetDefaultColumnName(index);
        }

        /// <summary>
        /// The name list is padded with blanks up to the index, and those blanks display as default
        /// names. Only the profile is saved here, not the card layout.
        /// </summary>
        private void SaveColumnName(int index, string newName)
        {
            while (ColumnNames.Count <= index) ColumnNames.Add("");
            ColumnNames[index] = newName?.Trim() ?? "";
            ProfileManager.CurrentProfile.ColumnNames = new List<string>(ColumnNames);
            ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
            StateHasChanged();
        }

        /// <summary>
        /// Both lists are cleared first, so this replaces the in-memory layout rather than merging
        /// into it. Saved names are restored as they are and padded afterwards if there are fewer
        /// names than columns.
        /// </summary>
        private void LoadColumnsFromProfile(ElnotiaProfile p)
        {
            ConsoleColumns.Clear();
            ColumnNames.Clear();

            // Restore names if present
            if (p.ColumnNames != null && p.ColumnNames.Any())
            {
                ColumnNames.AddRange(p.ColumnNames);
            }

            // The multi-column card list is used only when it has at least two columns. Otherwise
            // the layout is built from the older left, centre and right lists, and any of those
            // that is missing or empty gets its built-in default cards.
            if (p.MultiColumnCards != null && p.MultiColumnCards.Any() && p.MultiColumnCards.Count >= 2)
            {
                foreach (var col in p.MultiColumnCards)
                {
                    ConsoleColumns.Add(new List<string>(col));
                }
            }
            else
            {
                // Fallback: Migrate from legacy fixed columns
                var left = p.LeftColumnCards?.Any() == true ? new List<string>(p.LeftColumnCards) : new List<string> { "card-audio-routing", "card-dj-eq", "card-web-branding" };
                // Every card list is copied into a new list, so editing the dashboard's columns
                // does not change the profile's lists directly.
                var center = p.CenterColumnCards?.Any() == true ? new List<string>(p.CenterColumnCards) : new List<string> { "card-vu-talk", "card-voice-fx", "card-queue", "card-chat" };
                var right = p.RightColumnCards?.Any() == true ? new List<string>(p.RightColumnCards) : new List<string> { "card-encoding", "card-media-player", "card-soundboard" };

                // For a two-column profile, the right column's cards are appended to the left
                // column and the centre column becomes the second one, so no cards are lost.
                if (p.ColumnCount == 2 || p.ColumnLayoutMode == "DualSplit")
                {
                    left.AddRange(right); // Combine right into left for 2-column split
                    ConsoleColumns.Add(left);
                    ConsoleColumns.Add(center);
                }
                else
                {
                    ConsoleColumns.Add(left);
                    ConsoleColumns.Add(center);
                    ConsoleColumns.Add(right);
                }
            }

            // Ensure we have names matching columns
            while (ColumnNames.Count < ConsoleColumns.Count)
            {
                // `GetDefaultColumnName` reads `ConsoleColumns.Count`, which is already final
                // here, so padded names suit a two- or three-column layout.
                ColumnNames.Add(GetDefaultColumnName(ColumnNames.Count));
            }
        }

        /// <summary>
        /// The format string is saved even if it is not a valid member of `AudioFormat`. In that
        /// case the transcoder keeps its current format. The match ignores case.
        /// </summary>
        private void SetFormat(string format)
        {
            ActiveStationConfig.AudioFormat = format;
            ProfileManager.CurrentProfile.AudioFormat = format;
            ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
            if (Enum.TryParse<Elnotia.Encoding.AudioFormat>(format, true, out var parsed))
            {
                ActiveTranscoder.SetFormat(parsed, ActiveStationConfig.Bitrate);
            }
            StateHasChanged();
        }

        /// <summary>
        /// Reapplies the currently saved format with the new bitrate. If that format does not
        /// parse, the bitrate is saved but the transcoder is not updated.
        /// </summary>
        private void SetBitrate(int bitrate)
        {
            ActiveStationConfig.Bitrate = bitrate;
            ProfileManager.CurrentProfile.Bitrate = bitrate;
            ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
            if (Enum.TryParse<Elnotia.Encoding.AudioFormat>(ActiveStationConfig.AudioFormat, true, out var parsed))
            {
                ActiveTranscoder.SetFormat(parsed, bitrate);
            }
            StateHasChanged();
        }

        private void SetAccentColor(string hex)
        {
            ProfileManager.CurrentProfile.AccentColor = hex;
            SaveBranding();
            StateHasChanged();
        }

        /// <summary>
        /// The accent colour changes only when a theme supplies one, so picking a theme without one
        /// keeps the user's colour.
        /// </summary>
        private void SetWebTheme(string themeKey, string? defaultAccent = null)
        {
            ProfileManager.CurrentProfile.WebTheme = themeKey;
            if (!string.IsNullOrEmpty(defaultAccent))
            {
                ProfileManager.CurrentProfile.AccentColor = defaultAccent;
            }
            SaveBranding();
            StateHasChanged();
        }

        /// <summary>
        /// Only values that parse as a bool are applied. Anything else leaves the setting
        /// unchanged.
        /// </summary>
        private void ToggleSyncConsoleTheme(ChangeEventArgs e)
        {
            if (bool.TryParse(e.Value?.ToString(), out bool enabled))
            {
                ProfileManager.CurrentProfile.SyncConsoleThemeWithWeb = enabled;
                ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
                StateHasChanged();
            }
        }

        private void ToggleDynamicBackdrop(ChangeEventArgs e)
        {
            if (bool.TryParse(e.Value?.ToString(), out bool enabled))
            {
                ProfileManager.CurrentProfile.EnableDynamicBackdrop = enabled;
                SaveBranding();
                StateHasChanged();
            }
        }

        /// <summary>
        /// The event may be raised outside the component's render context. `InvokeAsync` moves the
        /// re-render onto the component's dispatcher.
        /// </summary>
        private void OnPollChanged(object? sender, PollState? poll)
        {
            // Trigger UI re-render to show real-time poll results
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// All three fields must be non-blank. The question and both options are trimmed, and the
        /// inputs are cleared once the poll is created.
        /// </summary>
        private void LaunchCustomPoll()
        {
            if (string.IsNullOrWhiteSpace(NewPollQuestion) || string.IsNullOrWhiteSpace(NewPollOption1) || string.IsNullOrWhiteSpace(NewPollOption2))
                return;

            StreamServer.CreatePoll(NewPollQuestion.Trim(), new List<string>
            {
                NewPollOption1.Trim(),
                NewPollOption2.Trim()
            });

            NewPollQuestion = "";
            NewPollOption1 = "";
            NewPollOption2 = "";
            StateHasChanged();
        }

        private void QuickTrackBattle()
        {
            // The current title falls back to "Current Track" when metadata or its title is
            // missing or blank.
            string currentTitle = string.IsNullOrWhiteSpace(MetadataService.CurrentMetadata?.Title) ? "Current Track" : MetadataService.CurrentMetadata.Title;
            // The second history entry serves as the previous track. With fewer than two entries,
            // a generic label is used.
            var history = HistoryService.GetHistory(2);
            string lastTitle = history.Count > 1 ? history[1].Title : "Previous Track";

            StreamServer.CreatePoll("Which track did you prefer?", new List<string>
            {
                currentTitle,
                lastTitle
            });
            StateHasChanged();
        }

        private void EndActivePoll()
        {
            StreamServer.EndPoll();
            StateHasChanged();
        }

        private void ToggleBroadcastOnOpen(ChangeEventArgs e)
        {
            if (bool.TryParse(e.Value?.ToString(), out bool enabled))
            {
                ProfileManager.CurrentProfile.BroadcastOnOpen = enabled;
                ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
                StateHasChanged();
            }
        }

        private void AddNavLink()
        {
            ProfileManager.CurrentProfile.CustomNavLinks.Add(new WebNavLink { Label = "New Link", Url = "https://" });
            SaveBranding();
        }

        private void RemoveNavLink(WebNavLink link)
        {
            ProfileManager.CurrentProfile.CustomNavLinks.Remove(link);
            SaveBranding();
        }

        /// <summary>
        /// `NavLinks` is rebuilt as the comma-joined labels of the custom links. For example,
        /// "Home" and "Shows" give "Home,Shows".
        /// </summary>
        private void SaveBranding()
        {
            ProfileManager.CurrentProfile.NavLinks = string.Join(",", ProfileManager.CurrentProfile.CustomNavLinks.Select(l => l.Label));

            // Push branding changes directly into active station config
            var primary = ProfileManager.CurrentProfile.Stations.FirstOrDefault(s => s.IsPrimary) ?? ProfileManager.CurrentProfile.Stations.FirstOrDefault();
            // The branding fields are copied to the primary station, or to the first station if
            // none is primary. With no stations the copy is skipped, and the profile is still
            // saved and broadcast.
            if (primary != null)
            {
                primary.StationName = ProfileManager.CurrentProfile.StationName;
                primary.PageTitle = ProfileManager.CurrentProfile.PageTitle;
                primary.ShowTitle = ProfileManager.CurrentProfile.ShowTitle;
                primary.HostName = ProfileManager.CurrentProfile.HostName;
                primary.GenreTag = ProfileManager.CurrentProfile.GenreTag;
                primary.StationTagline = ProfileManager.CurrentProfile.StationTagline;
            }

            ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
            // Saving comes first so the branding update goes out only after the profile holds the
            // new values.
            StreamServer.BroadcastBrandingUpdate();
            StateHasChanged();
        }

        private async Task ToggleMediaPlayback()
        {
            // The local flag flips before the service call, so the button shows the new state even
            // while the call is pending.
            IsPlayingMedia = !IsPlayingMedia;
            await MetadataService.TogglePlayPauseAsync();
            StateHasChanged();
        }

        private async Task SkipNextMedia()
        {
            await MetadataService.SkipNextAsync();
            StateHasChanged();
        }

        private async Task SkipPrevMedia()
        {
            await MetadataService.SkipPreviousAsync();
            StateHasChanged();
        }

        /// <summary>
        /// A null or unknown format returns the MP3 list. FLAC returns a single 0, since it is
        /// lossless.
        /// </summary>
        private int[] GetBitratesForFormat(string? format)
        {
            return format?.ToLowerInvariant() switch
            {
                "opus" => new[] { 32, 64, 96, 128, 160 },
                "aac" => new[] { 64, 96, 128, 192, 256 },
                "flac" => new[] { 0 }, // Lossless
                _ => new[] { 96, 128, 192, 256, 320 }, // MP3
            };
        }

        private void ApplyCustomBitrate()
        {
            // Values outside 16–512 are silently ignored.
            if (CustomBitrateInput >= 16 && CustomBitrateInput <= 512)
            {
                SetBitrate(CustomBitrateInput);
            }
        }

        private void SetPresetPort(int port)
        {
            CustomPortInput = port;
            ApplyServerPort();
        }

        private void ApplyServerPort()
        {
            // Ports below 1024 or above 65535 are rejected before anything changes.
            if (CustomPortInput < 1024 || CustomPortInput > 65535)
            {
                PortChangeStatusMessage = "Port must be between 1024 and 65535.";
                PortChangeSuccess = false;
                return;
            }

            // The old port is read before the profile is changed, so the old router mapping can
            // still be removed.
            int currentPort = ProfileManager.CurrentProfile.Port;
            if (CustomPortInput == currentPort)
            {
                PortChangeStatusMessage = $"✓ Server is running on port {CustomPortInput}";
                PortChangeSuccess = true;
                return;
            }

            // The steps run in order. If `Start` throws, the profile already holds the new port,
            // and the catch only reports the error.
            try
            {
                // 1. Remove old port mapping from router if enabled
                if (ProfileManager.CurrentProfile.EnableUpnpPortForwarding)
                {
                    NetworkDiscovery.TryUnmapUpnpPort(currentPort);
                }

                // 2. Update and save profile
                ProfileManager.CurrentProfile.Port = CustomPortInput;
                ProfileManager.SaveProfile(ProfileManager.CurrentProfile);

                // 3. Restart HTTP listener on new port
                StreamServer.Stop();
                StreamServer.Start(CustomPortInput);

                // 4. Map new port in router in the background if enabled
                if (ProfileManager.CurrentProfile.EnableUpnpPortForwarding)
                {
                    // The new mapping is started without awaiting it, so the method returns right
                    // away and its result is not checked here.
                    _ = Task.Run(() => NetworkDiscovery.TryMapUpnpPort(CustomPortInput));
                }

                PortChangeStatusMessage = $"✓ Server port changed to {CustomPortInput} and restarted";
                PortChangeSuccess = true;
            }
            catch (Exception ex)
            {
                PortChangeStatusMessage = $"Error applying port: {ex.Message}";
                PortChangeSuccess = false;
            }

            StateHasChanged();
        }

        // --- Media Footer Progress Bar Utilities ---
        private double GetProgressPercentage()
        {
            // With no known duration the bar shows 0%, which also avoids dividing by zero.
            if (CurrentTrackDuration <= TimeSpan.Zero) return 0;

            TimeSpan position = CurrentTrackPosition;
            // While playing, the last reported position is moved forward by the time since it was
            // reported, capped at the duration. This runs only when that report is under 10
            // seconds old. For example, 30s reported 4s ago in a 200s track gives 34/200, or 17%.
            if (IsPlayingMedia && LastPositionUpdate > DateTimeOffset.MinValue)
            {
                var timeSinceUpdate = DateTimeOffset.UtcNow - LastPositionUpdate;
                if (timeSinceUpdate > TimeSpan.Zero && timeSinceUpdate < TimeSpan.FromSeconds(10))
                {
                    position += timeSinceUpdate;
                    if (position > CurrentTrackDuration) position = CurrentTrackDuration;
                }
            }

            return Math.Clamp((position.TotalSeconds / CurrentTrackDuration.TotalSeconds) * 100.0, 0, 100);
        }

        /// <summary>
        /// Uses the same extrapolation as the progress bar. With a known duration it shows the
        /// remaining time as a negative value, so 210s total at 65s gives "-2:25". Without a
        /// duration it shows elapsed time, or "0:00".
        /// </summary>
        private string GetTimeDisplay()
        {
            TimeSpan displayPos = CurrentTrackPosition;
            if (IsPlayingMedia && LastPositionUpdate > DateTimeOffset.MinValue)
            {
                var timeSinceUpdate = DateTimeOffset.UtcNow - LastPositionUpdate;
                if (timeSinceUpdate > TimeSpan.Zero && timeSinceUpdate < TimeSpan.FromSeconds(10))
                {
                    displayPos += timeSinceUpdate;
                    if (CurrentTrackDuration > TimeSpan.Zero && displayPos > CurrentTrackDuration)
                        displayPos = CurrentTrackDuration;
                }
            }

            if (CurrentTrackDuration > TimeSpan.Zero)
            {
                var remaining = CurrentTrackDuration - displayPos;
                if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
                // `TotalMinutes` is cast to int, so tracks longer than an hour show minutes past
                // 59, such as "-75:03".
                return $"-{(int)remaining.TotalMinutes}:{remaining.Seconds:D2}";
            }
            else if (displayPos > TimeSpan.Zero)
            {
                return $"{(int)displayPos.TotalMinutes}:{displayPos.Seconds:D2}";
            }
            return "0:00";
        }

        private async Task OnProgressClick(MouseEventArgs e)
        {
            if (CurrentTrackDuration > TimeSpan.Zero)
            {
                // The click offset is divided by 260 and clamped to 0–1. For example, an offset of
                // 130 seeks to half the duration, and any offset of 260 or more seeks to the end.
                double percentage = Math.Clamp(e.OffsetX / 260.0, 0, 1);
                var targetTime = TimeSpan.FromSeconds(CurrentTrackDuration.TotalSeconds * percentage);

                // The local position and timestamp are set before the seek is awaited, so the bar
                // jumps at once and the extrapolation restarts from the clicked point.
                CurrentTrackPosition = targetTime;
                LastPositionUpdate = DateTimeOffset.UtcNow;

                await MetadataService.SeekAsync(targetTime);
                StateHasChanged();
            }
        }

        /// <summary>
        /// Runs on a background task so the UI thread is not blocked. Raw PCM goes to the live
        /// mixer only when a process is selected, and the sound also plays locally through
        /// `SoundPlayer`. `PlaySync` blocks only that task, and any exception is discarded.
        /// </summary>
        private void PlaySoundEffect(string soundName)
        {
            _ = Task.Run(() =>
            {
                try
                {
                    var (mp3Bytes, pcmBytes) = GenerateSound(soundName);

                    // Load raw PCM directly into the native mixer buffer to avoid buzzing
                    if (SelectedProcessId != 0)
                    {
                        ActiveMixer.PlaySoundEffect(pcmBytes);
                    }

                    using var ms = new MemoryStream(mp3Bytes);
                    using var player = new System.Media.SoundPlayer(ms);
                    player.PlaySync();
                }
                catch { }
            });
        }

        /// <summary>
        /// Same pattern as `PlaySoundEffect`, for a user file. The mixer gets PCM only when
        /// conversion returned data and a process is selected, and a missing file plays nothing.
        /// </summary>
        private void PlayCustomSound(CustomSoundItem sound)
        {
            _ = Task.Run(() =>
            {
                try
                {
                    if (File.Exists(sound.FilePath))
                    {
                        // Convert WAV to raw 44.1kHz Stereo PCM and load in Live Mixer buffer to avoid buzzing
                        var pcmBytes = LoadWavToPcm16Stereo44100(sound.FilePath);
                        if (pcmBytes != null && pcmBytes.Length > 0 && SelectedProcessId != 0)
                        {
                            ActiveMixer.PlaySoundEffect(pcmBytes);
                        }

                        using var player = new System.Media.SoundPlayer(sound.FilePath);
                        player.PlaySync();
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// The path is stored as entered, after trimming. Whether the file exists is checked only
        /// at play time.
        /// </summary>
        private void AddCustomSound()
        {
            if (string.IsNullOrWhiteSpace(NewCustomSoundName) || string.IsNullOrWhiteSpace(NewCustomSoundPath))
                return;

            ProfileManager.CurrentProfile.CustomSounds.Add(new CustomSoundItem
            {
                Name = NewCustomSoundName.Trim(),
                FilePath = NewCustomSoundPath.Trim()
            });
            ProfileManager.SaveProfile(ProfileManager.CurrentProfile);

            NewCustomSoundName = "";
            NewCustomSoundPath = "";
            StateHasChanged();
        }

        private void RemoveCustomSound(CustomSoundItem sound)
        {
            ProfileManager.CurrentProfile.CustomSounds.Remove(sound);
            ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
            StateHasChanged();
        }
    }
}
