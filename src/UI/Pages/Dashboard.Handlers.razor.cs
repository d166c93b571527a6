/*
 * Dashboard event handlers for relay streams, green room chat, visualizer reactors, scheduled
 * automation, voice-track recording, rotation category bins, chat moderation and song history.
 * Handlers raised by services go through InvokeAsync, so their state changes and re-renders run on
 * the component's dispatcher. Handlers bound to UI controls change state directly. Most settings
 * live on ProfileManager.CurrentProfile and are written back with SaveProfile after each change,
 * either directly or through SaveBranding and SaveRotationRules. The console chat list is fed by
 * whichever ILiveChatService HookChatService attached last, and OnChatMessageReceived filters,
 * deduplicates and caps what reaches it.
 */
using Elnotia.Audio;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Elnotia.Configuration;
using Elnotia.Metadata;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Elnotia.UI.Pages;

public partial class Dashboard : ComponentBase, IDisposable
{
    // --- Relay System Event Handlers ---
    private void AddNewRelayStream()
    {
        // A blank URL adds nothing. The name falls back to a generic label when blank, and the
        // stream is registered disabled, so it does nothing until switched on.
        if (string.IsNullOrWhiteSpace(_newRelayUrl)) return;
        
        var config = new RelayStreamConfig
        {
            StreamUrl = _newRelayUrl.Trim(),
            Name = string.IsNullOrWhiteSpace(_newRelayName) ? "Remote Stream" : _newRelayName.Trim(),
            Mode = _newRelayMode,
            FadeInSeconds = _newRelayFadeIn,
            RemoteGreenRoomPasscode = _newRelayPasscode.Trim(),
            IsEnabled = false
        };
        
        // Only the URL, name and passcode fields are cleared afterwards. The chosen mode and
        // fade-in stay as they were for the next stream.
        RelayService.AddStream(config);
        _newRelayUrl = "";
        _newRelayName = "";
        _newRelayPasscode = "";
        StateHasChanged();
    }

    private void OnRelayStreamsChanged()
    {
        // Relay events can arrive off the renderer's thread, so the re-render is marshalled
        // through InvokeAsync and not awaited.
        _ = InvokeAsync(StateHasChanged);
    }

    private void OnRelayStreamStatusUpdated(RelayStreamConfig stream)
    {
        _ = InvokeAsync(StateHasChanged);
    }

    private void OnActiveRelayDisconnected(RelayStreamConfig stream)
    {
        // Auto-fallback puts the host deck back at full volume and mutes the relay, so the
        // audience hears the host instead of silence.
        Mixer.AppVolume = 1.0f;
        Mixer.RelayVolume = 0.0f;
        _relayAlertMessage = $"⚠\uFE0F Remote stream '{stream.EffectiveDjName}' disconnected! Auto-fallback restored host deck audio.";
        _ = InvokeAsync(StateHasChanged);
    }

    private void OnGreenRoomMessagePosted(ChatMessage msg)
    {
        // Messages are deduplicated by Id, so the same message delivered twice shows once. The
        // list is capped at 50 by dropping the oldest entry.
        if (!_greenRoomMessages.Any(m => m.Id == msg.Id))
        {
            _greenRoomMessages.Add(msg);
            if (_greenRoomMessages.Count > 50) _greenRoomMessages.RemoveAt(0);
        }
        // This local handler re-renders even when the message was a duplicate. The remote handler
        // below re-renders only when it added something.
        _ = InvokeAsync(StateHasChanged);
    }

    private void OnLibraryScanProgress(object? sender, LibraryScanProgressEventArgs e)
    {
        _ = InvokeAsync(StateHasChanged);
    }

    private void OnLibraryScanDone(object? sender, LibraryScanCompletedEventArgs e)
    {
        _ = InvokeAsync(StateHasChanged);
    }

    private void OnRemoteGreenRoomMessageReceived(string streamId, ChatMessage msg)
    {
        if (!_greenRoomMessages.Any(m => m.Id == msg.Id))
        {
            _greenRoomMessages.Add(msg);
            if (_greenRoomMessages.Count > 50) _greenRoomMessages.RemoveAt(0);
            _ = InvokeAsync(StateHasChanged);
        }
    }

    private void SendGreenRoomMessage()
    {
        // Blank input sends nothing. The text box is cleared before posting, so it is already
        // empty on the next render.
        if (string.IsNullOrWhiteSpace(_newGreenRoomChatText)) return;

        var messageText = _newGreenRoomChatText.Trim();
        _newGreenRoomChatText = "";

        // The sender label uses the profile's host name with a host suffix, or a generic studio
        // label when no host name is set. OpenHostGreenRoomInBrowser builds the same label.
        var sender = string.IsNullOrWhiteSpace(ProfileManager.CurrentProfile.HostName) ? "Host (Studio)" : ProfileManager.CurrentProfile.HostName + " (Host)";
        // The message is posted to the local green room first. It is then forwarded, with the same
        // sender and colour, to each relay stream that has a remote green room passcode. Each
        // forward is started without awaiting it.
        StreamServer.PostGreenRoomMessage(sender, messageText, true, "#a855f7");

        foreach (var stream in RelayService.Streams)
        {
            if (!string.IsNullOrWhiteSpace(stream.RemoteGreenRoomPasscode))
            {
                _ = RelayService.SendRemoteGreenRoomMessageAsync(stream.Id, sender, messageText, "#a855f7");
            }
        }

        StateHasChanged();
    }

    private void OnGreenRoomPasscodeChanged(ChangeEventArgs e)
    {
        var newPin = e.Value?.ToString()?.Trim() ?? "";
        // An empty or whitespace entry is not stored. A fixed default passcode takes its place,
        // and the profile is saved right away.
        ProfileManager.CurrentProfile.GreenRoomPasscode = string.IsNullOrWhiteSpace(newPin) ? "party4242" : newPin;
        ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
        StateHasChanged();
    }

    private void GenerateRandomGreenRoomPasscode()
    {
        // The upper bound of GetInt32 is exclusive. The passcode is therefore "dj" plus a number
        // from 1000 to 9998, always four digits.
        ProfileManager.CurrentProfile.GreenRoomPasscode = "dj" + global::System.Security.Cryptography.RandomNumberGenerator.GetInt32(1000, 9999).ToString();
        ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
        StateHasChanged();
    }

    private string GetGreenRoomInviteUrl()
    {
        // The outside-network address is preferred for invites, and the local-network address is
        // used only when it is blank.
        var baseUrl = GetOutsideNetworkUrl();
        if (string.IsNullOrWhiteSpace(baseUrl)) baseUrl = GetLocalNetworkUrl();
        var pin = ProfileManager.CurrentProfile.GreenRoomPasscode;
        return baseUrl.TrimEnd('/') + "/greenroom?pin=" + Uri.EscapeDataString(pin);
    }

    private void CopyGreenRoomInviteUrl()
    {
        var url = GetGreenRoomInviteUrl();
        CopyUrl(url, "greenroom");
    }

    private void OpenHostGreenRoomInBrowser()
    {
        int port = ProfileManager.CurrentProfile.Port;
        var pin = ProfileManager.CurrentProfile.GreenRoomPasscode;
        var hostName = string.IsNullOrWhiteSpace(ProfileManager.CurrentProfile.HostName) ? "Host (Studio)" : ProfileManager.CurrentProfile.HostName + " (Host)";
        // The host's own view always targets localhost on the profile's port. It passes the
        // escaped host name plus host=1 and auto=1 flags in the query string.
        var url = $"http://localhost:{port}/greenroom?pin={Uri.EscapeDataString(pin)}&name={Uri.EscapeDataString(hostName)}&host=1&auto=1";
        OpenInBrowser(url);
    }

        private void ToggleReactorEnabled(VisualizerReactorConfig reactor)
    {
        // The flag flips on the profile's reactor object itself, and SaveBranding persists it.
        reactor.IsEnabled = !reactor.IsEnabled;
        SaveBranding();
    }

    private void SetDefaultReactor(string reactorId)
    {
        // After the loop, only reactors whose Id equals reactorId are marked default. An Id that
        // matches none leaves every reactor non-default while the mode string is still set.
        ProfileManager.CurrentProfile.DefaultVisualizerMode = reactorId;
        foreach (var r in ProfileManager.CurrentProfile.VisualizerReactors)
        {
            r.IsDefault = r.Id == reactorId;
        }
        SaveBranding();
    }

    private void AddCustomReactor()
    {
        // A blank label adds nothing. The emoji falls back to a music note when blank.
        if (string.IsNullOrWhiteSpace(_newReactorLabel)) return;
        
        // The Id is "custom_" plus the first 8 hex digits of a new GUID, so it never collides with
        // the "bars" fallback or other fixed Ids.
        var id = "custom_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        ProfileManager.CurrentProfile.VisualizerReactors.Add(new VisualizerReactorConfig
        {
            Id = id,
            Label = _newReactorLabel.Trim(),
            Emoji = string.IsNullOrWhiteSpace(_newReactorEmoji) ? "🎵" : _newReactorEmoji.Trim(),
            BaseMode = _newReactorBase,
            IsEnabled = true,
            IsDefault = false,
            IsBuiltin = false
        });
        
        // Only the label field is cleared. The emoji and base mode inputs keep their values.
        _newReactorLabel = "";
        SaveBranding();
    }

    private void DeleteCustomReactor(VisualizerReactorConfig reactor)
    {
        // Built-in reactors can never be deleted.
        if (reactor.IsBuiltin) return;
        ProfileManager.CurrentProfile.VisualizerReactors.Remove(reactor);
        // Deleting the current default falls the mode back to "bars" and marks that reactor
        // default, if it exists.
        if (ProfileManager.CurrentProfile.DefaultVisualizerMode == reactor.Id)
        {
            ProfileManager.CurrentProfile.DefaultVisualizerMode = "bars";
            var bars = ProfileManager.CurrentProfile.VisualizerReactors.FirstOrDefault(r => r.Id == "bars");
            if (bars != null) bars.IsDefault = true;
        }
        SaveBranding();
    }

    // --- Dual-Deck Automation Event Handlers ---
    private void OnDualDeckChanged(object? sender, EventArgs e)
    {
        // Automation services raise these events from their own threads, so each re-render is
        // dispatched through InvokeAsync.
        _ = InvokeAsync(StateHasChanged);
    }

    private void OnSchedulerChanged(object? sender, EventArgs e)
    {
        _ = InvokeAsync(StateHasChanged);
    }

    private void OnSchedulerActionTriggered(object? sender, ScheduledEvent ev)
    {
        // The scheduled action runs inside InvokeAsync, because ExecuteScheduledEvent changes
        // profile and chat state and calls StateHasChanged.
        _ = InvokeAsync(() => { ExecuteScheduledEvent(ev); });
    }

    private void OnDeadAirStateChanged(object? sender, EventArgs e)
    {
        _ = InvokeAsync(StateHasChanged);
    }

    private void AddScheduledEventUI()
    {
        // The action and trigger come from dropdown strings. A string that doesn't parse falls
        // back to the enum's default value, that is, zero. The minute is always 0.
        if (string.IsNullOrWhiteSpace(_newSchedulerName)) return;
        
        ScheduledActionType actType = Enum.TryParse<ScheduledActionType>(_newSchedulerAction, out var tempAct) ? tempAct : default;
        EventTriggerType trigType = Enum.TryParse<EventTriggerType>(_newSchedulerType, out var tempTrig) ? tempTrig : default;
        
        SchedulerService.AddEvent(new ScheduledEvent
        {
            Name = _newSchedulerName,
            ActionType = actType,
            TriggerType = trigType,
            Minute = 0,
            ActionPayload = _newSchedulerPayload
        });
        
        _newSchedulerName = "";
        _newSchedulerPayload = "";
    }

    private void TriggerScheduledEventNow(string eventId)
    {
        var ev = SchedulerService.Events.FirstOrDefault(e => e.Id == eventId);
        // A manual trigger runs the same action as a scheduled one. An unknown Id does nothing.
        if (ev != null) ExecuteScheduledEvent(ev);
    }

    private void ExecuteScheduledEvent(ScheduledEvent ev)
    {
        // Each action with an empty payload is skipped, except PlayJingle, which always passes its
        // payload on. Action types not listed here do nothing, but still re-render.
        switch (ev.ActionType)
        {
            case ScheduledActionType.PostChatMessage:
                if (!string.IsNullOrWhiteSpace(ev.ActionPayload))
                {
                    ChatService.AddMessage("Radio Host", ev.ActionPayload, true);
                }
                break;

            case ScheduledActionType.SwitchTheme:
                if (!string.IsNullOrWhiteSpace(ev.ActionPayload))
                {
                    // Switching the theme changes the profile's WebTheme and saves the profile at
                    // once.
                    ProfileManager.CurrentProfile.WebTheme = ev.ActionPayload;
                    ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
                }
                break;

            case ScheduledActionType.TriggerPoll:
                if (!string.IsNullOrWhiteSpace(ev.ActionPayload))
                {
                    // Scheduled polls always get the same two fixed Yes/No options, with the
                    // payload as the question.
                    StreamServer.CreatePoll(ev.ActionPayload, new List<string> { "Yes / Fire 🔥", "No / Skip ⏭\uFE0F" });
                }
                break;

            case ScheduledActionType.PlayJingle:
                TriggerJingle(ev.ActionPayload);
                break;
        }
        StateHasChanged();
    }

        // --- Voice-Track Recorder Handlers ---
    private async Task ToggleVoiceTrackRecording()
    {
        // Stopping marks a recording as available and cancels the shared token. That one
        // cancellation ends both the microphone reader and the tick loop.
        if (_isRecordingVoiceTrack)
        {
            _isRecordingVoiceTrack = false;
            _hasRecordedVoiceTrack = true;
            _voiceTrackCts?.Cancel();
        }
        else
        {
            _isRecordingVoiceTrack = true;
            // The length counter is reset before the tick loop starts. The loop adds one per
            // second until the recording stops, so the count is whole seconds.
            _voiceTrackLengthSec = 0;
            // The microphone's audio is kept while recording.
            var audio = _voiceTrackAudio = new MemoryStream();
            // Each recording gets a fresh CancellationTokenSource and MemoryStream, so stopping
            // one recording cannot end a later one.
            var stop = (_voiceTrackCts = new CancellationTokenSource()).Token;
            _ = Task.Run(async () =>
            {
                // Each chunk read from the microphone is appended to the buffer until the token is
                // cancelled. The cancellation exception is the normal way out of the loop.
                try { while (true) audio.Write(await MicService.MicrophoneStream.ReadAsync(stop)); }
                catch (OperationCanceledException) { }
            });
            // Background tick loop, ended by this recording's own token
            _ = Task.Run(async () =>
            {
                while (!stop.IsCancellationRequested)
                {
                    await Task.Delay(1000, stop);
                    _voiceTrackLengthSec++;
                    await InvokeAsync(StateHasChanged);
                }
            });
        }
    }

    private void AuditionVoiceTrack()
    {
        // Plays only when something was recorded. ToArray copies the buffer, so playback doesn't
        // depend on the stream's position.
        if (_voiceTrackAudio?.Length > 0) ActiveMixer.PlaySoundEffect(_voiceTrackAudio.ToArray());
    }

    private void CommitVoiceTrackToQueue()
    {
        _hasRecordedVoiceTrack = false;
        // The voice track goes into the second slot, after the first track, or into slot 0 when
        // the playlist is empty. Its placeholder Number is overwritten by the renumbering below.
        PlaylistTracks.Insert(Math.Min(1, PlaylistTracks.Count), new PlaylistItem
        {
            Number = 2,
            Title = $"[VOICE-TRACK] Intro / Outro ({_voiceTrackLengthSec}s)",
            Artist = "DJ Voice Studio",
            Duration = $"{_voiceTrackLengthSec / 60:D2}:{_voiceTrackLengthSec % 60:D2}"
        });
        // Resequence
        for (int i = 0; i < PlaylistTracks.Count; i++)
            PlaylistTracks[i].Number = i + 1;
    }

        // --- Station Rotation Rules Category Bin Handlers ---
    private string GetActiveBinColor()
    {
        // An unknown bin key gets the heavy bin's colour.
        return _activeCategoryBin switch
        {
            "heavy" => "#00d2ff",
            "medium" => "#10b981",
            "gold" => "#f59e0b",
            "sweepers" => "#ec4899",
            _ => "#00d2ff",
        };
    }

    private string GetBinTitle(string binKey)
    {
        var rules = ProfileManager.CurrentProfile.RotationRules;
        // A custom title set in the rotation rules wins. A blank one shows the built-in default.
        // Note that the "medium" key reads the Recents title.
        return binKey switch
        {
            "heavy" => string.IsNullOrWhiteSpace(rules.HeavyCategoryTitle) ? "Heavy (A-List)" : rules.HeavyCategoryTitle,
            "medium" => string.IsNullOrWhiteSpace(rules.RecentsCategoryTitle) ? "Medium (B-List)" : rules.RecentsCategoryTitle,
            "gold" => string.IsNullOrWhiteSpace(rules.ClassicGoldCategoryTitle) ? "Gold & Classics" : rules.ClassicGoldCategoryTitle,
            "sweepers" => string.IsNullOrWhiteSpace(rules.JingleCategoryTitle) ? "Sweepers & IDs" : rules.JingleCategoryTitle,
            _ => "Category Bin"
        };
    }

    private string GetActiveBinTitle() => GetBinTitle(_activeCategoryBin);

    private void OnActiveBinTitleChanged(ChangeEventArgs e)
    {
        // The raw text is stored, blank included. GetBinTitle then shows the default for a blank
        // title. An unknown active key stores nothing, but the profile is still saved.
        var newTitle = e.Value?.ToString() ?? "";
        var rules = ProfileManager.CurrentProfile.RotationRules;
        switch (_activeCategoryBin)
        {
            case "heavy": rules.HeavyCategoryTitle = newTitle; break;
            case "medium": rules.RecentsCategoryTitle = newTitle; break;
            case "gold": rules.ClassicGoldCategoryTitle = newTitle; break;
            case "sweepers": rules.JingleCategoryTitle = newTitle; break;
        }
        SaveRotationRules();
    }

    private string GetBinDisplayName(string binKey) => GetBinTitle(binKey);

    private List<string> GetSelectedBinTracks()
    {
        // Returns the profile's own list, not a copy. Callers change it in place and then call
        // SaveRotationRules. An unknown key falls back to the heavy list.
        return _activeCategoryBin switch
        {
            "heavy" => ProfileManager.CurrentProfile.RotationRules.HeavyRotationTracks,
            "medium" => ProfileManager.CurrentProfile.RotationRules.RecentsTracks,
            "gold" => ProfileManager.CurrentProfile.RotationRules.ClassicGoldTracks,
            "sweepers" => ProfileManager.CurrentProfile.RotationRules.JingleTracks,
            _ => ProfileManager.CurrentProfile.RotationRules.HeavyRotationTracks,
        };
    }

    private void ToggleRotationRulesEnabled()
    {
        ProfileManager.CurrentProfile.RotationRules.Enabled = !ProfileManager.CurrentProfile.RotationRules.Enabled;
        SaveRotationRules();
    }

    private void OnArtistSeparationChanged(ChangeEventArgs e)
    {
        // Input that is not a number is ignored and nothing is saved. Numbers are clamped to
        // 15–180 minutes, so 5 becomes 15 and 300 becomes 180.
        if (int.TryParse(e.Value?.ToString(), out int minutes))
        {
            ProfileManager.CurrentProfile.RotationRules.ArtistSeparationMinutes = Math.Clamp(minutes, 15, 180);
            SaveRotationRules();
        }
    }

    private void OnTrackSeparationChanged(ChangeEventArgs e)
    {
        if (int.TryParse(e.Value?.ToString(), out int minutes))
        {
            // Track separation is clamped to 30–360 minutes. For example, 10 becomes 30 and 500
            // becomes 360.
            ProfileManager.CurrentProfile.RotationRules.TrackSeparationMinutes = Math.Clamp(minutes, 30, 360);
            SaveRotationRules();
        }
    }

    private void AddTrackToActiveBin()
    {
        if (string.IsNullOrWhiteSpace(_newCategoryTrackText)) return;
        var trackEntry = _newCategoryTrackText.Trim();
        var bin = GetSelectedBinTracks();
        // Duplicates are checked without regard to case, so "abc" isn't added when "ABC" is
        // present. The status message changes only on a real add, but the input is cleared either
        // way.
        if (!bin.Contains(trackEntry, StringComparer.OrdinalIgnoreCase))
        {
            bin.Add(trackEntry);
            SaveRotationRules();
            _rotationStatusMessage = $"✓ Added '{trackEntry}' to {GetBinDisplayName(_activeCategoryBin)}";
        }
        _newCategoryTrackText = "";
        StateHasChanged();
    }

    private void RemoveTrackFromActiveBin(string track)
    {
        var bin = GetSelectedBinTracks();
        // Removes every entry equal to the track ignoring case, so all case variants go at once.
        bin.RemoveAll(t => t.Equals(track, StringComparison.OrdinalIgnoreCase));
        SaveRotationRules();
        StateHasChanged();
    }

    private void ClearActiveBin()
    {
        var bin = GetSelectedBinTracks();
        bin.Clear();
        SaveRotationRules();
        _rotationStatusMessage = $"Cleared {GetBinDisplayName(_activeCategoryBin)}";
        StateHasChanged();
    }

    private void AddCurrentPlayingTrackToActiveBin()
    {
        // Uses the same "Artist - Title" form that GenerateClockWheelQueue later splits. It falls
        // back to the title alone when there is no artist, and adds nothing when both are blank.
        var currentStr = string.IsNullOrWhiteSpace(CurrentTrackArtist) 
            ? CurrentTrackTitle 
            : $"{CurrentTrackArtist} - {CurrentTrackTitle}";
            
        if (string.IsNullOrWhiteSpace(currentStr)) return;
        var bin = GetSelectedBinTracks();
        if (!bin.Contains(currentStr, StringComparer.OrdinalIgnoreCase))
        {
            bin.Add(currentStr);
            SaveRotationRules();
            _rotationStatusMessage = $"✓ Added '{currentStr}' to {GetBinDisplayName(_activeCategoryBin)}";
            StateHasChanged();
        }
    }

    private void ImportPlaylistToActiveBin()
    {
        if (PlaylistTracks.Count == 0) return;
        var bin = GetSelectedBinTracks();
        int added = 0;
        // Each playlist item becomes "Artist - Title", or the title alone. Blank entries and
        // case-insensitive duplicates are skipped, and only new entries are counted. Importing the
        // same playlist twice reports 0 the second time.
        foreach (var pl in PlaylistTracks)
        {
            var trackStr = string.IsNullOrWhiteSpace(pl.Artist) ? pl.Title : $"{pl.Artist} - {pl.Title}";
            if (!string.IsNullOrWhiteSpace(trackStr) && !bin.Contains(trackStr, StringComparer.OrdinalIgnoreCase))
            {
                bin.Add(trackStr);
                added++;
            }
        }
        // The profile is saved and the message set even when nothing was added.
        SaveRotationRules();
        _rotationStatusMessage = $"✓ Imported {added} tracks from playlist into {GetBinDisplayName(_activeCategoryBin)}";
        StateHasChanged();
    }

    private void SaveRotationRules()
    {
        // Saves the whole profile, not only the rotation rules.
        ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
        StateHasChanged();
    }

        private void GenerateClockWheelQueue()
    {
        var rules = ProfileManager.CurrentProfile.RotationRules;
        var heavy = rules.HeavyRotationTracks;
        var recents = rules.RecentsTracks;
        var gold = rules.ClassicGoldTracks;
        var sweepers = rules.JingleTracks;

        int addedCount = 0;

        // Each slot picks one random entry from its bin, with repeats possible. An empty or null
        // bin uses the slot's placeholder title and artist. The slot's fixed duration is used
        // whatever track is picked.
        void AddTrack(string fallbackTitle, string fallbackArtist, string duration, List<string>? sourceBin)
        {
            string title = fallbackTitle;
            string artist = fallbackArtist;

            if (sourceBin != null && sourceBin.Count > 0)
            {
                int index = Random.Shared.Next(0, sourceBin.Count);
                var parsedStr = sourceBin[index];
                // The split happens only at the first " - ". "A - B - C" gives artist "A" and
                // title "B - C". An entry without the separator becomes the title, credited to the
                // station library.
                if (parsedStr.Contains(" - "))
                {
                    var parts = parsedStr.Split(new[] { " - " }, 2, StringSplitOptions.None);
                    artist = parts[0].Trim();
                    title = parts[1].Trim();
                }
                else
                {
                    title = parsedStr;
                    artist = "Station Library";
                }
            }

            // Entries are appended after whatever is already in the playlist, so a second run adds
            // another ten tracks.
            PlaylistTracks.Add(new PlaylistItem
            {
                Number = PlaylistTracks.Count + 1,
                Title = title,
                Artist = artist,
                Duration = duration
            });
            addedCount++;
        }

        // Top-of-hour rotation sequence
        AddTrack("Station Top-of-Hour ID", "Elnotia Sweeper", "00:15", sweepers);
        AddTrack("Power Track 1", "Heavy Current", "03:45", heavy);
        AddTrack("Classic Gold Track", "Legendary Band", "04:12", gold);
        AddTrack("Mid-Tempo Groove", "Recent Artist", "03:30", recents);
        AddTrack("Power Track 2", "High Energy", "03:55", heavy);
        AddTrack("Station Mid-Hour ID", "Elnotia Sweeper", "00:12", sweepers);
        AddTrack("Secondary Hit", "Recent Artist", "03:22", recents);
        AddTrack("Power Track 3", "Heavy Current", "03:50", heavy);
        AddTrack("Deep Library Classic", "Classic Vault", "04:30", gold);
        AddTrack("Power Track 4", "Heavy Current", "03:40", heavy);

        // Resequence list
        for (int i = 0; i < PlaylistTracks.Count; i++)
            PlaylistTracks[i].Number = i + 1;

        // addedCount is always 10. Only the message depends on whether at least one bin has
        // entries.
        bool hasBins = heavy.Count > 0 || recents.Count > 0 || gold.Count > 0 || sweepers.Count > 0;
        _rotationStatusMessage = hasBins 
            ? $"✓ Assembled {addedCount} tracks into playlist from your Category Bins!"
            : "✓ Generated 1-hour sequence! (Tip: populate your category bins above for personalized rotation)";
            
        StateHasChanged();
    }

        private void AddBlacklistWord()
    {
        if (string.IsNullOrWhiteSpace(NewBlacklistWord)) return;
        var word = NewBlacklistWord.Trim();
        // The word is stored trimmed, with case-insensitive duplicate checking. The profile is
        // saved only when the word was actually added.
        if (!ProfileManager.CurrentProfile.NicknameBlacklist.Any(b => b.Equals(word, StringComparison.OrdinalIgnoreCase)))
        {
            ProfileManager.CurrentProfile.NicknameBlacklist.Add(word);
            ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
        }
        NewBlacklistWord = "";
        StateHasChanged();
    }

    private void RemoveBlacklistWord(string word)
    {
        // Removes all case variants of the word, then saves.
        ProfileManager.CurrentProfile.NicknameBlacklist.RemoveAll(b => b.Equals(word, StringComparison.OrdinalIgnoreCase));
        ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
        StateHasChanged();
    }

    private void OpenAssignNickname(string currentSender)
    {
        AssignTargetUser = currentSender;
        NewAssignedNickname = "";
        ShowAssignNicknameModal = true;
    }

    private void ConfirmAssignNickname()
    {
        // A blank nickname or missing target just closes the modal without changes.
        if (string.IsNullOrWhiteSpace(NewAssignedNickname) || string.IsNullOrWhiteSpace(AssignTargetUser))
        {
            ShowAssignNicknameModal = false;
            return;
        }
        var nickname = NewAssignedNickname.Trim();
        ActiveChatService.AssignNickname(AssignTargetUser, nickname);
        
        // Already shown console messages from that sender, matched ignoring case, are relabelled
        // locally, so past lines show the new nickname too.
        foreach (var msg in ConsoleChatMessages.Where(m => m.Sender.Equals(AssignTargetUser, StringComparison.OrdinalIgnoreCase)))
            msg.Sender = nickname;
        
        ShowAssignNicknameModal = false;
        AssignTargetUser = "";
        NewAssignedNickname = "";
        StateHasChanged();
    }

    private void HookChatService(ILiveChatService? chat)
    {
        // The previous service is detached first, so switching services never leaves duplicate
        // handlers or events from the old source.
        if (_hookedChatService != null)
        {
            _hookedChatService.MessagePosted -= OnChatMessageReceived;
            _hookedChatService.MessageRemoved -= OnChatMessageRemoved;
            _hookedChatService.ChatCleared -= OnChatCleared;
            _hookedChatService.ChatStatusChanged -= OnChatStatusChanged;
            _hookedChatService.UserBanned -= OnUserBanned;
        }

        _hookedChatService = chat;

        if (_hookedChatService != null)
        {
            // The console list is replaced with the new service's recent messages before the
            // handlers attach. Detaching with null empties the list instead.
            ConsoleChatMessages = _hookedChatService.GetRecentMessages().ToList();
            _hookedChatService.MessagePosted += OnChatMessageReceived;
            _hookedChatService.MessageRemoved += OnChatMessageRemoved;
            _hookedChatService.ChatCleared += OnChatCleared;
            _hookedChatService.ChatStatusChanged += OnChatStatusChanged;
            _hookedChatService.UserBanned += OnUserBanned;
        }
        else
        {
            ConsoleChatMessages.Clear();
        }
    }

    private void UnhookChatService()
    {
        // Unlike HookChatService, this only detaches and forgets the service. The console messages
        // stay in place.
        if (_hookedChatService != null)
        {
            _hookedChatService.MessagePosted -= OnChatMessageReceived;
            _hookedChatService.MessageRemoved -= OnChatMessageRemoved;
            _hookedChatService.ChatCleared -= OnChatCleared;
            _hookedChatService.ChatStatusChanged -= OnChatStatusChanged;
            _hookedChatService.UserBanned -= OnUserBanned;
            _hookedChatService = null;
        }
    }

    private async Task AutoScrollChatAsync()
    {
        try
        {
            // The scroll is deferred by 40 ms so it runs after the new message has been rendered.
            // Any JS interop failure is swallowed.
            await JSRuntime.InvokeVoidAsync("eval", "setTimeout(function() { var el = document.getElementById('consoleChatContainer'); if (el) { el.scrollTop = el.scrollHeight; } }, 40);");
        }
        catch
        {
            // Silently fail if JS runtime is not available
        }
    }

    private void OnChatMessageReceived(ChatMessage msg)
    {
        _ = InvokeAsync(async () =>
        {
            // Messages from banned users, and messages the spam check says to drop, never reach
            // the console. The spam check also takes the chat-lock state into account.
            if (ActiveChatService.IsUserBanned(msg.UserId, msg.Sender))
                return;

            var spam = ActiveChatService.EvaluateMessageSpam(msg, IsChatLocked);
            if (spam.ShouldDrop) return;

            // An incoming poll with at least one option removes earlier poll results from the
            // console.
            if (msg.IsPoll && msg.PollOptions != null && msg.PollOptions.Count > 0)
            {
                if (ConsoleChatMessages.Any(m => m.Type == "poll_results"))
                {
                    // A new poll replaces the results of the previous one.
                    ConsoleChatMessages.RemoveAll(m => m.Type == "poll_results");
                }
            }

            var result = ActiveToastService.EvaluateIncoming(msg);
            // The toast evaluation can change how earlier messages are displayed. Each one still
            // in the console is swapped in place for its updated form, found by Id ignoring case.
            foreach (var cleared in result.ClearedMessages)
            {
                var idx = ConsoleChatMessages.FindIndex(m => m.Id.Equals(cleared.Message.Id, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0)
                    ConsoleChatMessages[idx] = SetupToastMessageUI(ConsoleChatMessages[idx], cleared.TargetUi);
            }

            bool isSelfToast = !string.IsNullOrWhiteSpace(msg.ClientFingerprint)
                && !string.IsNullOrWhiteSpace(_myFingerprint)
                && msg.ClientFingerprint == _myFingerprint;

            // Toasts from other clients that are shown as toasts are kept out of the list. Toasts
            // from this client, matched by a non-empty fingerprint, and hidden toasts still go in.
            if (result.IsToast && result.IncomingUi != ToastUiMode.Hidden && !isSelfToast)
                return;

            SetupToastMessageUI(msg, result.IsToast ? result.IncomingUi : ToastUiMode.Standard);

            // A message with an Id already present is removed and re-added, so it appears once and
            // moves to the end. The list is capped at 200 by dropping the oldest entry.
            ConsoleChatMessages.RemoveAll(m => m.Id.Equals(msg.Id, StringComparison.OrdinalIgnoreCase));
            ConsoleChatMessages.Add(msg);
            
            if (ConsoleChatMessages.Count > 200)
                ConsoleChatMessages.RemoveAt(0);
            
            StateHasChanged();
            await AutoScrollChatAsync();
        });
    }

    private void OnChatMessageRemoved(string messageId)
    {
        _ = InvokeAsync(() =>
        {
            ConsoleChatMessages.RemoveAll(m => m.Id.Equals(messageId, StringComparison.OrdinalIgnoreCase));
            StateHasChanged();
        });
    }

    private void DeleteChatMessage(ChatMessage msg)
    {
        // A null message or one without an Id is ignored. Otherwise it is removed from the service
        // and from the local list. If the service also raises MessageRemoved, the second RemoveAll
        // finds nothing.
        if (msg == null || string.IsNullOrWhiteSpace(msg.Id)) return;
        ActiveChatService.RemoveMessage(msg.Id);
        ConsoleChatMessages.RemoveAll(m => m.Id == msg.Id);
        StateHasChanged();
    }

    private void OnChatCleared()
    {
        _ = InvokeAsync(() =>
        {
            ConsoleChatMessages.Clear();
            StateHasChanged();
        });
    }

    private void OnUserBanned(string userId)
    {
        _ = InvokeAsync(() =>
        {
            // Only messages with a matching UserId are removed here. Messages without one stay.
            ConsoleChatMessages.RemoveAll(m => m.UserId != null && m.UserId.Equals(userId, StringComparison.OrdinalIgnoreCase));
            StateHasChanged();
        });
    }

    private void BanUserFromMessage(ChatMessage msg)
    {
        // Host messages can never be banned. A message without a UserId is banned by its sender
        // name instead.
        if (msg == null || msg.IsHost) return;
        var userId = !string.IsNullOrWhiteSpace(msg.UserId) ? msg.UserId : msg.Sender;

        ActiveChatService.BanUser(userId, msg.Sender);

        // The ban is kept in the profile once per user Id, compared ignoring case, and the profile
        // is saved only when it is new.
        if (!ProfileManager.CurrentProfile.BannedUsers.Any(b => b.UserId.Equals(userId, StringComparison.OrdinalIgnoreCase)))
        {
            ProfileManager.CurrentProfile.BannedUsers.Add(new BannedChatUser
            {
                UserId = userId,
                Nickname = msg.Sender,
                BannedAt = DateTime.UtcNow
            });
            ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
        }

        // Removes the banned user's messages by Id, plus any messages without an Id from the same
        // sender name.
        ConsoleChatMessages.RemoveAll(m => 
            (m.UserId != null && m.UserId.Equals(userId, StringComparison.OrdinalIgnoreCase)) || 
            (m.UserId == null && m.Sender.Equals(msg.Sender, StringComparison.OrdinalIgnoreCase)));
        StateHasChanged();
    }

    private void UnbanUser(string userId)
    {
        if (string.IsNullOrWhiteSpace(userId)) return;
        // Lifts the ban in the chat service and removes every profile entry with that Id, ignoring
        // case. Messages removed by the ban do not come back.
        ActiveChatService.UnbanUser(userId);
        ProfileManager.CurrentProfile.BannedUsers.RemoveAll(b => b.UserId.Equals(userId, StringComparison.OrdinalIgnoreCase));
        ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
        StateHasChanged();
    }

    private void OnChatStatusChanged(bool enabled)
    {
        // Status, reaction and history events carry their data on the services. These handlers
        // only schedule a re-render on the dispatcher.
        _ = InvokeAsync(StateHasChanged);
    }

    private void OnReactionReceived(string reaction, ReactionCounts counts)
    {
        _ = InvokeAsync(StateHasChanged);
    }

    private void OnReactionCountsReset(ReactionCounts counts)
    {
        _ = InvokeAsync(StateHasChanged);
    }

    private void OnHistoryChanged(IReadOnlyList<SongHistoryItem> items)
    {
        _ = InvokeAsync(StateHasChanged);
    }

    private void ToggleSongHistoryManager()
    {
        ShowSongHistory = !ShowSongHistory;
    }

    private void ClearSessionHistory()
    {
        // Clears the history, then broadcasts the update so connected listeners also see the empty
        // history.
        ActiveHistoryService.Clear();
        StreamServer.BroadcastHistoryUpdate();
        StateHasChanged();
    }
}
