/*
 * Tears down the dashboard page when the component is disposed. It first detaches every event
 * handler the page attached to the station, metadata, chat, reaction, history, plugin, request,
 * server, mixer, scheduler, dead-air, player, relay and library-scan services. It then disposes
 * the held interop reference and timers, resets microphone and local audio routing, and saves the
 * current profile.
 */
using Elnotia.Audio;
using Elnotia.Configuration;
using Elnotia.Metadata;
using Elnotia.Plugins;
using Elnotia.Server;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Elnotia.UI.Pages;

public partial class Dashboard : ComponentBase, IDisposable
{
    /// <summary>
    /// Detaching handlers stops the services from keeping this component reachable and from
    /// invoking its callbacks after the page is gone.
    /// </summary>
    public void Dispose()
    {
        // Unhook StationManager
        StationManager.StationsChanged -= OnStationsChanged;
        Hub.BroadcastingStateChanged -= OnHubBroadcastingStateChanged;

        // Unhook MetadataService
        MetadataService.MetadataChanged -= OnMetadataReceived;
        // Chat handlers are detached through a helper rather than inline like the others.
        UnhookChatService();

        // Unhook ReactionService
        ReactionService.ReactionReceived -= OnReactionReceived;
        ReactionService.CountsReset -= OnReactionCountsReset;

        // Unhook HistoryService
        HistoryService.HistoryChanged -= OnHistoryChanged;

        // Unhook PluginLoader
        PluginLoader.PluginsChanged -= OnPluginsChanged;

        // Unhook RequestController
        RequestController.QueueChanged -= OnQueueChanged;

        // Unhook Server Services
        StreamServer.PollChanged -= OnPollChanged;

        // Unhook DualDeckMixerService
        DualDeck.StateChanged -= OnDualDeckChanged;

        // Unhook SchedulerService
        SchedulerService.EventsChanged -= OnSchedulerChanged;
        SchedulerService.EventTriggered -= OnSchedulerActionTriggered;

        // Unhook DeadAirService
        DeadAirService.StateChanged -= OnDeadAirStateChanged;

        // Unhook LocalPlayer
        LocalPlayer.TrackChanged -= OnLocalTrackChanged;
        LocalPlayer.PlaybackStateChanged -= OnLocalPlaybackStateChanged;
        LocalPlayer.PositionChanged -= OnLocalPositionChanged;
        LocalPlayer.PlaylistUpdated -= OnLocalPlaylistUpdated;

        // Unhook RelayService
        RelayService.StreamsChanged -= OnRelayStreamsChanged;
        RelayService.StreamStatusUpdated -= OnRelayStreamStatusUpdated;
        RelayService.ActiveRelayDisconnected -= OnActiveRelayDisconnected;
        RelayService.RemoteGreenRoomMessageReceived -= OnRemoteGreenRoomMessageReceived;
        
        // Unhook Green Room
        StreamServer.GreenRoomMessagePosted -= OnGreenRoomMessagePosted;

        // Unhook Library Scanner
        LibraryScanner.ProgressChanged -= OnLibraryScanProgress;
        LibraryScanner.ScanCompleted -= OnLibraryScanDone;

        // The null-conditional calls let disposal finish even if a reference or timer was never
        // created.
        _dotNetRef?.Dispose();
        _refreshTimer?.Dispose();
        _vuTimer?.Dispose();

        // Audio cleanup runs after every handler is detached, so events it raises no longer reach
        // this page.
        MicService.SetVirtualOutputDevice(null);
        MicService.StopMonitoringPlayback();
        LocalAudioRouting.RestoreAllMuted();
        // The current profile is written on every disposal, so page changes persist without an
        // explicit save.
        ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
    }
}
