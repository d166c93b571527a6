/*
 * Holds the Dashboard's handlers for its tool panels: song history, reactions, host chat, network
 * and share URLs, FFmpeg setup, plugins and their config files, song requests, OBS helpers, the
 * broadcast track log, and the DJ EQ. Most handlers change a field on
 * ProfileManager.CurrentProfile or on a service, save the profile, sometimes broadcast an update
 * through StreamServer, and call StateHasChanged. Work started on background tasks or timers
 * re-renders through InvokeAsync, because StateHasChanged must run on the component's dispatcher.
 * For the DJ EQ, ActiveMixer.DjEq holds the live values and the profile's DjEq holds the saved
 * copy. SyncDjEqFromProfile copies the saved values into the mixer, and SaveDjEqToProfile copies
 * them back after every control change.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Elnotia.Audio;
using Elnotia.Server;
using Elnotia.Metadata;

namespace Elnotia.UI.Pages
{
    public partial class Dashboard : ComponentBase, IDisposable
    {
        [Inject] private AiCoHostService AiHost { get; set; } = default!;
        [Inject] private ILibraryIndexService LibraryScanner { get; set; } = default!;
        [Inject] private IMultiStationManager StationManager { get; set; } = default!;
        [Inject] private StreamRelayService RelayService { get; set; } = default!;
        [Inject] private LocalMusicPlayerService LocalPlayer { get; set; } = default!;
        [Inject] private DeadAirRecoveryService DeadAirService { get; set; } = default!;
        [Inject] private EventSchedulerService SchedulerService { get; set; } = default!;

        /// <summary>
        /// Removes the entry from the active history and then broadcasts, so connected listeners
        /// receive the list without it before the page re-renders.
        /// </summary>
        private void RemoveHistoryTrack(string id)
        {
            ActiveHistoryService.RemoveTrack(id);
            StreamServer.BroadcastHistoryUpdate();
            StateHasChanged();
        }

        private void ToggleSongHistoryEnabled()
        {
            ProfileManager.CurrentProfile.EnableSongHistory = !ProfileManager.CurrentProfile.EnableSongHistory;
            ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
            StreamServer.BroadcastHistoryUpdate();
            StateHasChanged();
        }

        /// <summary>
        /// Clamps the limit to 1..100 before saving. For example, 0 is stored as 1 and 250 as 100.
        /// The history broadcast then goes out with the new limit in the profile.
        /// </summary>
        private void SetSongHistoryLimit(int limit)
        {
            ProfileManager.CurrentProfile.SongHistoryLimit = Math.Clamp(limit, 1, 100);
            ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
            StreamServer.BroadcastHistoryUpdate();
            StateHasChanged();
        }

        /// <summary>
        /// Input that does not parse as an integer, such as a blank or "abc", is dropped, so
        /// neither the profile nor the broadcast changes.
        /// </summary>
        private void OnSongHistoryLimitChanged(ChangeEventArgs e)
        {
            if (int.TryParse(e.Value?.ToString(), out int limit))
            {
                SetSongHistoryLimit(limit);
            }
        }

        private void ToggleSongReactionsManager()
        {
            ShowAllSongReactions = !ShowAllSongReactions;
        }

        private void ClearSongReactions(string songKey)
        {
            ActiveReactionService.ResetSong(songKey);
            StateHasChanged();
        }

        /// <summary>
        /// Builds the same key shape as the reaction service's per-song keys: "Artist - Title" when
        /// an artist is present, the bare title when the artist is null or empty, and "" when the
        /// title is null too. For example, artist "A" and title "B" give "A - B".
        /// </summary>
        private void ClearSongReactionsForTrack(string title, string artist)
        {
            string songKey = !string.IsNullOrEmpty(artist) ? $"{artist} - {title}" : (title ?? "");
            ActiveReactionService.ResetSong(songKey);
            StateHasChanged();
        }

        /// <summary>
        /// The comparison ignores case, so "default" and "DEFAULT" also show the friendly label.
        /// Any other key is shown unchanged.
        /// </summary>
        private static string FormatSongKeyDisplay(string key)
        {
            if (string.Equals(key, "Default", StringComparison.OrdinalIgnoreCase))
                return "General / Default";
            return key;
        }

        private void ResetCurrentSongReactions()
        {
            ActiveReactionService.Reset();
            StateHasChanged();
        }

        /// <summary>
        /// Whitespace-only input sends nothing. The text is trimmed and emoticon-converted, and the
        /// input box and emoji picker are cleared before the message is added, so the UI resets
        /// even if adding takes a moment.
        /// </summary>
        private void SendHostMessage()
        {
            if (string.IsNullOrWhiteSpace(HostChatMessage)) return;
            string converted = LiveChatService.ConvertEmoticons(HostChatMessage.Trim());
            HostChatMessage = "";
            ShowHostEmojiPicker = false;
            // A blank host name in the profile falls back to "DJ", so host messages always carry a
            // sender name.
            string hostName = string.IsNullOrWhiteSpace(ProfileManager.CurrentProfile.HostName) ? "DJ" : ProfileManager.CurrentProfile.HostName;
            ActiveChatService.AddMessage(hostName, converted, true, "#ef4444", null);
            // The auto-scroll is started and not awaited, so sending does not wait on the browser
            // call.
            _ = AutoScrollChatAsync();
        }

        /// <summary>
        /// Converts emoticons while the host types. SendHostMessage converts the text once more, so
        /// text pasted in any other way is also converted before it is sent.
        /// </summary>
        private void OnHostChatMessageInput(ChangeEventArgs e)
        {
            var text = e.Value?.ToString() ?? "";
            HostChatMessage = LiveChatService.ConvertEmoticons(text);
        }

        private void ToggleHostEmojiPicker()
        {
            ShowHostEmojiPicker = !ShowHostEmojiPicker;
        }

        private void InsertHostEmoji(string emoji)
        {
            HostChatMessage += emoji;
            ShowHostEmojiPicker = false;
            StateHasChanged();
        }

        private void ClearChat()
        {
            ActiveChatService.Clear();
        }

        /// <summary>
        /// The same new value is written to both the profile and the active station config, so the
        /// two agree. It is saved before the chat service is told, so the saved state already
        /// matches when listeners react.
        /// </summary>
        private void ToggleChatEnabled()
        {
            bool isEnabled = !ProfileManager.CurrentProfile.EnableChat;
            ProfileManager.CurrentProfile.EnableChat = isEnabled;
            ActiveStationConfig.EnableChat = isEnabled;
            ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
            ActiveChatService.NotifyStatusChanged(isEnabled);
            StateHasChanged();
        }

        private string GetLocalNetworkUrl()
        {
            return NetworkDiscovery.GetLocalShareUrl(ProfileManager.CurrentProfile.Port);
        }

        private string GetEffectivePublicBaseUrl()
        {
            var profile = ProfileManager.CurrentProfile;
            if (!string.IsNullOrWhiteSpace(profile.CustomPublicUrl))
            {
                return GetOutsideNetworkUrl().TrimEnd('/');
            }
            
            string outside = GetOutsideNetworkUrl();
            if (!string.IsNullOrWhiteSpace(outside) && 
                !outside.Contains("localhost") && 
                !outside.Contains("127.0.0.1") && 
                !outside.Contains("Unavailable") && 
                !outside.Contains("Discovering..."))
            {
                return outside.TrimEnd('/');
            }

            string local = GetLocalNetworkUrl();
            if (!string.IsNullOrWhiteSpace(local) && 
                !local.Contains("localhost") && 
                !local.Contains("127.0.0.1") &&
                !local.Contains("Unavailable"))
            {
                return local.TrimEnd('/');
            }

            return $"http://localhost:{profile.Port}";
        }

        /// <summary>
        /// Builds the address used outside the LAN. The scheme always comes from UseHttps, and any
        /// scheme typed into the custom URL is dropped. Behind a reverse proxy no port is appended.
        /// Without one, the profile port is added to the discovered IPs.
        /// </summary>
        private string GetOutsideNetworkUrl()
        {
            var profile = ProfileManager.CurrentProfile;
            string scheme = profile.UseHttps ? "https://" : "http://";
            bool isReverseProxy = profile.UseReverseProxy;
            int port = profile.Port;
            string custom = profile.CustomPublicUrl?.Trim();

            // A custom URL without a reverse proxy is returned with whatever port it already
            // carries. The profile port is not appended to it.
            if (!string.IsNullOrEmpty(custom))
            {
                if (custom.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                    custom = custom.Substring(7);
                else if (custom.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    custom = custom.Substring(8);

                // Behind a reverse proxy, a trailing numeric port is stripped. For example,
                // "host:8443" becomes "host". "host:8443/radio" is kept as it is, because the text
                // after the last colon is not a number. colonIdx > 0 keeps a leading colon from
                // producing an empty host.
                if (isReverseProxy)
                {
                    int colonIdx = custom.LastIndexOf(':');
                    if (colonIdx > 0 && int.TryParse(custom.Substring(colonIdx + 1), out _))
                    {
                        custom = custom.Substring(0, colonIdx);
                    }
                }

                return scheme + custom;
            }

            // "Discovering..." and "Unavailable" are status placeholders, not addresses, so either
            // one falls through to the local IP.
            string ip = NetworkDiscovery.PublicIp;
            if (!string.IsNullOrEmpty(ip) && ip != "Discovering..." && ip != "Unavailable")
            {
                return isReverseProxy ? $"{scheme}{ip}" : $"{scheme}{ip}:{port}";
            }

            // Falls back to the primary LAN IP when no public IP is known. The returned string
            // then has the same shape as the public-IP case.
            string localIp = NetworkDiscovery.PrimaryLocalIp;
            return isReverseProxy ? $"{scheme}{localIp}" : $"{scheme}{localIp}:{port}";
        }

        private void ToggleUseHttps()
        {
            var profile = ProfileManager.CurrentProfile;
            profile.UseHttps = !profile.UseHttps;
            ProfileManager.SaveProfile(profile);
            StateHasChanged();
        }

        private void ToggleUseReverseProxy()
        {
            var profile = ProfileManager.CurrentProfile;
            profile.UseReverseProxy = !profile.UseReverseProxy;
            ProfileManager.SaveProfile(profile);
            StateHasChanged();
        }

        private void OnCustomPublicUrlChanged(ChangeEventArgs e)
        {
            string url = e.Value?.ToString()?.Trim() ?? "";
            var profile = ProfileManager.CurrentProfile;
            profile.CustomPublicUrl = url;
            ProfileManager.SaveProfile(profile);
            StateHasChanged();
        }

        private void ClearCustomPublicUrl()
        {
            var profile = ProfileManager.CurrentProfile;
            profile.CustomPublicUrl = "";
            ProfileManager.SaveProfile(profile);
            StateHasChanged();
        }

        /// <summary>
        /// Copies through the desktop clipboard (System.Windows.Clipboard) rather than the browser.
        /// On success, target marks which copy button shows its "copied" state. Any clipboard
        /// failure is ignored, and the marker is not set.
        /// </summary>
        private void CopyUrl(string url, string target)
        {
            try
            {
                System.Windows.Clipboard.SetText(url);
                CopiedUrlTarget = target;
                // Clears the marker after 2000 ms on a pool thread and re-renders through
                // InvokeAsync. A second copy within that window is cleared by the first timer.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(2000);
                    CopiedUrlTarget = "";
                    await InvokeAsync(StateHasChanged);
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Trims whitespace and then slashes, so "/live/" is stored as "live". Empty or null input
        /// is stored as "stream", so the mount point is never blank.
        /// </summary>
        private void OnStreamMountPointChanged(ChangeEventArgs e)
        {
            string mount = e.Value?.ToString()?.Trim().Trim('/') ?? "";
            string sanitized = string.IsNullOrEmpty(mount) ? "stream" : mount;
            var profile = ProfileManager.CurrentProfile;
            profile.StreamMountPoint = sanitized;
            ProfileManager.SaveProfile(profile);
            StateHasChanged();
        }

        /// <summary>
        /// Preset values are stored as given, without the trimming or blank fallback that typed
        /// input gets.
        /// </summary>
        private void SetPresetMount(string mount)
        {
            var profile = ProfileManager.CurrentProfile;
            profile.StreamMountPoint = mount;
            ProfileManager.SaveProfile(profile);
            StateHasChanged();
        }

        private void ToggleRestrictToLocalNetwork()
        {
            var profile = ProfileManager.CurrentProfile;
            profile.RestrictToLocalNetwork = !profile.RestrictToLocalNetwork;
            ProfileManager.SaveProfile(profile);
            StateHasChanged();
        }

        private void ToggleNetworkAccess()
        {
            var profile = ProfileManager.CurrentProfile;
            profile.EnableNetworkAccess = !profile.EnableNetworkAccess;
            ProfileManager.SaveProfile(profile);
            StateHasChanged();
        }

        /// <summary>
        /// The new flag is saved before the network call, so the setting persists even if mapping
        /// or unmapping fails.
        /// </summary>
        private void ToggleUpnpPortForwarding()
        {
            var profile = ProfileManager.CurrentProfile;
            profile.EnableUpnpPortForwarding = !profile.EnableUpnpPortForwarding;
            ProfileManager.SaveProfile(profile);

            // The UPnP call runs on the thread pool so the click returns at once. It reads the
            // port when the task runs, not when it was clicked.
            if (profile.EnableUpnpPortForwarding)
            {
                _ = Task.Run(() => NetworkDiscovery.TryMapUpnpPort(ProfileManager.CurrentProfile.Port));
            }
            else
            {
                _ = Task.Run(() =>
                {
                    NetworkDiscovery.TryUnmapUpnpPort(ProfileManager.CurrentProfile.Port);
                });
            }

            StateHasChanged();
        }

        /// <summary>
        /// With UseShellExecute, the operating system opens the URL with its default handler. Blank
        /// URLs and launch failures are ignored without notice.
        /// </summary>
        private void OpenInBrowser(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Refreshes the public IP first, then repeats the UPnP mapping if it is enabled, so the
        /// mapping is renewed along with the address. The page re-renders through InvokeAsync
        /// because this runs off the dispatcher.
        /// </summary>
        private void RefreshNetworkStatus()
        {
            _ = Task.Run(async () =>
            {
                await NetworkDiscovery.RefreshPublicIpAsync();
                if (ProfileManager.CurrentProfile.EnableUpnpPortForwarding)
                {
                    NetworkDiscovery.TryMapUpnpPort(ProfileManager.CurrentProfile.Port);
                }
                await InvokeAsync(StateHasChanged);
            });
        }

        /// <summary>
        /// Copies through the browser clipboard API via JS interop. The "copied" flag shows at once
        /// and resets after 2000 ms. If the JS call throws, the flag is never set.
        /// </summary>
        private async Task CopyWingetCommand()
        {
            try
            {
                await JSRuntime.InvokeVoidAsync("navigator.clipboard.writeText", FFmpegService.GetWingetCommand());
                CopiedWinget = true;
                StateHasChanged();
                // The continuation runs off the dispatcher, so the reset re-renders through
                // InvokeAsync.
                _ = Task.Delay(2000).ContinueWith(_ =>
                {
                    CopiedWinget = false;
                    InvokeAsync(StateHasChanged);
                });
            }
            catch
            {
            }
        }

        private void LaunchPowerShellWinget()
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"-NoExit -Command \"Write-Host 'Installing FFmpeg for Elnotia...' -ForegroundColor Cyan; {FFmpegService.GetWingetCommand()}\"",
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// On success the message shows, and the modal closes and clears it 1800 ms later. On
        /// failure the modal stays open with the not-found message, so the user can install and
        /// check again.
        /// </summary>
        private void CheckFFmpegStatus()
        {
            if (FFmpegService.CheckInstallation())
            {
                FFmpegCheckResult = "✓ FFmpeg successfully detected! Streaming encoders are ready.";
                StateHasChanged();
                // Both the modal flag and the message change inside InvokeAsync, so the closing
                // render sees them together.
                _ = Task.Delay(1800).ContinueWith(_ =>
                {
                    InvokeAsync(() =>
                    {
                        ShowFFmpegModal = false;
                        FFmpegCheckResult = null;
                        StateHasChanged();
                    });
                });
            }
            else
            {
                FFmpegCheckResult = "✕ FFmpeg still not found. If you just installed it, you may need to wait for the installer to finish.";
                StateHasChanged();
            }
        }

        /// <summary>
        /// The folder is created if missing, then opened in the system file browser. Any failure is
        /// ignored.
        /// </summary>
        private void OpenAssetsDirectory()
        {
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".elnotia", "assets");
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            }
            catch { }
        }

        private void TogglePlugin(string id)
        {
            PluginLoader.TogglePlugin(id);
        }

        private void ReloadPlugins()
        {
            PluginLoader.ReloadPlugins();
        }

        private void OpenPluginsFolder()
        {
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".elnotia", "plugins");
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>
        /// InvokeAsync routes the re-render through the component's dispatcher, which is required
        /// when the event is raised from another thread.
        /// </summary>
        private void OnPluginsChanged(object? sender, EventArgs e)
        {
            _ = InvokeAsync(StateHasChanged);
        }

        private void OnQueueChanged(object? sender, EventArgs e)
        {
            InvokeAsync(StateHasChanged);
        }

        private void RemoveSongRequest(string id)
        {
            ActiveRequestController.RemoveRequest(id);
        }

        private void ClearSongRequests()
        {
            ActiveRequestController.ClearQueue();
        }

        private void MoveSongRequestUp(string id)
        {
            ActiveRequestController.MoveUp(id);
        }

        private void MoveSongRequestDown(string id)
        {
            ActiveRequestController.MoveDown(id);
        }

        /// <summary>
        /// The station config holds the flag. The request controller and the profile are then set
        /// from it, so all three match. The branding broadcast goes out after the save.
        /// </summary>
        private void ToggleSongRequestsEnabled()
        {
            ActiveStationConfig.EnableSongRequests = !ActiveStationConfig.EnableSongRequests;
            ActiveRequestController.IsEnabled = ActiveStationConfig.EnableSongRequests;
            ProfileManager.CurrentProfile.EnableSongRequests = ActiveStationConfig.EnableSongRequests;
            ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
            StreamServer.BroadcastBrandingUpdate();
            StateHasChanged();
        }

        /// <summary>
        /// Each plugin's settings come from its own JSON file. A missing or unreadable file leaves
        /// that plugin with a fresh default instance and does not affect the others.
        /// </summary>
        private void LoadAllPluginConfigs()
        {
            _twitchConfig = LoadPluginConfig("twitch_config.json", new TwitchPluginConfig());
            _discordConfig = LoadPluginConfig("discord_config.json", new DiscordPluginConfig());
            _jingleConfig = LoadPluginConfig("jingle_config.json", new JinglePluginConfig());
            _lastFmConfig = LoadPluginConfig("lastfm_config.json", new LastFmPluginConfig());
            _midiConfig = LoadPluginConfig("midi_config.json", new MidiPluginConfig());
            _archiverConfig = LoadPluginConfig("archiver_config.json", new ArchiverPluginConfig());
            _streamDeckConfig = LoadPluginConfig("streamdeck_config.json", new StreamDeckPluginConfig());
        }

        private string GetPluginConfigPath(string fileName)
        {
            // Plugin config files live beside the plugins in ~/.elnotia/plugins. The folder is
            // created on first use.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".elnotia", "plugins");
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            return Path.Combine(dir, fileName);
        }

        /// <summary>
        /// Returns fallback when the file is missing, when the JSON deserializes to null (such as
        /// the literal null), or when anything throws, including folder creation in
        /// GetPluginConfigPath. Errors are not reported.
        /// </summary>
        private T LoadPluginConfig<T>(string fileName, T fallback) where T : new()
        {
            try
            {
                string path = GetPluginConfigPath(fileName);
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path);
                    // Property names match case-insensitively, so files edited by hand with
                    // different casing still load.
                    var config = JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    return config ?? fallback;
                }
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Uses the same path helper as loading, so saved files are found again by
        /// LoadPluginConfig.
        /// </summary>
        private void SavePluginConfigFile<T>(string fileName, T config)
        {
            try
            {
                string path = GetPluginConfigPath(fileName);
                // The file is written indented so it stays editable by hand. A failed save leaves
                // the previous file in place and is logged.
                string json = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(path, json);
            }
            catch (Exception ex) { Console.WriteLine($"[Dashboard] Error saving {fileName}: {ex.Message}"); }
        }

        private void SaveTwitchConfig()
        {
            SavePluginConfigFile("twitch_config.json", _twitchConfig);
        }

        private void SaveDiscordConfig()
        {
            SavePluginConfigFile("discord_config.json", _discordConfig);
        }

        /// <summary>
        /// Does nothing without a webhook URL. Posts a JSON body with a content field and a
        /// 5-second timeout. The response status is not checked and exceptions are ignored, so the
        /// UI gets no result either way.
        /// </summary>
        private async Task TestDiscordWebhook()
        {
            if (string.IsNullOrWhiteSpace(_discordConfig.WebhookUrl)) return;
            try
            {
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                var payload = JsonSerializer.Serialize(new { content = "📻 **Elnotia Studio Test** - Discord Notifier is successfully connected!" });
                using var content = new System.Net.Http.StringContent(payload, System.Text.Encoding.UTF8, "application/json");
                await http.PostAsync(_discordConfig.WebhookUrl, content);
            }
            catch { }
        }

        private void SaveLastFmConfig()
        {
            SavePluginConfigFile("lastfm_config.json", _lastFmConfig);
        }

        private void SaveJingleConfig()
        {
            SavePluginConfigFile("jingle_config.json", _jingleConfig);
        }

        private void TriggerJingle(string name)
        {
            // A name without a folder is looked up in the jingles folder.
            var pcm = LoadWavToPcm16Stereo44100(Path.Combine(_jingleConfig.JinglesFolder, name));
            // A null or empty PCM result is treated as unreadable and only logged. Nothing is sent
            // to the mixer.
            if (pcm != null && pcm.Length > 0) ActiveMixer.PlaySoundEffect(pcm);
            else Console.WriteLine($"[Dashboard] Jingle '{name}' is not a WAV file that can be read");
        }

        private void SaveMidiConfig()
        {
            SavePluginConfigFile("midi_config.json", _midiConfig);
        }

        private void SaveArchiverConfig()
        {
            SavePluginConfigFile("archiver_config.json", _archiverConfig);
        }

        private void OpenRecordingsFolder()
        {
            try
            {
                string userProfileDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // A blank output folder falls back to ~/.elnotia/recordings. Whichever folder is
                // used is created before it is opened.
                string folder = string.IsNullOrWhiteSpace(_archiverConfig.OutputFolder)
                    ? Path.Combine(userProfileDir, ".elnotia", "recordings")
                    : _archiverConfig.OutputFolder;

                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);

                Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
            }
            catch { }
        }

        private void SaveStreamDeckConfig()
        {
            SavePluginConfigFile("streamdeck_config.json", _streamDeckConfig);
        }

        /// <summary>
        /// Copies the path only. It does not create the obs folder or the lyrics file.
        /// </summary>
        private async Task CopyLyricsObsPath()
        {
            string userProfileDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string path = Path.Combine(userProfileDir, ".elnotia", "obs", "lyrics.txt");
            await JSRuntime.InvokeVoidAsync("navigator.clipboard.writeText", path);
        }

        private void OpenObsFolder()
        {
            try
            {
                string userProfileDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string path = Path.Combine(userProfileDir, ".elnotia", "obs");
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>
        /// Always builds a localhost URL on the profile port, not the public base URL, so the
        /// overlay link is meant for a browser source on this machine.
        /// </summary>
        private async Task CopyObsOverlayUrl()
        {
            string url = $"http://localhost:{ProfileManager.CurrentProfile.Port}/overlay";
            await JSRuntime.InvokeVoidAsync("navigator.clipboard.writeText", url);
        }

        /// <summary>
        /// Writes the whole log to broadcast_history.csv, replacing any earlier export, then opens
        /// the containing folder. Any failure, including a missing .elnotia folder, is ignored.
        /// </summary>
        private void ExportTrackLogCsv()
        {
            try
            {
                string userProfileDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string path = Path.Combine(userProfileDir, ".elnotia", "broadcast_history.csv");
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("Timestamp,Title,Artist");
                foreach (var t in _broadcastTrackLog)
                {
                    // Every field is quoted, and inner quotes are doubled per CSV convention. For
                    // example, a title He said "Hi" is written as "He said ""Hi""". Timestamps use
                    // a fixed 24-hour format.
                    sb.AppendLine($"\"{t.Timestamp:yyyy-MM-dd HH:mm:ss}\",\"{t.Title.Replace("\"", "\"\"")}\",\"{t.Artist.Replace("\"", "\"\"")}\"");
                }
                File.WriteAllText(path, sb.ToString());
                Process.Start(new ProcessStartInfo { FileName = Path.GetDirectoryName(path), UseShellExecute = true });
            }
            catch { }
        }

        private void ClearTrackLog()
        {
            _broadcastTrackLog.Clear();
        }

        /// <summary>
        /// A null saved EQ leaves the mixer's current values unchanged. Scalar settings are copied
        /// one by one.
        /// </summary>
        private void SyncDjEqFromProfile()
        {
            var p = ProfileManager.CurrentProfile.DjEq;
            if (p == null) return;
            var dj = ActiveMixer.DjEq;
            dj.MusicTrimDb = p.MusicTrimDb;
            dj.MusicPan = p.MusicPan;
            dj.MusicStereoWidth = p.MusicStereoWidth;
            dj.MusicMuted = p.MusicMuted;
            dj.MicGainDb = p.MicGainDb;
            dj.MicPan = p.MicPan;
            dj.MicLowCut = p.MicLowCut;
            dj.LowGainDb = p.LowGainDb;
            dj.MidGainDb = p.MidGainDb;
            dj.HighGainDb = p.HighGainDb;
            dj.LowKill = p.LowKill;
            dj.MidKill = p.MidKill;
            dj.HighKill = p.HighKill;
            dj.ColorFilterKnob = p.ColorFilterKnob;
            dj.Is10BandMode = p.Is10BandMode;
            dj.MasterGainDb = p.MasterGainDb;
            dj.MasterBalance = p.MasterBalance;
            dj.SoftLimiterEnabled = p.SoftLimiterEnabled;
            dj.EqBypass = p.EqBypass;
            // The 10 bands are copied only when the saved array has at least 10 entries. A shorter
            // array keeps the mixer's current bands.
            if (p.Bands10Db != null && p.Bands10Db.Length >= 10)
            {
                Array.Copy(p.Bands10Db, dj.Bands10Db, 10);
            }
            // Runs once after all values are in place, so the filters are rebuilt from the
            // complete new settings.
            dj.RecalculateFilters();
        }

        /// <summary>
        /// Copies every live mixer value into the profile and writes the whole profile to disk. It
        /// is called after each control change, so a slider drag saves on each reported value.
        /// </summary>
        private void SaveDjEqToProfile()
        {
            var dj = ActiveMixer.DjEq;
            // Creates the saved EQ block on first use, so saving works on profiles that never had
            // one.
            var p = ProfileManager.CurrentProfile.DjEq ??= new Elnotia.Configuration.DjEqSettings();
            p.MusicTrimDb = dj.MusicTrimDb;
            p.MusicPan = dj.MusicPan;
            p.MusicStereoWidth = dj.MusicStereoWidth;
            p.MusicMuted = dj.MusicMuted;
            p.MicGainDb = dj.MicGainDb;
            p.MicPan = dj.MicPan;
            p.MicLowCut = dj.MicLowCut;
            p.LowGainDb = dj.LowGainDb;
            p.MidGainDb = dj.MidGainDb;
            p.HighGainDb = dj.HighGainDb;
            p.LowKill = dj.LowKill;
            p.MidKill = dj.MidKill;
            p.HighKill = dj.HighKill;
            p.ColorFilterKnob = dj.ColorFilterKnob;
            p.Is10BandMode = dj.Is10BandMode;
            p.MasterGainDb = dj.MasterGainDb;
            p.MasterBalance = dj.MasterBalance;
            p.SoftLimiterEnabled = dj.SoftLimiterEnabled;
            p.EqBypass = dj.EqBypass;
            // Makes sure the saved array can hold 10 bands before copying into it. An array with
            // fewer entries is replaced.
            if (p.Bands10Db == null || p.Bands10Db.Length < 10)
                p.Bands10Db = new float[10];
            Array.Copy(dj.Bands10Db, p.Bands10Db, 10);
            ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
        }

        private void SetDjEqMode(bool is10Band)
        {
            ActiveMixer.DjEq.Is10BandMode = is10Band;
            ActiveMixer.DjEq.RecalculateFilters();
            SaveDjEqToProfile();
        }

        /// <summary>
        /// Unknown preset names are ignored. The preset's ActivePreset name is recorded only when
        /// the profile already has an EQ block.
        /// </summary>
        private void SetDjEqPreset(string presetName)
        {
            if (!DjEqPresets.TryGetValue(presetName, out var p)) return;
            if (ProfileManager.CurrentProfile.DjEq != null)
                ProfileManager.CurrentProfile.DjEq.ActivePreset = presetName;

            ActiveMixer.DjEq.LowGainDb = p.Low;
            ActiveMixer.DjEq.MidGainDb = p.Mid;
            ActiveMixer.DjEq.HighGainDb = p.High;
            ActiveMixer.DjEq.LowKill = false;
            ActiveMixer.DjEq.MidKill = false;
            ActiveMixer.DjEq.HighKill = false;
            // Applying a preset clears all three kills and centres the colour filter, so the
            // preset's gains are what take effect.
            ActiveMixer.DjEq.ColorFilterKnob = 0.0f;

            Array.Copy(p.Bands10Db, ActiveMixer.DjEq.Bands10Db, 10);
            ActiveMixer.DjEq.RecalculateFilters();
            SaveDjEqToProfile();
        }

        private void ToggleDjLowKill()
        {
            ActiveMixer.DjEq.LowKill = !ActiveMixer.DjEq.LowKill;
            ActiveMixer.DjEq.RecalculateFilters();
            SaveDjEqToProfile();
        }

        private void ToggleDjMidKill()
        {
            ActiveMixer.DjEq.MidKill = !ActiveMixer.DjEq.MidKill;
            ActiveMixer.DjEq.RecalculateFilters();
            SaveDjEqToProfile();
        }

        private void ToggleDjHighKill()
        {
            ActiveMixer.DjEq.HighKill = !ActiveMixer.DjEq.HighKill;
            ActiveMixer.DjEq.RecalculateFilters();
            SaveDjEqToProfile();
        }

        private void ResetDjColorFilter()
        {
            ActiveMixer.DjEq.ColorFilterKnob = 0.0f;
            ActiveMixer.DjEq.RecalculateFilters();
            SaveDjEqToProfile();
        }

        /// <summary>
        /// Unlike the kill and filter toggles, this one does not call RecalculateFilters before
        /// saving. The soft limiter, mute, pan, width, balance and gain handlers below don't call
        /// it either.
        /// </summary>
        private void ToggleDjEqBypass()
        {
            ActiveMixer.DjEq.EqBypass = !ActiveMixer.DjEq.EqBypass;
            SaveDjEqToProfile();
        }

        private void ToggleDjSoftLimiter()
        {
            ActiveMixer.DjEq.SoftLimiterEnabled = !ActiveMixer.DjEq.SoftLimiterEnabled;
            SaveDjEqToProfile();
        }

        private void ToggleDjMusicMute()
        {
            ActiveMixer.DjEq.MusicMuted = !ActiveMixer.DjEq.MusicMuted;
            SaveDjEqToProfile();
        }

        private void ToggleDjMicLowCut()
        {
            ActiveMixer.DjEq.MicLowCut = !ActiveMixer.DjEq.MicLowCut;
            ActiveMixer.DjEq.RecalculateFilters();
            SaveDjEqToProfile();
        }

        private void ResetDjPan()
        {
            ActiveMixer.DjEq.MusicPan = 0.0f;
            SaveDjEqToProfile();
        }

        private void ResetDjStereoWidth()
        {
            ActiveMixer.DjEq.MusicStereoWidth = 1.0f;
            SaveDjEqToProfile();
        }

        private void ResetDjMasterBalance()
        {
            ActiveMixer.DjEq.MasterBalance = 0.0f;
            SaveDjEqToProfile();
        }

        private void OnMusicTrimChanged(float trimDb)
        {
            ActiveMixer.DjEq.MusicTrimDb = trimDb;
            SaveDjEqToProfile();
        }

        private void OnMusicPanChanged(float pan)
        {
            ActiveMixer.DjEq.MusicPan = pan;
            SaveDjEqToProfile();
        }

        private void OnMusicWidthChanged(float width)
        {
            ActiveMixer.DjEq.MusicStereoWidth = width;
            SaveDjEqToProfile();
        }

        private void OnMicGainChanged(float gainDb)
        {
            ActiveMixer.DjEq.MicGainDb = gainDb;
            SaveDjEqToProfile();
        }

        private void OnMicPanChanged(float pan)
        {
            ActiveMixer.DjEq.MicPan = pan;
            SaveDjEqToProfile();
        }

        /// <summary>
        /// Moving a band's gain knob also clears that band's kill flag, so the knob takes the band
        /// out of the killed state. The same holds for the mid and low handlers below.
        /// </summary>
        private void OnHighGainChanged(float gainDb)
        {
            ActiveMixer.DjEq.HighGainDb = gainDb;
            ActiveMixer.DjEq.HighKill = false;
            ActiveMixer.DjEq.RecalculateFilters();
            SaveDjEqToProfile();
        }

        private void OnMidGainChanged(float gainDb)
        {
            ActiveMixer.DjEq.MidGainDb = gainDb;
            ActiveMixer.DjEq.MidKill = false;
            ActiveMixer.DjEq.RecalculateFilters();
            SaveDjEqToProfile();
        }

        private void OnLowGainChanged(float gainDb)
        {
            ActiveMixer.DjEq.LowGainDb = gainDb;
            ActiveMixer.DjEq.LowKill = false;
            ActiveMixer.DjEq.RecalculateFilters();
            SaveDjEqToProfile();
        }

        private void OnColorFilterChanged(float knob)
        {
            ActiveMixer.DjEq.ColorFilterKnob = knob;
            ActiveMixer.DjEq.RecalculateFilters();
            SaveDjEqToProfile();
        }

        /// <summary>
        /// An index outside 0..9 is ignored completely: nothing is changed, recalculated or saved.
        /// </summary>
        private void OnBand10Changed(int bandIndex, float gainDb)
        {
            if (bandIndex >= 0 && bandIndex < 10)
            {
                ActiveMixer.DjEq.Bands10Db[bandIndex] = gainDb;
                ActiveMixer.DjEq.RecalculateFilters();
                SaveDjEqToProfile();
            }
        }

        private void OnMasterGainChanged(float gainDb)
        {
            ActiveMixer.DjEq.MasterGainDb = gainDb;
            SaveDjEqToProfile();
        }

        private void OnMasterBalanceChanged(float balance)
        {
            ActiveMixer.DjEq.MasterBalance = balance;
            SaveDjEqToProfile();
        }

        /// <summary>
        /// Samples the mixer's response curve at 48 points and builds SVG path data for a 460 by 70
        /// view box. Numbers use invariant formatting, so the decimal separator is always a dot.
        /// </summary>
        private string GetDjSvgPath()
        {
            var curve = ActiveMixer.DjEq.CalculateResponseCurve(48);
            var path = new System.Text.StringBuilder();
            for (int i = 0; i < curve.Length; i++)
            {
                // Spreads the points evenly across the width: i = 0 gives x = 0 and the last point
                // (i = 47) gives x = 460.
                float x = (float)i / (curve.Length - 1) * 460f;
                // Maps curve values to height with 0 at y = 35 and 25 pixels per 12 units upward.
                // A value of 12 gives y = 10 and -12 gives y = 60.
                float y = 35f - (curve[i] / 12.0f) * 25f;
                // Keeps the line inside the box. Values above about 14.9 sit at y = 4 and values
                // below about -14.9 sit at y = 66.
                y = Math.Clamp(y, 4f, 66f);
                if (i == 0)
                    path.Append(FormattableString.Invariant($"M {x:F1} {y:F1}"));
                else
                    path.Append(FormattableString.Invariant($" L {x:F1} {y:F1}"));
            }
            return path.ToString();
        }

        private string GetDjSvgAreaPath()
        {
            // Closes the curve down to the baseline at y = 70, below the lowest clamped point, and
            // back to x = 0, giving a fillable area under the line.
            return GetDjSvgPath() + " L 460 70 L 0 70 Z";
        }
    }
}
