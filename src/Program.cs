namespace Elnotia;

public static class Program
{
    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        AddElnotiaServices(builder.Services);
        var app = builder.Build();
        app.MapGet("/", () => "Elnotia");
        app.Run();
    }

    /// <summary>
    /// Registers every service of the studio, one shared instance each, as the console uses them.
    /// </summary>
    public static IServiceCollection AddElnotiaServices(IServiceCollection services)
    {
        services.AddSingleton<Elnotia.Audio.EventSchedulerService>();
        services.AddSingleton<Elnotia.Plugins.PluginLoader>();
        services.AddSingleton<Metadata.ILiveChatService, Metadata.LiveChatService>();
        services.AddSingleton<Metadata.SongRequestController>();
        services.AddSingleton<Metadata.ISongReactionService, Metadata.SongReactionService>();
        services.AddSingleton<UI.Services.ChatToastService>();
        services.AddSingleton<Elnotia.Configuration.IProfileManager, Elnotia.Configuration.ProfileManager>();
        services.AddSingleton<Elnotia.Configuration.IThemeService, Elnotia.Configuration.ThemeService>();
        services.AddSingleton<Elnotia.Audio.VoiceEffectLoader>();
        services.AddSingleton<Elnotia.Audio.MicrophoneCaptureService>();
        services.AddSingleton<Elnotia.Audio.ProcessLoopbackCapture>();
        services.AddSingleton<Elnotia.Audio.LocalAudioRoutingService>();
        services.AddSingleton<Elnotia.Audio.VirtualAudioDeviceService>();
        services.AddSingleton<Elnotia.Encoding.IFFmpegService, Elnotia.Encoding.FFmpegService>();
        services.AddSingleton<Elnotia.Encoding.MultiFormatTranscoder>();
        services.AddSingleton<Elnotia.Audio.AudioDuckingMixer>();
        services.AddSingleton<Elnotia.Audio.DualDeckMixerService>();
        services.AddSingleton<Elnotia.Audio.DeadAirRecoveryService>();
        services.AddSingleton<Audio.ILibraryDatabaseService, Audio.LibraryDatabaseService>();
        services.AddSingleton<Audio.ILibraryIndexService, Audio.LibraryIndexService>();
        services.AddSingleton<Audio.LocalMusicPlayerService>();
        services.AddSingleton<Metadata.ISongHistoryService, Metadata.SongHistoryService>();
        services.AddSingleton<Metadata.IMetadataService, Metadata.MetadataService>();
        services.AddSingleton<Server.BroadcastHub>();
        services.AddSingleton<Server.IMultiStationManager, Server.MultiStationManager>();
        services.AddSingleton<Server.HttpStreamServer>();
        return services;
    }
}
