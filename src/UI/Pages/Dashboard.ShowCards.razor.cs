/*
 * Renders the bodies of the show cards (AI DJ, event scheduler, voice tracking and rotation rules)
 * and registers them by card id through AddShowCardBodies. The bodies only draw controls and send
 * each click or edit to a page field or handler. The new-prompt, voice-clone and new-event inputs
 * collect into page fields that the Create or Add handlers then read. The AI host, scheduler
 * events and rotation rules are read again on each render, so the lists follow their current
 * contents.
 */
using Elnotia.Audio;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Elnotia.UI.Pages;

public partial class Dashboard
{
    private void AddShowCardBodies(Dictionary<string, Action<RenderTreeBuilder>> bodies)
    {
        bodies["card-ai-dj"] = AiDjCardBody;
        bodies["card-event-scheduler"] = EventSchedulerCardBody;
        bodies["card-voice-tracking"] = VoiceTrackingCardBody;
        bodies["card-rotation-rules"] = RotationRulesCardBody;
    }

    private void AiDjCardBody(RenderTreeBuilder b)
    {
        const string muted = "color: #94a3b8; font-size: 11px;";
        UiText(b, "Liner prompt", muted);
        UiRow(b, r =>
        {
            // The options are (Id, Name) pairs, so the select holds the prompt id while showing
            // its name.
            UiSelect(r, _selectedPromptId, _savedPrompts.Select(p => (p.Id, p.Name)), OnSelectPromptChanged);
            UiButton(r, "Save", SaveCurrentPromptChanges);
            UiButton(r, "+ New", () => _showNewPromptModal = true);
            UiButton(r, "Delete", DeleteSelectedPrompt);
            UiButton(r, "↺ Reset", ResetAiLinerPrompt);
        });
        UiInput(b, _customAiLinerText, v => _customAiLinerText = v, "{StationName} {TrackTitle} {Artist} {RequesterName} {Time}");
        // While _showNewPromptModal is set, the new-prompt form is drawn inline in this card;
        // Cancel only clears the flag and leaves the typed name in _newPromptNameInput.
        if (_showNewPromptModal)
        {
            UiRow(b, r =>
            {
                UiInput(r, _newPromptNameInput, v => _newPromptNameInput = v, "New prompt name");
                UiButton(r, "Create", CreateNewPrompt);
                UiButton(r, "Cancel", () => _showNewPromptModal = false);
            });
        }

        UiText(b, "Voice", muted);
        UiSelect(b, AiHost.SelectedVoiceName, AiHost.AvailableVoices.Select(v => (v.Name, v.DisplayName)), v => AiHost.SelectedVoiceName = v);
        // Each row captures its own profile, so ✕ deletes that profile by Id.
        foreach (var profile in AiHost.ProfileManager.Profiles)
        {
            UiRow(b, r =>
            {
                UiText(r, profile.Name, "flex: 1;");
                UiButton(r, "✕", () => DeleteVoiceProfile(profile.Id));
            });
        }
        if (_showVoiceCloneModal)
        {
            UiRow(b, r =>
            {
                UiInput(r, _newCloneVoiceName, v => _newCloneVoiceName = v, "Voice name");
                UiInput(r, _newCloneAudioPath, v => _newCloneAudioPath = v, "Reference WAV path");
                UiButton(r, "Browse…", () =>
                {
                    // The dialog is limited to .wav files. ShowDialog returns a nullable bool, so
                    // only an explicit true copies the chosen path; cancelling keeps the previous
                    // path.
                    var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Reference Voice Audio", Filter = "WAV audio (*.wav)|*.wav" };
                    if (dialog.ShowDialog() == true) _newCloneAudioPath = dialog.FileName;
                });
                UiButton(r, "Create", CreateNewVoiceProfile);
                UiButton(r, "Cancel", () => _showVoiceCloneModal = false);
            });
        }
        else
        {
            UiButton(b, "+ Custom voice from a WAV", () => _showVoiceCloneModal = true);
        }

        UiText(b, "Next track's liner (instead of a generated one)", muted);
        // An empty or whitespace-only entry sets the pending liner to null, which the placeholder
        // shows as "Nothing queued"; any other text is stored exactly as typed.
        UiInput(b, AiHost.PendingNextTrackLiner, v => AiHost.PendingNextTrackLiner = string.IsNullOrWhiteSpace(v) ? null : v, "Nothing queued");
        if (!string.IsNullOrEmpty(_aiStatusNotice)) UiText(b, _aiStatusNotice, muted);
    }

    private void EventSchedulerCardBody(RenderTreeBuilder b)
    {
        UiRow(b, r =>
        {
            UiInput(r, _newSchedulerName, v => _newSchedulerName = v, "Event name", id: "scheduler-name");
            // Type and action are kept as enum names in string fields, so the choices follow the
            // enum declarations.
            UiSelect(r, _newSchedulerType, Enum.GetNames<EventTriggerType>(), v => _newSchedulerType = v);
            UiSelect(r, _newSchedulerAction, Enum.GetNames<ScheduledActionType>(), v => _newSchedulerAction = v);
        });
        UiRow(b, r =>
        {
            // The placeholder follows the chosen action by comparing enum names through nameof;
            // any other action falls back to the poll-question hint.
            UiInput(r, _newSchedulerPayload, v => _newSchedulerPayload = v, _newSchedulerAction switch
            {
                nameof(ScheduledActionType.PlayJingle) => "Jingle WAV (file in the jingles folder or a path)",
                nameof(ScheduledActionType.PostChatMessage) => "Chat message",
                nameof(ScheduledActionType.SwitchTheme) => "Web theme",
                _ => "Poll question"
            }, id: "scheduler-payload");
            UiButton(r, "+ Add", AddScheduledEventUI, id: "scheduler-add");
        });
        UiText(b, "New events fire at :00 of every hour.", "color: #94a3b8; font-size: 11px;");
        foreach (var ev in SchedulerService.Events)
        {
            UiRow(b, r =>
            {
                // Minute is padded to two digits, e.g. 5 shows as ":05".
                UiText(r, $":{ev.Minute:D2}  {ev.Name} · {ev.ActionType} {ev.ActionPayload}", "flex: 1;");
                UiButton(r, "▶ Now", () => TriggerScheduledEventNow(ev.Id));
            });
        }
    }

    private void VoiceTrackingCardBody(RenderTreeBuilder b)
    {
        UiRow(b, r =>
        {
            UiButton(r, _isRecordingVoiceTrack ? "■ Stop" : "● Record", ToggleVoiceTrackRecording, _isRecordingVoiceTrack ? "color: #ef4444;" : "", id: "voice-track-record");
            UiText(r, _isRecordingVoiceTrack ? $"Recording… {_voiceTrackLengthSec}s" : _hasRecordedVoiceTrack ? $"Recorded {_voiceTrackLengthSec}s" : "Nothing recorded");
        });
        UiRow(b, r =>
        {
            // Both buttons stay disabled until a take exists and while recording is in progress,
            // so an unfinished take is never auditioned or queued.
            UiButton(r, "▶ Audition", AuditionVoiceTrack, disabled: !_hasRecordedVoiceTrack || _isRecordingVoiceTrack, id: "voice-track-audition");
            UiButton(r, "Insert after current track", CommitVoiceTrackToQueue, disabled: !_hasRecordedVoiceTrack || _isRecordingVoiceTrack);
        });
    }

    private void RotationRulesCardBody(RenderTreeBuilder b)
    {
        var rules = ProfileManager.CurrentProfile.RotationRules;
        // The check's new value is discarded; ToggleRotationRulesEnabled flips the setting itself.
        UiCheck(b, "Rotation rules on", rules.Enabled, _ => ToggleRotationRulesEnabled());
        UiRow(b, r =>
        {
            UiText(r, "Artist separation (min)");
            // The input text is wrapped in a ChangeEventArgs so the handlers that take
            // ChangeEventArgs can serve these Ui inputs too.
            UiInput(r, rules.ArtistSeparationMinutes.ToString(), v => OnArtistSeparationChanged(new ChangeEventArgs { Value = v }), type: "number");
            UiText(r, "Track separation (min)");
            UiInput(r, rules.TrackSeparationMinutes.ToString(), v => OnTrackSeparationChanged(new ChangeEventArgs { Value = v }), type: "number");
        });
        UiRow(b, r =>
        {
            // The four bin keys are fixed here. Clicking sets _activeCategoryBin, and the selected
            // bin gets a border and text in the active bin colour.
            foreach (var bin in new[] { "heavy", "medium", "gold", "sweepers" })
                UiButton(r, GetBinTitle(bin), () => _activeCategoryBin = bin, bin == _activeCategoryBin ? $"border: 1px solid {GetActiveBinColor()}; color: {GetActiveBinColor()};" : "");
        });
        UiRow(b, r =>
        {
            UiText(r, "Bin title");
            UiInput(r, GetActiveBinTitle(), v => OnActiveBinTitleChanged(new ChangeEventArgs { Value = v }));
        });
        UiRow(b, r =>
        {
            UiInput(r, _newCategoryTrackText, v => _newCategoryTrackText = v, "Artist - Title");
            UiButton(r, "+ Add", AddTrackToActiveBin);
            UiButton(r, "+ Now playing", AddCurrentPlayingTrackToActiveBin);
            UiButton(r, "Import queue", ImportPlaylistToActiveBin);
            UiButton(r, "Clear", ClearActiveBin);
        });
        // Each row captures its track text and passes that text to RemoveTrackFromActiveBin.
        foreach (var track in GetSelectedBinTracks())
        {
            UiRow(b, r =>
            {
                UiText(r, track, "flex: 1;");
                UiButton(r, "✕", () => RemoveTrackFromActiveBin(track));
            });
        }
        UiButton(b, "Build a 1-hour clock wheel into the queue", GenerateClockWheelQueue);
        if (!string.IsNullOrEmpty(_rotationStatusMessage)) UiText(b, _rotationStatusMessage, "color: #94a3b8; font-size: 11px;");
    }
}
