/*
 * Holds the page-level state of the dashboard component routed at the site root. Most fields are
 * flags that show or hide its menus, modals and settings panels, and all of them start hidden or
 * off. The rest track live status: the selected process, virtual audio device detection, library
 * scan progress, listener peak, relay mode, voice-track recording and an FFmpeg check result. The
 * class is partial and implements IDisposable. Several fields hold disposable objects: two timers,
 * two cancellation token sources, a memory stream and a DotNetObjectReference.
 */
using System;
using Elnotia.Audio;
using Elnotia.Metadata;
using NAudio.Wave;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Elnotia.UI.Pages
{
    [Route("/")]
    public partial class Dashboard : ComponentBase, IDisposable
    {
        private bool ShowAddCardMenu = false;
        private bool ShowShareModal = false;
        private bool ShowPluginsModal = false;
        private bool ShowAdminSettingsModal = false;
        private bool ShowStudioLibraryModal = false;
        private bool ShowProfileModal = false;
        private bool IsLive = false;
        private uint SelectedProcessId = 0;

        // Virtual Device State
        private bool IsVirtualDeviceReady = false;
        /// <summary>
        /// These device id, name and status strings have no initializer, so they stay null until
        /// assigned.
        /// </summary>
        private string DetectedVirtualDeviceId;
        private string DetectedVirtualDeviceName;
        private bool IsVbCableInstalled = false;
        private string VbCableDeviceId;
        private string VbCableDeviceName;
        private bool IsInstallingVirtualCable = false;
        private string VirtualCableInstallStatus;

        private string OriginalDefaultDeviceId;
        private string OriginalDefaultDeviceName;
        /// <summary>
        /// Wraps this component so JavaScript can call its JSInvokable methods, and it should be
        /// disposed to release that reference.
        /// </summary>
        private DotNetObjectReference<Dashboard> _dotNetRef;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so any handler that changes
        /// component state has to marshal back with InvokeAsync before re-rendering.
        /// </summary>
        private System.Timers.Timer _refreshTimer;
        private System.Timers.Timer _vuTimer;

        private bool PortChangeSuccess = false;
        private bool IsPlayingMedia = false;
        private string CurrentTrackAlbumArtBase64;

        // Console crossfade and mixer hardware settings
        private bool _showConsoleCrossfadeSettings = false;
        private bool _showMixerHardwareSettings = false;

        // AI voice and brain settings
        private bool _showAiVoiceSettings = false;
        private bool _showAiBrainSettings = false;

        // Voice clone modal
        private bool _showVoiceCloneModal = false;

        /// <summary>
        /// This is not an interpolated string, so the braced placeholders stay in the text exactly
        /// as written.
        /// </summary>
        private const string DefaultAiLinerText =
            "You're listening to {StationName}, home of commercial-free music. " +
            "Up next, here's {TrackTitle} by {Artist}!";

        private bool _showNewPromptModal = false;

        // Library folder scanner state
        private bool IsScanningLibrary = false;
        private int ScanScannedCount = 0;
        private int ScanTotalCount = 0;
        private CancellationTokenSource _scanCts;

        private bool ShowBlacklistManager = false;
        private bool ShowBansManager = false;

        // Listener Nickname state
        private bool ShowAssignNicknameModal = false;

        // Listener Count Peak History state
        private int _peakListenerCount = 0;

        // Multi-Encoder (FLAC) state
        private bool _multiEncoderFlacActive = false;

        // Multi-Station Relay state
        private bool _externalRelayEnabled = false;
        /// <summary>
        /// A new relay defaults to Proxy mode.
        /// </summary>
        private RelayStreamMode _newRelayMode = RelayStreamMode.Proxy;

        // Voice Tracking Recording state
        private bool _isRecordingVoiceTrack = false;
        private bool _hasRecordedVoiceTrack = false;
        private int _voiceTrackLengthSec = 0;
        /// <summary>
        /// Nullable because no recorded audio is held until a voice track exists.
        /// </summary>
        private MemoryStream? _voiceTrackAudio;
        private CancellationTokenSource? _voiceTrackCts;

        // Emoji picker state
        private bool ShowHostEmojiPicker = false;

        private ILiveChatService? _hookedChatService;

        // Song Play History state
        private bool ShowSongHistory = false;

        // Reactions Modal state
        private bool ShowAllSongReactions = false;

        // FFmpeg Modal state
        private bool ShowFFmpegModal = false;
        private bool CopiedWinget = false;
        /// <summary>
        /// Starts empty rather than null, so it can be displayed or compared without a null check.
        /// </summary>
        private string FFmpegCheckResult = string.Empty;
    }
}
