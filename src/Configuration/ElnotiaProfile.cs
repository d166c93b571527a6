/*
 * Holds settings and defaults only, with no logic. Several fields (format, bitrate, mount, chat,
 * branding) also exist on each StationConfig, so the profile keeps a top-level set and a copy per
 * station. ProfileManager.CreateDefault copies only StationName and GenreTag into the first
 * station.
 */
namespace Elnotia.Configuration;

/// <summary>
/// One stream profile: the console layout, the encoder and network settings, the website branding
/// and the stations. Stored as JSON by ProfileManager; a key missing from the file keeps the default
/// below.
/// </summary>
public class ElnotiaProfile
{
    /// <summary>
    /// Replaced by the file name when a profile is loaded, so the stored value matters only on
    /// import, on duplication and when saving to a new file.
    /// </summary>
    public string ProfileName { get; set; } = "";

    // Encoder and server
    public string AudioFormat { get; set; } = "Mp3";
    public int Bitrate { get; set; } = 128;
    public int Port { get; set; } = 8080;
    public string StreamMountPoint { get; set; } = "stream";
    public bool BroadcastOnOpen { get; set; }
    public CloseToTrayMode CloseMode { get; set; } = CloseToTrayMode.Ask;
    public int UiScalePercentage { get; set; } = 100;

    // Network access
    public bool EnableNetworkAccess { get; set; } = true;
    public bool RestrictToLocalNetwork { get; set; }
    public bool EnableUpnpPortForwarding { get; set; }
    public bool UseHttps { get; set; }
    public bool UseReverseProxy { get; set; }
    public string CustomPublicUrl { get; set; } = "";

    // Audio sources
    public string CaptureDeviceId { get; set; } = "";
    public string CaptureDeviceName { get; set; } = "";
    /// <summary>
    /// In ProcessLoopbackCapture a process id of 0 selects device loopback instead of a single
    /// process.
    /// </summary>
    public int TargetProcessId { get; set; }
    public string TargetProcessName { get; set; } = "";
    public int AppStreamVolume { get; set; } = 100;
    public bool AutoTakeoverLocalPlayback { get; set; }
    public bool MuteAppLocally { get; set; }
    public string SelectedMicrophoneId { get; set; } = "";
    public string SelectedMicrophoneName { get; set; } = "";
    public string SelectedVoiceEffect { get; set; } = "";
    public string MicControlMode { get; set; } = "";
    public bool MicMonitoring { get; set; }
    public DjEqSettings DjEq { get; set; } = new();

    // Console layout (the same cards and titles as Dashboard.ResetLayoutToDefault)
    public int ColumnCount { get; set; } = 3;
    public string ColumnLayoutMode { get; set; } = "Studio";
    public int CustomLeftWidth { get; set; } = 320;
    public int CustomRightWidth { get; set; } = 340;
    public List<string> ColumnNames { get; set; } = new() { "Left Column", "Center Stage", "Right Console" };
    /// <summary>
    /// System.Text.Json replaces these lists with the ones from the file, so a key saved as an
    /// empty list stays empty and does not return to these defaults.
    /// </summary>
    public List<string> LeftColumnCards { get; set; } = new() { "card-audio-routing", "card-dj-eq", "card-network-access", "card-web-branding" };
    public List<string> CenterColumnCards { get; set; } = new() { "card-vu-talk", "card-voice-fx", "card-queue", "card-chat" };
    public List<string> RightColumnCards { get; set; } = new() { "card-encoding", "card-media-player", "card-soundboard" };
    /// <summary>
    /// The same three default columns as the left, center and right lists above, stored as one list
    /// per column; the two shapes start out equal.
    /// </summary>
    public List<List<string>> MultiColumnCards { get; set; } = new()
    {
        new() { "card-audio-routing", "card-dj-eq", "card-network-access", "card-web-branding" },
        new() { "card-vu-talk", "card-voice-fx", "card-queue", "card-chat" },
        new() { "card-encoding", "card-media-player", "card-soundboard" }
    };
    public List<string> CollapsedCards { get; set; } = new();

    // Website branding
    public string StationName { get; set; } = "Elnotia Radio";
    public string StationTagline { get; set; } = "";
    public string PageTitle { get; set; } = "";
    public string ShowTitle { get; set; } = "";
    public string HostName { get; set; } = "";
    public string GenreTag { get; set; } = "Variety";
    public string WebTheme { get; set; } = "midnight";
    public string AccentColor { get; set; } = "#00d2ff";
    public bool SyncConsoleThemeWithWeb { get; set; }
    public bool EnableDynamicBackdrop { get; set; }
    public string NavLinks { get; set; } = "";
    public List<WebNavLink> CustomNavLinks { get; set; } = new();
    public string DefaultVisualizerMode { get; set; } = "bars";
    /// <summary>
    /// The one built-in reactor; its Id matches the DefaultVisualizerMode "bars".
    /// </summary>
    public List<VisualizerReactorConfig> VisualizerReactors { get; set; } = new()
    {
        new() { Id = "bars", Label = "Bars", Emoji = "📊", BaseMode = "bars", IsEnabled = true, IsDefault = true, IsBuiltin = true }
    };

    // Listener features
    public bool EnableChat { get; set; } = true;
    public bool EnableSongRequests { get; set; } = true;
    public bool EnableSongHistory { get; set; } = true;
    public int SongHistoryLimit { get; set; } = 20;
    /// <summary>
    /// This passcode is written into every new profile's JSON until it is changed.
    /// </summary>
    public string GreenRoomPasscode { get; set; } = "party4242";
    public List<string> NicknameBlacklist { get; set; } = new();
    public List<BannedChatUser> BannedUsers { get; set; } = new();
    public List<CustomSoundItem> CustomSounds { get; set; } = new();
    public RotationRules RotationRules { get; set; } = new();

    // Stations
    public List<StationConfig> Stations { get; set; } = new();
    /// <summary>
    /// Holds a StationConfig.Id; CreateDefault points it at the station it creates.
    /// </summary>
    public string ActiveStationId { get; set; } = "";
}
