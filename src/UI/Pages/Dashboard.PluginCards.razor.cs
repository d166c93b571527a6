/*
 * Renders the bodies of the plugin cards with a RenderTreeBuilder. AddPluginCardBodies puts each
 * body into a map keyed by card id, which the page looks up by id. Most bodies bind PluginField
 * and UiCheck controls straight to a per-plugin config object on the page, so edits change that
 * object in memory and each Save button passes it on to its own save method. The plugin list,
 * lyric, jingle and track-log cards instead read live state each time they render.
 */
using Microsoft.AspNetCore.Components.Rendering;

namespace Elnotia.UI.Pages;

public partial class Dashboard
{
    /// <summary>
    /// Small muted grey style shared by the hints and field labels on these cards; PluginField
    /// appends a fixed 110px width so the inputs of stacked fields line up.
    /// </summary>
    private const string PluginMuted = "color: #94a3b8; font-size: 11px;";

    /// <summary>
    /// Assigning through the indexer replaces any body already registered under the same id instead
    /// of throwing, so the last registration for an id wins.
    /// </summary>
    private void AddPluginCardBodies(Dictionary<string, Action<RenderTreeBuilder>> bodies)
    {
        bodies["card-plugins"] = PluginsCardBody;
        bodies["card-plugin-lyrics"] = LyricsPluginCardBody;
        bodies["card-plugin-twitch"] = TwitchPluginCardBody;
        bodies["card-plugin-discord"] = DiscordPluginCardBody;
        bodies["card-plugin-lastfm"] = LastFmPluginCardBody;
        bodies["card-plugin-obs"] = ObsPluginCardBody;
        bodies["card-plugin-jingle"] = JinglePluginCardBody;
        bodies["card-plugin-midi"] = MidiPluginCardBody;
        bodies["card-plugin-archiver"] = ArchiverPluginCardBody;
        bodies["card-plugin-logger"] = TrackLoggerCardBody;
        bodies["card-plugin-streamdeck"] = StreamDeckPluginCardBody;
    }

    /// <summary>
    /// A labelled input of a plugin config; numbers that do not parse leave the value as it was.
    /// </summary>
    private void PluginField(RenderTreeBuilder b, string label, string? value, Action<string> set, string type = "text", string? id = null)
        => UiRow(b, r =>
        {
            UiText(r, label, PluginMuted + " width: 110px;");
            UiInput(r, value, set, label, type, id);
        });

    /// <summary>
    /// Integer variant: shows the number as text in a number input and calls the setter only after
    /// a parse, e.g. "45" calls set(45) while "" or "4.5" calls nothing. No range is checked here,
    /// so "-3" is stored as typed.
    /// </summary>
    private void PluginField(RenderTreeBuilder b, string label, int value, Action<int> set)
        => PluginField(b, label, value.ToString(), v => { if (int.TryParse(v, out var n)) set(n); }, "number");

    private void PluginsCardBody(RenderTreeBuilder b)
    {
        // Both counts are taken from PluginLoader.Plugins at each render, e.g. 2 enabled out of 5
        // gives "2 of 5 plugins enabled".
        UiText(b, $"{PluginLoader.Plugins.Count(p => p.IsEnabled)} of {PluginLoader.Plugins.Count} plugins enabled", PluginMuted);
        if (PluginLoader.Plugins.Count == 0)
            UiText(b, "No plugins detected. Place plugin assemblies (.dll) or Python plugins (.py) into ~/.elnotia/plugins/.", PluginMuted);
        // Each iteration captures its own plugin, so a row's button toggles that row's plugin by
        // Id.
        foreach (var plugin in PluginLoader.Plugins)
        {
            UiRow(b, r =>
            {
                // The author is appended only when it has non-blank text, giving "Name v1.2 ·
                // Author" or just "Name v1.2".
                UiText(r, $"{plugin.Name} v{plugin.Version}" + (string.IsNullOrWhiteSpace(plugin.Author) ? "" : $" · {plugin.Author}"), "flex: 1;");
                UiText(r, plugin.PluginType, PluginMuted);
                // The label shows the current state rather than the action; only enabled plugins
                // get the purple fill.
                UiButton(r, plugin.IsEnabled ? "ON" : "OFF", () => TogglePlugin(plugin.Id), plugin.IsEnabled ? "background: #7c3aed; color: #fff;" : "");
            });
        }
        UiRow(b, r =>
        {
            UiButton(r, "🔄 Reload", ReloadPlugins);
            UiButton(r, "📁 Open Plugins Folder", OpenPluginsFolder);
            UiButton(r, "🔌 Plugin Manager", () => ShowPluginsModal = true);
        });
    }

    private void LyricsPluginCardBody(RenderTreeBuilder b)
    {
        // A blank or whitespace-only lyric shows the hint about the lyrics.txt source in muted
        // style; otherwise the line is shown large and bold on a dark panel.
        UiText(b, string.IsNullOrWhiteSpace(_currentLiveLyric) ? "No lyric line (read from ~/.elnotia/obs/lyrics.txt)" : _currentLiveLyric,
            string.IsNullOrWhiteSpace(_currentLiveLyric) ? PluginMuted : "font-size: 15px; font-weight: 600; background: #0d1117; padding: 8px; border-radius: 8px;");
        UiRow(b, r =>
        {
            UiButton(r, "📋 Copy lyrics.txt Path", CopyLyricsObsPath);
            UiButton(r, "📁 Open OBS Folder", OpenObsFolder);
        });
    }

    private void TwitchPluginCardBody(RenderTreeBuilder b)
    {
        // Each field writes straight into _twitchConfig as the user types; the object is passed on
        // only when Save calls SaveTwitchConfig.
        PluginField(b, "Channel", _twitchConfig.Channel, v => _twitchConfig.Channel = v);
        PluginField(b, "Bot username", _twitchConfig.BotUsername, v => _twitchConfig.BotUsername = v);
        // "password" is passed as the input type to mask the token; the Last.fm secret and session
        // key use the same type.
        PluginField(b, "OAuth token", _twitchConfig.OAuthToken, v => _twitchConfig.OAuthToken = v, "password");
        PluginField(b, "Command prefix", _twitchConfig.CommandPrefix, v => _twitchConfig.CommandPrefix = v);
        UiCheck(b, "Song requests from chat", _twitchConfig.EnableSongRequests, v => _twitchConfig.EnableSongRequests = v);
        UiRow(b, r => UiButton(r, "💾 Save", SaveTwitchConfig));
    }

    private void DiscordPluginCardBody(RenderTreeBuilder b)
    {
        PluginField(b, "Webhook URL", _discordConfig.WebhookUrl, v => _discordConfig.WebhookUrl = v, id: "discord-webhook-url");
        PluginField(b, "Bot username", _discordConfig.BotUsername, v => _discordConfig.BotUsername = v);
        PluginField(b, "Avatar URL", _discordConfig.AvatarUrl, v => _discordConfig.AvatarUrl = v);
        UiCheck(b, "Announce tracks", _discordConfig.AnnounceTracks, v => _discordConfig.AnnounceTracks = v);
        UiCheck(b, "Announce broadcast start/stop", _discordConfig.AnnounceBroadcastStatus, v => _discordConfig.AnnounceBroadcastStatus = v);
        UiRow(b, r =>
        {
            UiButton(r, "💾 Save", SaveDiscordConfig);
            // The disabled state is worked out at render time from the webhook URL, so typing a
            // URL enables Send Test on the next render.
            UiButton(r, "📨 Send Test", TestDiscordWebhook, disabled: string.IsNullOrWhiteSpace(_discordConfig.WebhookUrl), id: "discord-test");
        });
    }

    private void LastFmPluginCardBody(RenderTreeBuilder b)
    {
        PluginField(b, "API key", _lastFmConfig.ApiKey, v => _lastFmConfig.ApiKey = v);
        PluginField(b, "API secret", _lastFmConfig.ApiSecret, v => _lastFmConfig.ApiSecret = v, "password");
        PluginField(b, "Session key", _lastFmConfig.SessionKey, v => _lastFmConfig.SessionKey = v, "password");
        PluginField(b, "Min. played %", _lastFmConfig.MinPlayPercentage, v => _lastFmConfig.MinPlayPercentage = v);
        UiRow(b, r => UiButton(r, "💾 Save", SaveLastFmConfig));
    }

    private void ObsPluginCardBody(RenderTreeBuilder b)
    {
        string url = $"http://localhost:{ProfileManager.CurrentProfile.Port}/overlay";
        UiText(b, "Browser source URL for OBS:", PluginMuted);
        // The raw anchor's target=_blank opens the overlay outside the dashboard, and word-break
        // lets the long URL wrap inside the card.
        b.OpenElement(0, "a");
        b.AddAttribute(1, "href", url);
        b.AddAttribute(2, "target", "_blank");
        b.AddAttribute(3, "style", "color: #c084fc; word-break: break-all;");
        b.AddContent(4, url);
        b.CloseElement();
        UiRow(b, r =>
        {
            UiButton(r, "📋 Copy Overlay URL", CopyObsOverlayUrl);
            UiButton(r, "📁 Open OBS Folder", OpenObsFolder);
        });
    }

    private void JinglePluginCardBody(RenderTreeBuilder b)
    {
        UiCheck(b, "Enabled", _jingleConfig.Enabled, v => _jingleConfig.Enabled = v);
        PluginField(b, "Jingles folder", _jingleConfig.JinglesFolder, v => _jingleConfig.JinglesFolder = v);
        PluginField(b, "Every (minutes)", _jingleConfig.IntervalMinutes, v => _jingleConfig.IntervalMinutes = v);
        UiCheck(b, "Play between tracks", _jingleConfig.PlayBetweenTracks, v => _jingleConfig.PlayBetweenTracks = v);
        UiRow(b, r => UiButton(r, "💾 Save", SaveJingleConfig));
        // The folder is read again on every render. A missing folder yields an empty list rather
        // than an exception, and Directory.Exists is also false for null or empty paths. Files are
        // not filtered by extension and are sorted with the default string comparer, so the
        // buttons keep a stable order.
        var jingles = Directory.Exists(_jingleConfig.JinglesFolder) ? Directory.GetFiles(_jingleConfig.JinglesFolder).Order().ToList() : new List<string>();
        if (jingles.Count == 0)
            UiText(b, "No jingles: set a folder holding the jingle audio files.", PluginMuted);
        // Each button captures its file's full path for TriggerJingle; the label drops the folder
        // and extension, e.g. a file named intro.wav shows "▶ intro".
        UiRow(b, r =>
        {
            foreach (var file in jingles)
                UiButton(r, "▶ " + Path.GetFileNameWithoutExtension(file), () => TriggerJingle(file));
        });
    }

    private void MidiPluginCardBody(RenderTreeBuilder b)
    {
        PluginField(b, "Device name", _midiConfig.DeviceName, v => _midiConfig.DeviceName = v);
        // The CC and note numbers go through the int overload, which stores any integer that
        // parses.
        PluginField(b, "Volume CC", _midiConfig.VolumeCc, v => _midiConfig.VolumeCc = v);
        PluginField(b, "Mic mute note", _midiConfig.MicMuteNote, v => _midiConfig.MicMuteNote = v);
        PluginField(b, "On-air note", _midiConfig.BroadcastToggleNote, v => _midiConfig.BroadcastToggleNote = v);
        PluginField(b, "Skip track note", _midiConfig.SkipTrackNote, v => _midiConfig.SkipTrackNote = v);
        PluginField(b, "Play/pause note", _midiConfig.PlayPauseNote, v => _midiConfig.PlayPauseNote = v);
        UiRow(b, r => UiButton(r, "💾 Save", SaveMidiConfig));
    }

    private void ArchiverPluginCardBody(RenderTreeBuilder b)
    {
        UiCheck(b, "Enabled", _archiverConfig.Enabled, v => _archiverConfig.Enabled = v);
        PluginField(b, "Output folder", _archiverConfig.OutputFolder, v => _archiverConfig.OutputFolder = v);
        PluginField(b, "File extension", _archiverConfig.FileExtension, v => _archiverConfig.FileExtension = v);
        // Only a hint: this card stores a blank folder as blank and does not replace it with the
        // default path.
        UiText(b, "A blank folder means ~/.elnotia/recordings.", PluginMuted);
        UiRow(b, r =>
        {
            UiButton(r, "💾 Save", SaveArchiverConfig);
            UiButton(r, "📁 Open Recordings Folder", OpenRecordingsFolder);
        });
    }

    private void TrackLoggerCardBody(RenderTreeBuilder b)
    {
        // The count and the "newest first, last 40 kept" wording are plain text; this card renders
        // _broadcastTrackLog in its stored order and does not trim it.
        UiText(b, $"{_broadcastTrackLog.Count} tracks logged (newest first, last 40 kept)", PluginMuted);
        if (_broadcastTrackLog.Count > 0)
        {
            // The 180px scrolling box keeps a long log from stretching the card; it is skipped
            // entirely when the log is empty.
            b.OpenElement(0, "div");
            b.AddAttribute(1, "style", "max-height: 180px; overflow-y: auto; background: #0d1117; border-radius: 8px; padding: 6px;");
            // Each entry shows a 24-hour time, e.g. "14:05:09  Title — Artist".
            foreach (var t in _broadcastTrackLog)
                UiText(b, $"{t.Timestamp:HH:mm:ss}  {t.Title} — {t.Artist}");
            b.CloseElement();
        }
        UiRow(b, r =>
        {
            // Export is disabled while the log is empty; Clear stays enabled either way.
            UiButton(r, "⬇ Export CSV", ExportTrackLogCsv, disabled: _broadcastTrackLog.Count == 0);
            UiButton(r, "🗑 Clear", ClearTrackLog);
        });
    }

    private void StreamDeckPluginCardBody(RenderTreeBuilder b)
    {
        UiCheck(b, "Enabled", _streamDeckConfig.Enabled, v => _streamDeckConfig.Enabled = v);
        PluginField(b, "Host", _streamDeckConfig.Host, v => _streamDeckConfig.Host = v);
        // Port uses the int overload, so non-numeric text keeps the previous port.
        PluginField(b, "Port", _streamDeckConfig.Port, v => _streamDeckConfig.Port = v);
        UiRow(b, r => UiButton(r, "💾 Save", SaveStreamDeckConfig));
    }
}
