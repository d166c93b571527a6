/*
 * Declares the Dashboard component's injected services, its page state, a set of small nested
 * model classes and three lookup tables. The [Inject] properties are assigned by the Blazor
 * renderer after the component is constructed and before its lifecycle methods run, so they hold
 * default! (null) at construction time and cannot be read from field initializers or a
 * constructor. Every other field is an instance field with an initializer, so each new Dashboard
 * starts from the same defaults: empty collections and strings, preset numbers, a fixed card-title
 * map, four seed playlist rows and a table of EQ presets. The nested classes are plain property
 * bags whose initializers supply their defaults.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Elnotia.Audio;
using Elnotia.Encoding;
using Elnotia.Server;
using Elnotia.Windows;
using Elnotia.Configuration;
using Elnotia.Metadata;
using Elnotia.Plugins;

namespace Elnotia.UI.Pages
{
    public partial class Dashboard : ComponentBase, IDisposable
    {
        /// <summary>
        /// The default! initializers only silence nullable warnings; the renderer fills these from
        /// the dependency injection container, and a service with no registration makes component
        /// creation throw rather than leaving the property null. Properties typed as concrete
        /// classes, like this one, need that exact class registered, not just an interface.
        /// </summary>
        [Inject] private DualDeckMixerService DualDeck { get; set; } = default!;
        [Inject] private IFFmpegService FFmpegService { get; set; } = default!;
        [Inject] private ISongHistoryService HistoryService { get; set; } = default!;
        [Inject] private ISongReactionService ReactionService { get; set; } = default!;
        [Inject] private ILiveChatService ChatService { get; set; } = default!;
        [Inject] private IThemeService ThemeService { get; set; } = default!;
        [Inject] private VirtualAudioDeviceService VirtualDeviceService { get; set; } = default!;
        [Inject] private INetworkDiscoveryService NetworkDiscovery { get; set; } = default!;
        [Inject] private LocalAudioRoutingService LocalAudioRouting { get; set; } = default!;
        [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
        [Inject] private PluginLoader PluginLoader { get; set; } = default!;
        [Inject] private IMetadataService MetadataService { get; set; } = default!;
        [Inject] private SongRequestController RequestController { get; set; } = default!;
        [Inject] private VoiceEffectLoader EffectLoader { get; set; } = default!;
        [Inject] private AudioDuckingMixer Mixer { get; set; } = default!;
        [Inject] private MicrophoneCaptureService MicService { get; set; } = default!;
        [Inject] private MultiFormatTranscoder Transcoder { get; set; } = default!;
        [Inject] private ProcessLoopbackCapture Capture { get; set; } = default!;
        [Inject] private BroadcastHub Hub { get; set; } = default!;
        [Inject] private HttpStreamServer StreamServer { get; set; } = default!;
        [Inject] private IProfileManager ProfileManager { get; set; } = default!;

        /// <summary>
        /// Each inner list holds one column's strings; the outer list starts with no columns, so
        /// any index into it has to be checked against Count first.
        /// </summary>
        private List<List<string>> ConsoleColumns = new();

        /// <summary>
        /// Nothing in these declarations ties this list's length to ConsoleColumns, so code pairing
        /// the two by index cannot assume equal counts.
        /// </summary>
        private List<string> ColumnNames = new();
        /// <summary>
        /// -1 lies outside every valid list index, so it cannot be mistaken for a real column; any
        /// non-negative value has to be below the column count before it is used as an index.
        /// </summary>
        private int _editingColumnIndex = -1;
        /// <summary>
        /// readonly fixes only the reference, created once per instance; the list contents can
        /// still be changed.
        /// </summary>
        private readonly List<string> _fallbackEmpty = new();

        /// <summary>
        /// Set semantics: adding an id already present is a no-op, and Contains is constant time on
        /// average.
        /// </summary>
        private HashSet<string> CollapsedCards = new();

        /// <summary>
        /// Maps 38 card ids to display titles; the collection initializer calls Add, so a duplicate
        /// key here would throw when the component is constructed. Reading an unknown id with the
        /// indexer throws KeyNotFoundException, while TryGetValue returns false instead, and
        /// Dictionary enumeration order is not guaranteed to match the order written here.
        /// </summary>
        private readonly Dictionary<string, string> AllAvailableCards = new()
        {
            { "card-audio-routing", "Multi-Input Audio Mixer" },
            { "card-audio-processor", "FM Broadcast Processor & Mastering" },
            { "card-ai-dj", "AI Station Co-Host & Voice Tracker" },
            { "card-dj-eq", "Pro DJ Mixer & 10-Band EQ" },
            { "card-network-access", "Network & Internet Broadcasting" },
            { "card-station-manager", "Multi-Station Network & Channels" },
            { "card-station-settings", "Station Audio & Encoder Settings" },
            { "card-console-player", "Console Player & Transport" },
            { "card-playlist-manager", "Music Library & Playlist Manager" },
            { "card-playlist", "Playlist & Tracks (Legacy)" },
            { "card-vu-talk", "Master VU & Microphone" },
            { "card-voice-fx", "Phone-In Line & Voice FX" },
            { "card-queue", "Song Requests Queue" },
            { "card-chat", "Live Station Chat" },
            { "card-encoding", "Encoding & Broadcast" },
            { "card-media-player", "Media Player" },
            { "card-soundboard", "Soundboard" },
            { "card-polls", "DJ Live Polls & Battles" },
            { "card-web-branding", "Website Branding & Links" },
            { "card-plugins", "Plugins & Extensions" },
            { "card-plugin-lyrics", "Synchronized Lyrics Ticker" },
            { "card-plugin-twitch", "Twitch Chat Bot" },
            { "card-plugin-discord", "Discord Notifier" },
            { "card-plugin-lastfm", "Last.fm Scrobbler" },
            { "card-plugin-obs", "OBS Stream Overlay" },
            { "card-plugin-jingle", "Jingles & Sweepers" },
            { "card-plugin-midi", "MIDI Controller" },
            { "card-plugin-archiver", "Stream Archiver" },
            { "card-plugin-logger", "Broadcast Track Logger" },
            { "card-plugin-streamdeck", "Stream Deck Companion" },
            { "card-dual-deck", "Dual Decks & Crossfader" },
            { "card-event-scheduler", "Automated Show Clock & Scheduler" },
            { "card-voice-tracking", "Voice-Tracking Transition Recorder" },
            { "card-multi-encoder", "Multi-Encoder & Relay Rack" },
            { "card-listener-inspector", "Live Listener Connections & IP Inspector" },
            { "card-silence-recovery", "Dead-Air Auto-Recovery & Alarm" },
            { "card-rotation-rules", "Music Rotation Rules & Category Bins" },
            { "card-stream-relay", "Stream Relaying & Multi-DJ Party Hub" }
        };

        private string AdminSettingsInitialTab = "general";
        private string ProfileModalMessage = "";
        private string NewProfileNameInput = "";
        private List<string> AvailableProfileNames = new();

        private string CopiedUrlTarget = "";
        private string SelectedProcessDisplayName = "";
        private string SelectedDeviceId = "";
        /// <summary>
        /// Array.Empty returns a shared zero-length array, so these sequences are non-null and
        /// enumerate to nothing until real data is assigned.
        /// </summary>
        private IEnumerable<WindowInfo> Windows = Array.Empty<WindowInfo>();
        private IEnumerable<MicrophoneDevice> Devices = Array.Empty<MicrophoneDevice>();
        private List<(string id, string name)> RenderDevices = new();
        /// <summary>
        /// Created with the instance and never reassigned, so one enumerator lives as long as the
        /// component.
        /// </summary>
        private readonly WindowEnumerator _enumerator = new();

        /// <summary>
        /// Plain ints with defaults 128 and 8080; nothing here constrains them, and a TCP port
        /// number must lie between 0 and 65535.
        /// </summary>
        private int CustomBitrateInput = 128;
        private int CustomPortInput = 8080;
        private string PortChangeStatusMessage = "";

        private string NewCustomSoundName = "";
        private string NewCustomSoundPath = "";

        private string CurrentTrackTitle = "Awaiting Audio Source...";
        private string CurrentTrackArtist = "Elnotia Broadcast";
        private string CurrentTrackExtra = "Live System Audio";
        private TimeSpan CurrentTrackDuration = TimeSpan.Zero;
        private TimeSpan CurrentTrackPosition = TimeSpan.Zero;
        /// <summary>
        /// Stored as a UTC instant; subtracting it from DateTimeOffset.UtcNow gives the time since
        /// it was set, e.g. a position of 1:00 recorded 2.5 s ago plus that gap is 1:02.5.
        /// </summary>
        private DateTimeOffset LastPositionUpdate = DateTimeOffset.UtcNow;

        /// <summary>
        /// Duration is text in the seed rows' "mm:ss" shape, not a TimeSpan, so any arithmetic on
        /// it needs parsing first.
        /// </summary>
        private class PlaylistItem
        {
            public int Number { get; set; }
            public string Title { get; set; } = "";
            public string Artist { get; set; } = "";
            public string Duration { get; set; } = "";
            public bool IsPlaying { get; set; }
        }

        /// <summary>
        /// ToString("N") renders the Guid as 32 hex digits with no hyphens, so each new instance
        /// gets a distinct Id unless the property is overwritten.
        /// </summary>
        public class CustomLinerPrompt
        {
            public string Id { get; set; } = Guid.NewGuid().ToString("N");
            public string Name { get; set; } = "";
            public string Template { get; set; } = "";
        }

        /// <summary>
        /// Four seed rows numbered 1 to 4, with only the first marked IsPlaying; Number is stored
        /// rather than derived from list position, so inserting or removing rows leaves the
        /// existing numbers unchanged.
        /// </summary>
        private List<PlaylistItem> PlaylistTracks = new()
        {
            new PlaylistItem { Number = 1, Title = "Contimwield", Artist = "Klin Spare", Duration = "11:00", IsPlaying = true },
            new PlaylistItem { Number = 2, Title = "Steel Lilyam", Artist = "Klin Spare", Duration = "12:30" },
            new PlaylistItem { Number = 3, Title = "Buarno Round", Artist = "Klin Spare", Duration = "13:05" },
            new PlaylistItem { Number = 4, Title = "Michari Balda", Artist = "Klin Spare", Duration = "14:30" }
        };

        private string NewTrackTitle = "";
        private string NewTrackArtist = "";
        private string NewTrackDuration = "03:45";

        // --- Console Player State ---
        private string _consoleSelectedPlaylist = "";
        private List<string> _savedPlaylistsList = new();
        private string _consoleRequestSearch = "";
        private string _consolePlayerTab = "queue";
        /// <summary>
        /// readonly fixes the reference only; adding an id twice leaves a single entry.
        /// </summary>
        private readonly HashSet<string> _requestedTrackIds = new();

        private int SoundboardVolumePercentage = 100;

        // --- AI Co-Host Fields ---
        private string _newCloneVoiceName = "";
        private string _newCloneAudioPath = "";
        /// <summary>
        /// The braces are literal text, not C# interpolation, because the string has no $ prefix;
        /// the placeholders {StationName}, {TrackTitle} and {Artist} stay in the stored value as
        /// written.
        /// </summary>
        private string _customAiLinerText = "You're listening to {StationName}, home of commercial-free music. Up next, here's {TrackTitle} by {Artist}!";
        private string _aiStatusNotice = "";

        private List<CustomLinerPrompt> _savedPrompts = new();
        /// <summary>
        /// _savedPrompts starts empty, so searching it for this initial id finds nothing until a
        /// prompt with that Id is added.
        /// </summary>
        private string _selectedPromptId = "default-song-intro";
        private string _newPromptNameInput = "";

        private List<MixerChannelItem> CustomLineChannels = new();
        /// <summary>
        /// Starts at 100, the same value a new MixerChannelItem gets for Volume.
        /// </summary>
        private int _previousNonZeroAppVolume = 100;

        private string NewPollQuestion = "";
        private string NewPollOption1 = "";
        private string NewPollOption2 = "";

        private string PlaylistFilterQuery = "";
        private int PlaylistPageSize = 50;
        /// <summary>
        /// Starts at 1 rather than 0, beside a page size of 50; neither value is bounded by these
        /// declarations.
        /// </summary>
        private int CurrentPlaylistPage = 1;
        private string ScanCurrentFile = "";
        private string HostChatMessage = "";
        private List<ChatMessage> ConsoleChatMessages = new();
        private string NewBlacklistWord = "";

        /// <summary>
        /// A new channel gets a fresh 32-digit id, Volume 100, IsMuted false and an empty DeviceId.
        /// </summary>
        public class MixerChannelItem
        {
            public string Id { get; set; } = Guid.NewGuid().ToString("N");
            public string Name { get; set; } = "Hardware Line-In";
            public string DeviceId { get; set; } = "";
            public int Volume { get; set; } = 100;
            public bool IsMuted { get; set; }
        }

        // --- Multi-Encoder & Relay Rack Controls ---
        private bool _multiEncoderAacActive = true;
        private string _newRelayUrl = "";
        private string _newRelayName = "";
        private int _newRelayFadeIn = 3;
        private string _newRelayPasscode = "";
        private string _relayAlertMessage = "";

        // --- Co-Pilot Green Room Interactive Web Player Chat & Audience Reactors ---
        private List<ChatMessage> _greenRoomMessages = new();
        private string _newGreenRoomChatText = "";
        private string _newReactorLabel = "";
        private string _newReactorEmoji = "✨";
        private string _newReactorBase = "bars";

        // --- Dynamic Mobile Relay Handoff Configuration ---
        private string _relayHost = "stream.example.com";
        private int _relayPort = 8000;
        private string _relayMount = "/live";
        private string _relayPassword = "";

        // --- Planner & Compliance Modals State Holders ---
        private string _newSchedulerName = "";
        private string _newSchedulerAction = "PlayJingle";
        private string _newSchedulerType = "Hourly";
        private string _newSchedulerPayload = "";

        /// <summary>
        /// A -12 dB gain scales amplitude by 10^(-12/20), about 0.25, so a full-scale signal drops
        /// to roughly a quarter of its level.
        /// </summary>
        private int _voiceTrackDuckingDb = -12;
        private double _voiceTrackRampSec = 1.5;

        private string _activeCategoryBin = "heavy";
        private string _newCategoryTrackText = "";
        private string _rotationStatusMessage = "";

        private string AssignTargetUser = "";
        private string NewAssignedNickname = "";

        // --- Official Plugin System Configuration Models ---
        private TwitchPluginConfig _twitchConfig = new();
        private DiscordPluginConfig _discordConfig = new();
        private JinglePluginConfig _jingleConfig = new();
        private LastFmPluginConfig _lastFmConfig = new();
        private MidiPluginConfig _midiConfig = new();
        private ArchiverPluginConfig _archiverConfig = new();
        private StreamDeckPluginConfig _streamDeckConfig = new();

        private string _currentLiveLyric = "";
        /// <summary>
        /// Uses DateTime, which carries no offset, unlike the DateTimeOffset used for position
        /// updates; the Kind of each stored value decides whether it reads as local or UTC time.
        /// </summary>
        private List<(DateTime Timestamp, string Title, string Artist)> _broadcastTrackLog = new();

        public class TwitchPluginConfig
        {
            public string Channel { get; set; } = "";
            public string BotUsername { get; set; } = "";
            public string OAuthToken { get; set; } = "";
            public bool EnableSongRequests { get; set; } = true;
            public string CommandPrefix { get; set; } = "!";
        }

        public class DiscordPluginConfig
        {
            public string WebhookUrl { get; set; } = "";
            public bool AnnounceTracks { get; set; } = true;
            public bool AnnounceBroadcastStatus { get; set; } = true;
            public string BotUsername { get; set; } = "Elnotia Studio";
            public string AvatarUrl { get; set; } = "";
        }

        public class JinglePluginConfig
        {
            public bool Enabled { get; set; } = true;
            /// <summary>
            /// PlayBetweenTracks is set to false explicitly, which is also the bool default.
            /// </summary>
            public int IntervalMinutes { get; set; } = 15;
            public string JinglesFolder { get; set; } = "";
            public bool PlayBetweenTracks { get; set; } = false;
        }

        public class LastFmPluginConfig
        {
            public string ApiKey { get; set; } = "";
            public string ApiSecret { get; set; } = "";
            public string SessionKey { get; set; } = "";
            /// <summary>
            /// Default 50 as a percentage; for a 4:00 track, 50 percent is reached at 2:00.
            /// </summary>
            public int MinPlayPercentage { get; set; } = 50;
        }

        public class MidiPluginConfig
        {
            public string DeviceName { get; set; } = "";
            /// <summary>
            /// MIDI data bytes range from 0 to 127, so controller and note numbers outside that
            /// range cannot be sent; the note defaults 36 to 39 are four consecutive notes.
            /// </summary>
            public int VolumeCc { get; set; } = 7;
            public int MicMuteNote { get; set; } = 36;
            public int BroadcastToggleNote { get; set; } = 37;
            public int SkipTrackNote { get; set; } = 38;
            public int PlayPauseNote { get; set; } = 39;
        }

        public class ArchiverPluginConfig
        {
            public bool Enabled { get; set; } = true;
            public string OutputFolder { get; set; } = "";
            /// <summary>
            /// Stored without a leading dot, so joining it to a file name has to add the dot.
            /// </summary>
            public string FileExtension { get; set; } = "mp3";
        }

        public class StreamDeckPluginConfig
        {
            public bool Enabled { get; set; } = true;
            public int Port { get; set; } = 5055;
            public string Host { get; set; } = "127.0.0.1";
        }

        /// <summary>
        /// Eight presets, each pairing three coarse values with an array of exactly ten entries,
        /// ranging from -7 to 6.5, so indexing Bands10Db from 0 to 9 works for every preset.
        /// readonly fixes only the dictionary reference: the arrays are shared objects, so changing
        /// an element changes the preset itself for the rest of the instance's life.
        /// </summary>
        private readonly Dictionary<string, (float Low, float Mid, float High, float[] Bands10Db)> DjEqPresets = new()
        {
            { "Flat / Bypass", (0f, 0f, 0f, new float[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }) },
            { "Club / EDM Bass", (5.5f, -1.5f, 4.0f, new float[] { 6.0f, 5.0f, 3.0f, 0.5f, -2.0f, -1.0f, 1.5f, 3.0f, 4.5f, 5.0f }) },
            { "Radio DJ Voice", (1.0f, 4.5f, 3.0f, new float[] { -4.0f, -1.0f, 1.0f, 2.0f, 3.5f, 4.5f, 4.0f, 2.5f, 1.5f, 0.5f }) },
            { "Rock & Live", (3.0f, 2.5f, 2.0f, new float[] { 3.5f, 3.0f, 1.5f, 0.0f, 1.5f, 3.0f, 2.5f, 2.0f, 2.5f, 2.0f }) },
            { "Warm Vinyl & Acoustic", (3.5f, 1.0f, -3.0f, new float[] { 2.5f, 3.5f, 2.5f, 1.5f, 0.5f, -0.5f, -1.5f, -2.5f, -3.5f, -4.5f }) },
            { "Hip-Hop Thump", (6.0f, -2.0f, 2.0f, new float[] { 6.0f, 5.5f, 3.5f, 0.0f, -2.5f, -1.5f, 1.0f, 2.0f, 3.0f, 3.5f }) },
            { "Lofi Lounge", (2.0f, -1.0f, -5.0f, new float[] { 1.0f, 2.5f, 1.5f, 0.0f, -1.0f, -2.0f, -3.5f, -5.0f, -6.0f, -7.0f }) },
            { "Treble Sparkle", (-1.0f, 1.0f, 5.5f, new float[] { -2.0f, -1.5f, -0.5f, 0.5f, 1.0f, 2.0f, 3.5f, 5.0f, 6.0f, 6.5f }) }
        };

        /// <summary>
        /// Static, so one array of 32 strings is shared by every Dashboard instance. The heart
        /// entry carries U+FE0F, the variation selector that requests emoji presentation, and most
        /// other entries are surrogate pairs, so string Length ranges from 1 to 2 and does not
        /// count visible symbols.
        /// </summary>
        private static readonly string[] QuickEmojis = new[]
        {
            "😮", "😊", "😀", "😉", "😛", "😎", "😢", "😭", "😆", "😐",
            "❤\uFE0F", "💔", "🔥", "👍", "👎", "👏", "🎉", "🎵", "📻", "🚀",
            "💯", "💀", "⭐", "👀", "✨", "👋", "😍", "🤔", "🥳", "🤘",
            "🍻", "⚡"
        };
    }
}
