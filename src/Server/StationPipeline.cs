using Elnotia.Audio;
using Elnotia.Configuration;
using Elnotia.Encoding;
using Elnotia.Metadata;

namespace Elnotia.Server;

/// <summary>
/// One station's own chain and services: player → mixer → transcoder → hub on its mount, with its
/// chat, requests, reactions, history and now playing.
/// </summary>
public class StationPipeline
{
    public StationPipeline(StationConfig config, LocalMusicPlayerService player, AudioDuckingMixer mixer, BroadcastHub hub,
        MultiFormatTranscoder transcoder, SongRequestController requestController, ILiveChatService chatService,
        ISongReactionService reactionService, ISongHistoryService historyService, IMetadataService metadataService)
    {
        Config = config;
        Player = player;
        Mixer = mixer;
        Hub = hub;
        Transcoder = transcoder;
        RequestController = requestController;
        ChatService = chatService;
        ReactionService = reactionService;
        HistoryService = historyService;
        MetadataService = metadataService;
    }

    public StationConfig Config { get; private set; }
    public LocalMusicPlayerService Player { get; }
    public AudioDuckingMixer Mixer { get; }
    public BroadcastHub Hub { get; }
    public MultiFormatTranscoder Transcoder { get; }
    public SongRequestController RequestController { get; }
    public ILiveChatService ChatService { get; }
    public ISongReactionService ReactionService { get; }
    public ISongHistoryService HistoryService { get; }
    public IMetadataService MetadataService { get; }
    public bool IsLive => Hub.IsBroadcasting;
    /// <summary>
    /// The running broadcast's token source, the mixer's token; it lives with the station, not with
    /// the console page that went live, so closing that page leaves the broadcast on the air.
    /// </summary>
    public CancellationTokenSource? BroadcastCts { get; set; }

    /// <summary>
    /// Follows this config from now on; format and bitrate take effect at the next start.
    /// </summary>
    public void ApplyConfig(StationConfig config)
    {
        Config = config;
        RequestController.IsEnabled = config.EnableSongRequests;
    }

    /// <summary>
    /// Goes on the air from this player (and the mic, when given), in the console's order: mixer,
    /// transcoder in the station's format, hub.
    /// </summary>
    public void StartBroadcast(MicrophoneCaptureService? micService, LocalMusicPlayerService player)
    {
        if (IsLive) return;
        BroadcastCts = new CancellationTokenSource();
        Mixer.LocalMusicAudioStream = player.MusicStream;
        Mixer.StartMixing(null, micService?.MicrophoneStream, BroadcastCts.Token);
        var format = Enum.TryParse(Config.AudioFormat, true, out AudioFormat f) ? f : default;
        Transcoder.SetFormat(format, Config.Bitrate);
        Transcoder.StartTranscoding(Mixer.MixedStream);
        Hub.StartBroadcasting(Transcoder.OutputStream);
        Console.WriteLine($"[StationPipeline] {Config.Name} on the air at /{Config.MountPoint}");
    }

    public void StopBroadcast()
    {
        BroadcastCts?.Cancel();
        Hub.StopBroadcasting();
        Transcoder.StopTranscoding();
        Mixer.StopMixing();
    }
}
