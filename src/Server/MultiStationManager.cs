using Elnotia.Audio;
using Elnotia.Configuration;
using Elnotia.Encoding;
using Elnotia.Metadata;

namespace Elnotia.Server;

public interface IMultiStationManager
{
    event Action? StationsChanged;

    IReadOnlyList<StationPipeline> GetAllStations();
    StationPipeline GetActiveStation();
    StationPipeline? GetStationById(string? stationId);
    void SetActiveStation(string stationId);
    StationPipeline AddStation(StationConfig config);
    bool RemoveStation(string stationId);
    void SetPrimaryStation(string stationId);
}

/// <summary>
/// One pipeline per station of the current profile. The pipeline made of the registered services
/// (the ones the console injects) serves the primary station; the others get their own. A profile
/// switch is followed at the next call: pipelines are kept by station id, the registered ones take
/// the new primary station, and the rest are stopped and dropped.
/// </summary>
public class MultiStationManager : IMultiStationManager
{
    private readonly IProfileManager _profiles;
    private readonly StationPipeline _shared;
    private readonly object _lock = new();
    private List<StationPipeline> _pipelines = new();
    private ElnotiaProfile? _profile;

    public MultiStationManager(IProfileManager profiles, LocalMusicPlayerService player, AudioDuckingMixer mixer, BroadcastHub hub,
        MultiFormatTranscoder transcoder, SongRequestController requests, ILiveChatService chat, ISongReactionService reactions,
        ISongHistoryService history, IMetadataService metadata)
    {
        _profiles = profiles;
        _shared = new StationPipeline(new StationConfig(), player, mixer, hub, transcoder, requests, chat, reactions, history, metadata);
    }

    public event Action? StationsChanged;

    public IReadOnlyList<StationPipeline> GetAllStations()
    {
        lock (_lock) return Stations().ToList();
    }

    /// <summary>The station named by the profile's ActiveStationId, else the primary one.</summary>
    public StationPipeline GetActiveStation()
    {
        lock (_lock)
            return Find(_profiles.CurrentProfile.ActiveStationId) ?? Stations().FirstOrDefault(p => p.Config.IsPrimary) ?? _pipelines[0];
    }

    public StationPipeline? GetStationById(string? stationId)
    {
        lock (_lock) return Find(stationId);
    }

    public void SetActiveStation(string stationId)
    {
        lock (_lock)
        {
            if (Find(stationId) == null) return;
            _profiles.CurrentProfile.ActiveStationId = stationId;
            _profiles.SaveProfile(_profiles.CurrentProfile);
        }
    }

    public StationPipeline AddStation(StationConfig config)
    {
        StationPipeline pipeline;
        lock (_lock)
        {
            Stations();
            _profile!.Stations.Add(config);
            pipeline = Create(config);
            _pipelines.Add(pipeline);
            _profiles.SaveProfile(_profile);
        }
        StationsChanged?.Invoke();
        return pipeline;
    }

    /// <summary>
    /// Takes the station off the air and out of the profile. The primary station, and the one
    /// served by the console's own services, cannot be removed.
    /// </summary>
    public bool RemoveStation(string stationId)
    {
        lock (_lock)
        {
            var pipeline = Find(stationId);
            if (pipeline == null || pipeline == _shared || pipeline.Config.IsPrimary) return false;
            Drop(pipeline);
            _pipelines.Remove(pipeline);
            _profile!.Stations.Remove(pipeline.Config);
            if (_profile.ActiveStationId == stationId)
                _profile.ActiveStationId = _pipelines.First(p => p.Config.IsPrimary).Config.Id;
            _profiles.SaveProfile(_profile);
        }
        StationsChanged?.Invoke();
        return true;
    }

    public void SetPrimaryStation(string stationId)
    {
        lock (_lock)
        {
            if (Find(stationId) == null) return;
            foreach (var p in _pipelines) p.Config.IsPrimary = p.Config.Id == stationId;
            _profiles.SaveProfile(_profile!);
        }
        StationsChanged?.Invoke();
    }

    private StationPipeline? Find(string? stationId) =>
        string.IsNullOrEmpty(stationId) ? null : Stations().FirstOrDefault(p => p.Config.Id == stationId);

    /// <summary>The pipelines of the current profile, rebuilt when the profile object changed.</summary>
    private List<StationPipeline> Stations()
    {
        var profile = _profiles.CurrentProfile;
        if (profile == _profile) return _pipelines;
        _profile = profile;
        if (profile.Stations.Count == 0)
            profile.Stations.Add(new StationConfig
            {
                Name = "Main Station", MountPoint = profile.StreamMountPoint, AudioFormat = profile.AudioFormat, Bitrate = profile.Bitrate,
                StationName = profile.StationName, GenreTag = profile.GenreTag
            });
        var primary = profile.Stations.FirstOrDefault(s => s.IsPrimary) ?? profile.Stations[0];
        primary.IsPrimary = true;
        var old = _pipelines;
        _pipelines = profile.Stations.Select(config =>
        {
            var pipeline = config == primary ? _shared : old.FirstOrDefault(p => p != _shared && p.Config.Id == config.Id) ?? Create(config);
            pipeline.ApplyConfig(config);
            return pipeline;
        }).ToList();
        foreach (var gone in old.Except(_pipelines)) Drop(gone);
        return _pipelines;
    }

    private StationPipeline Create(StationConfig config)
    {
        var player = new LocalMusicPlayerService();
        var reactions = new SongReactionService();
        var history = new SongHistoryService(_profiles);
        var pipeline = new StationPipeline(config, player, new AudioDuckingMixer(), new BroadcastHub(), new MultiFormatTranscoder(),
            new SongRequestController(), new LiveChatService(), reactions, history, new MetadataService(player, history, reactions));
        pipeline.ApplyConfig(config);
        return pipeline;
    }

    private static void Drop(StationPipeline pipeline)
    {
        pipeline.StopBroadcast();
        pipeline.Player.Dispose();
    }
}
