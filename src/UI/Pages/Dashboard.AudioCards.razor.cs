/*
 * Registers six audio card bodies in the dashboard's card table and draws them with the shared Ui*
 * helpers. Every render reads the current values from the active mixer, DJ EQ, processor, player,
 * dual deck, profile and station config, so the controls show the live state. Edits either call
 * the page's handlers or set properties on those objects directly. Line-in rows are keyed by
 * channel id, and deck and track choices pass through playlist indexes taken at render time.
 */
using Elnotia.Audio;
using Elnotia.Configuration;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Elnotia.UI.Pages;

public partial class Dashboard
{
    private const string AudioMuted = "color: #94a3b8; font-size: 11px;";
    private const string AudioLabel = "color: #94a3b8; width: 78px;";
    /// <summary>
    /// AudioOn and AudioKill are passed as a button's extra style to mark a switched-on or killed
    /// state; an empty string keeps the default look.
    /// </summary>
    private const string AudioOn = "background: #00d2ff; color: #0d1117; font-weight: 700;";
    private const string AudioKill = "background: #ef4444; color: #fff; font-weight: 700;";
    /// <summary>
    /// Indexed in step with dj.Bands10Db, slots 0 to 9.
    /// </summary>
    private static readonly string[] Band10Labels = { "31", "62", "125", "250", "500", "1k", "2k", "4k", "8k", "16k" };

    /// <summary>
    /// Assigned with the indexer, so a key registered again by a later Add* call replaces this
    /// body.
    /// </summary>
    private void AddAudioCardBodies(Dictionary<string, Action<RenderTreeBuilder>> bodies)
    {
        bodies["card-audio-routing"] = AudioRoutingCardBody;
        bodies["card-audio-processor"] = AudioProcessorCardBody;
        bodies["card-dj-eq"] = DjEqCardBody;
        bodies["card-voice-fx"] = VoiceFxCardBody;
        bodies["card-dual-deck"] = DualDeckCardBody;
        bodies["card-silence-recovery"] = SilenceRecoveryCardBody;
    }

    /// <summary>A labelled slider with its value beside it.</summary>
    private void AudioSlider(RenderTreeBuilder b, string label, float value, double min, double max, double step, Action<float> onChange, string unit = "")
    {
        UiRow(b, r =>
        {
            UiText(r, label, AudioLabel);
            // The range gets the value rounded to 3 decimals, while the text beside it shows up to
            // 2. For example, -6.25 with unit " dB" reads "-6.25 dB".
            UiRange(r, Math.Round(value, 3), min, max, step, v => onChange((float)v));
            UiText(r, $"{value:0.##}{unit}", "min-width: 56px;");
        });
    }

    private void AudioRoutingCardBody(RenderTreeBuilder b)
    {
        var profile = ProfileManager.CurrentProfile;
        UiRow(b, r =>
        {
            UiText(r, "Source", AudioLabel);
            // The chosen enum name is wrapped in a ChangeEventArgs for the handler that takes one.
            UiSelect(r, ActiveStationConfig.SourceType.ToString(), Enum.GetNames<AudioSourceType>(),
                v => OnStationSourceTypeChanged(new ChangeEventArgs { Value = v }));
        });
        UiRow(b, r =>
        {
            UiText(r, "Capture app", AudioLabel);
            // "0" is System Audio, so a SelectedProcessId of 0 selects it. A value that does not
            // parse as uint is ignored.
            UiSelect(r, SelectedProcessId.ToString(),
                new[] { ("0", "System Audio") }.Concat(Windows.Select(w => (w.ProcessId.ToString(), $"{w.ProcessName} — {w.Title}"))),
                v => { if (uint.TryParse(v, out var pid)) { SelectedProcessId = pid; OnProcessChanged(); } });
            UiButton(r, "↻", RefreshAudioAndWindows);
        });
        UiText(b, $"Capturing: {SelectedProcessDisplayName}", AudioMuted);
        UiRow(b, r =>
        {
            UiText(r, "Device", AudioLabel);
            // An empty device id means the default output, captured by loopback.
            UiSelect(r, profile.CaptureDeviceId,
                new[] { ("", "Default output (loopback)") }.Concat(RenderDevices.Select(d => (d.id, d.name))),
                v => { ProfileManager.CurrentProfile.CaptureDeviceId = v; OnCaptureDeviceChanged(); });
        });
        UiRow(b, r =>
        {
            // The write goes to the profile current at click time, not the one captured when the
            // card was drawn.
            UiCheck(r, "Auto takeover while the built-in player plays", profile.AutoTakeoverLocalPlayback,
                v => { ProfileManager.CurrentProfile.AutoTakeoverLocalPlayback = v; OnAutoTakeoverChanged(); });
            UiButton(r, "Unmute all apps", UnmuteAllLocalApps);
        });

        // Checked in order: an active virtual device, then an installed VB cable, then another
        // ready virtual device, then none.
        string cable = IsVirtualDeviceActive ? "capturing from the virtual device"
            : IsVbCableInstalled ? $"found {VbCableDeviceName}"
            : IsVirtualDeviceReady ? $"found {DetectedVirtualDeviceName}"
            : "none found";
        UiText(b, $"Virtual cable: {cable}", AudioMuted);
        UiRow(b, r =>
        {
            UiButton(r, IsInstallingVirtualCable ? "Setting up…" : "One-click setup", OneClickSetupVirtualAudio, disabled: IsInstallingVirtualCable);
            // Offered only when a cable was detected but is not the active capture.
            if ((IsVbCableInstalled || IsVirtualDeviceReady) && !IsVirtualDeviceActive)
                UiButton(r, "Use detected cable", () => UseDetectedVirtualDevice());
            // Disabled until an original default device id has been kept.
            UiButton(r, "Restore original device", RestoreOriginalAudioDevice, disabled: string.IsNullOrEmpty(OriginalDefaultDeviceId));
            UiButton(r, "App volume settings", OpenWindowsAppVolume);
        });
        if (!string.IsNullOrEmpty(VirtualCableInstallStatus)) UiText(b, VirtualCableInstallStatus, AudioMuted);

        int volume = ActiveStationConfig.AppStreamVolume;
        UiRow(b, r =>
        {
            UiText(r, "App volume", AudioLabel);
            // The range runs 0 to 150 %. The value is cast to int and passed as text, as an input
            // event would pass it.
            UiRange(r, volume, 0, 150, 1, v => OnAppStreamVolumeInput(new ChangeEventArgs { Value = ((int)v).ToString() }));
            UiText(r, $"{volume}%", "min-width: 40px;");
            UiButton(r, volume == 0 ? "Unmute" : "Mute", ToggleMuteStreamVolume);
        });

        UiText(b, "Line-in channels", AudioMuted);
        foreach (var channel in CustomLineChannels)
        {
            // Each channel row is keyed by its id, so after an add or remove Blazor keeps each
            // row's inputs with the same channel.
            b.OpenElement(10, "div");
            b.SetKey(channel.Id);
            UiRow(b, r =>
            {
                // Name, device, volume and mute edits write straight into the channel object with
                // no handler call.
                UiInput(r, channel.Name, v => channel.Name = v);
                UiSelect(r, channel.DeviceId, new[] { ("", "No input") }.Concat(Devices.Select(d => (d.Id, d.Name))), v => channel.DeviceId = v);
                UiRange(r, channel.Volume, 0, 150, 1, v => channel.Volume = (int)v);
                UiText(r, $"{channel.Volume}%", "min-width: 40px;");
                UiCheck(r, "Mute", channel.IsMuted, v => channel.IsMuted = v);
                UiButton(r, "✕", () => RemoveLineInChannel(channel.Id));
            });
            b.CloseElement();
        }
        UiButton(b, "+ Add line-in", AddLineInChannel);
    }

    private void AudioProcessorCardBody(RenderTreeBuilder b)
    {
        var p = ActiveMixer.Processor;
        UiRow(b, r =>
        {
            UiCheck(r, "Processor on air", p.IsEnabled, v => p.IsEnabled = v);
            // The regex puts a space between a lower-case letter and the capital after it, so a
            // name like AbcDef shows as "Abc Def". The option value stays the raw name, so
            // Enum.Parse reads it back.
            UiSelect(r, p.Preset.ToString(),
                Enum.GetNames<BroadcastProcessorPreset>().Select(n => (n, System.Text.RegularExpressions.Regex.Replace(n, "(?<=[a-z])(?=[A-Z])", " "))),
                v => p.ApplyPreset(Enum.Parse<BroadcastProcessorPreset>(v)));
        });
        AudioSlider(b, "Drive", p.DriveDb, 0, 12, 0.5, v => p.DriveDb = v, " dB");
        AudioSlider(b, "Target", p.TargetLufs, -18, -10, 0.5, v => p.TargetLufs = v, " LUFS");
        AudioSlider(b, "Ceiling", p.CeilingDb, -2, 0, 0.1, v => p.CeilingDb = v, " dBFS");
        AudioSlider(b, "Stereo width", p.StereoEnhancer, 0, 2, 0.05, v => p.StereoEnhancer = v, "×");
        // These meters change only when the page re-renders.
        UiText(b, $"AGC {p.AgcGainDb:0.0} dB · limiter {p.GainReductionDb:0.0} dB · bands low {p.LowBandGrDb:0.0} / mid {p.MidBandGrDb:0.0} / high {p.HighBandGrDb:0.0} dB", AudioMuted);
    }

    private void DjEqCardBody(RenderTreeBuilder b)
    {
        var dj = ActiveMixer.DjEq;
        UiRow(b, r =>
        {
            UiButton(r, "3-Band", () => SetDjEqMode(false), dj.Is10BandMode ? "" : AudioOn);
            UiButton(r, "10-Band", () => SetDjEqMode(true), dj.Is10BandMode ? AudioOn : "");
            UiSelect(r, ActiveDjEqPreset, DjEqPresets.Keys, SetDjEqPreset);
        });

        // A 460×70 viewBox with preserveAspectRatio none stretches the curve to the card's width.
        // The filled area is drawn first, then the curve over it, greyed while the EQ is bypassed.
        b.OpenElement(10, "svg");
        b.AddAttribute(11, "viewBox", "0 0 460 70");
        b.AddAttribute(12, "preserveAspectRatio", "none");
        b.AddAttribute(13, "style", "width: 100%; height: 70px; background: #0d1117; border-radius: 6px;");
        b.OpenElement(14, "path");
        b.AddAttribute(15, "d", GetDjSvgAreaPath());
        b.AddAttribute(16, "fill", "rgba(0, 210, 255, 0.15)");
        b.CloseElement();
        b.OpenElement(17, "path");
        b.AddAttribute(18, "class", "dj-eq-curve");
        b.AddAttribute(19, "d", GetDjSvgPath());
        b.AddAttribute(20, "fill", "none");
        b.AddAttribute(21, "stroke", dj.EqBypass ? "#94a3b8" : "#00d2ff");
        b.AddAttribute(22, "stroke-width", "2");
        b.CloseElement();
        b.CloseElement();

        if (dj.Is10BandMode)
        {
            for (int i = 0; i < 10; i++)
            {
                // The loop variable is copied because a for loop shares one i across iterations.
                // Without the copy, every slider's callback would see i = 10 and index past the
                // bands.
                int band = i;
                AudioSlider(b, Band10Labels[band] + " Hz", dj.Bands10Db[band], -12, 12, 0.5, v => OnBand10Changed(band, v), " dB");
            }
        }
        else
        {
            // The ids on the kill buttons let each one be found in the page.
            DjBand(b, "Low", dj.LowGainDb, dj.LowKill, OnLowGainChanged, ToggleDjLowKill, "dj-low-kill");
            DjBand(b, "Mid", dj.MidGainDb, dj.MidKill, OnMidGainChanged, ToggleDjMidKill, "dj-mid-kill");
            DjBand(b, "High", dj.HighGainDb, dj.HighKill, OnHighGainChanged, ToggleDjHighKill, "dj-high-kill");
        }
        UiRow(b, r =>
        {
            UiText(r, "Filter", AudioLabel);
            UiRange(r, dj.ColorFilterKnob, -1, 1, 0.05, v => OnColorFilterChanged((float)v));
            UiButton(r, "Reset", ResetDjColorFilter);
        });

        UiText(b, "Music", AudioMuted);
        AudioSlider(b, "Trim", dj.MusicTrimDb, -12, 12, 0.5, OnMusicTrimChanged, " dB");
        AudioSlider(b, "Pan", dj.MusicPan, -1, 1, 0.05, OnMusicPanChanged);
        AudioSlider(b, "Width", dj.MusicStereoWidth, 0, 2, 0.05, OnMusicWidthChanged, "×");
        UiRow(b, r =>
        {
            UiButton(r, "Center pan", ResetDjPan);
            UiButton(r, "Reset width", ResetDjStereoWidth);
            UiButton(r, dj.MusicMuted ? "Music muted" : "Mute music", ToggleDjMusicMute, dj.MusicMuted ? AudioKill : "");
        });

        UiText(b, "Microphone", AudioMuted);
        AudioSlider(b, "Mic gain", dj.MicGainDb, -12, 12, 0.5, OnMicGainChanged, " dB");
        AudioSlider(b, "Mic pan", dj.MicPan, -1, 1, 0.05, OnMicPanChanged);
        UiRow(b, r => UiButton(r, "Low cut 100 Hz", ToggleDjMicLowCut, dj.MicLowCut ? AudioOn : ""));

        UiText(b, "Master", AudioMuted);
        AudioSlider(b, "Master", dj.MasterGainDb, -12, 12, 0.5, OnMasterGainChanged, " dB");
        AudioSlider(b, "Balance", dj.MasterBalance, -1, 1, 0.05, OnMasterBalanceChanged);
        UiRow(b, r =>
        {
            UiButton(r, "Center balance", ResetDjMasterBalance);
            UiButton(r, "Soft limiter", ToggleDjSoftLimiter, dj.SoftLimiterEnabled ? AudioOn : "");
            UiButton(r, "EQ bypass", ToggleDjEqBypass, dj.EqBypass ? AudioKill : "");
        });
    }

    private void DjBand(RenderTreeBuilder b, string label, float gain, bool kill, Action<float> onGain, Action onKill, string killId)
    {
        UiRow(b, r =>
        {
            UiText(r, label, AudioLabel);
            UiRange(r, gain, -12, 12, 0.5, v => onGain((float)v));
            UiText(r, kill ? "killed" : $"{gain:0.#} dB", "min-width: 56px;");
            UiButton(r, "Kill", onKill, kill ? AudioKill : "", id: killId);
        });
    }

    private void VoiceFxCardBody(RenderTreeBuilder b)
    {
        UiRow(b, r =>
        {
            foreach (var provider in EffectLoader.AvailableProviders)
            {
                var id = provider.Id;
                UiButton(r, provider.Name, () => { MicService.CurrentEffect = id; OnVoiceEffectChanged(); }, MicService.CurrentEffect == id ? AudioOn : "");
            }
        });
        // Falls back to the raw effect id when no loaded provider has that id.
        var active = EffectLoader.AvailableProviders.FirstOrDefault(p => p.Id == MicService.CurrentEffect);
        UiText(b, $"On the mic: {active?.Name ?? MicService.CurrentEffect}", AudioMuted);
    }

    private void DualDeckCardBody(RenderTreeBuilder b)
    {
        // One copy of the playlist serves both deck pickers, and their indexes point into it.
        var playlist = ActivePlayer.Playlist.ToList();
        DeckPanel(b, "A", DualDeck.DeckA, playlist);
        DeckPanel(b, "B", DualDeck.DeckB, playlist);
        UiRow(b, r =>
        {
            UiButton(r, "◀ Fade to A", () => FadeToDeck("A"), disabled: string.IsNullOrEmpty(DualDeck.DeckA.FilePath));
            UiButton(r, "Fade to B ▶", () => FadeToDeck("B"), disabled: string.IsNullOrEmpty(DualDeck.DeckB.FilePath));
        });
        // Crossfade length is set on the player, 0 to 10 s.
        AudioSlider(b, "Crossfade", (float)ActivePlayer.CrossfadeDurationSeconds, 0, 10, 0.5, v => ActivePlayer.CrossfadeDurationSeconds = v, " s");
    }

    private void DeckPanel(RenderTreeBuilder b, string deckId, DeckState deck, List<LocalPlaylistTrack> playlist)
    {
        // A deck counts as on air only when its flag is set, the player is playing, and the
        // player's current file is the deck's file. Then the position shown is the player's;
        // otherwise it is the deck's stored position.
        bool onAir = deck.IsPlaying && ActivePlayer.IsPlaying && ActivePlayer.CurrentTrack?.FilePath == deck.FilePath;
        var position = onAir ? ActivePlayer.Position : deck.Position;
        b.OpenElement(10, "div");
        b.AddAttribute(11, "style", "background: #0d1117; border-radius: 8px; padding: 6px 8px;" + (onAir ? " border: 1px solid #00d2ff;" : ""));
        UiText(b, $"Deck {deckId} · {(onAir ? "ON AIR" : string.IsNullOrEmpty(deck.FilePath) ? "empty" : "cued")}", "font-weight: 700;");
        UiText(b, string.IsNullOrEmpty(deck.FilePath) ? "No track cued" : $"{deck.Title} — {deck.Artist}");
        // Shown as minutes and seconds, so 83 s reads 01:23.
        UiText(b, $"{position:mm\\:ss} / {deck.Duration:mm\\:ss}", AudioMuted);
        // The selected value is the deck track's index in the copied playlist, or -1 when it is
        // not there, which matches the placeholder. Choices outside the copy's range are ignored.
        UiSelect(b, playlist.FindIndex(t => t.FilePath == deck.FilePath).ToString(),
            new[] { ("-1", "Cue a playlist track…") }.Concat(playlist.Select((t, i) => (i.ToString(), $"{t.Title} — {t.Artist}"))),
            v => { if (int.TryParse(v, out var i) && i >= 0 && i < playlist.Count) CueTrackToDeck(playlist[i], deckId); });
        b.CloseElement();
    }

    /// <summary>
    /// Crossfades the built-in player into the deck's track and marks that deck as the one playing.
    /// </summary>
    private void FadeToDeck(string deckId)
    {
        // Any id other than "A" means deck B.
        var deck = deckId == "A" ? DualDeck.DeckA : DualDeck.DeckB;
        int index = ActivePlayer.Playlist.ToList().FindIndex(t => t.FilePath == deck.FilePath);
        // A deck whose file is not in the playlist does nothing, and both deck flags stay as they
        // were.
        if (index < 0) return;
        FadeToTrack(index);
        DualDeck.DeckA.IsPlaying = deckId == "A";
        DualDeck.DeckB.IsPlaying = deckId != "A";
    }

    private void SilenceRecoveryCardBody(RenderTreeBuilder b)
    {
        bool dead = DeadAirService.IsDeadAir;
        UiText(b, dead ? "⚠ DEAD AIR — auto-recovery unmuted the music and told the built-in player to play" : "✔ Audio on air",
            "font-weight: 700; padding: 6px 8px; border-radius: 6px; " + (dead ? "background: #7f1d1d; color: #fecaca;" : "background: #0d1117; color: #4ade80;"));
        float level = Math.Max(ActiveMixer.LeftLevel, ActiveMixer.RightLevel);
        // The larger channel peak is converted with 20·log10, so 0.5 reads -6.0 dBFS. A level of 0
        // or below shows "silent" instead of a logarithm.
        UiText(b, $"Output peak {(level > 0 ? $"{20 * Math.Log10(level):0.0} dBFS" : "silent")} · the alarm sounds after 10 s below -50 dBFS", AudioMuted);
    }
}
