/*
 * Starts the studio as an ASP.NET Core app with server-interactive Razor components. Main installs
 * a crash logger, builds the host with the services from AddElnotiaServices, then sets up the
 * request pipeline and runs until shutdown.
 */
using Elnotia.Audio;
using Elnotia.Configuration;
using Elnotia.Encoding;
using Elnotia.Metadata;
using Elnotia.Plugins;
using Elnotia.Server;
using Elnotia.UI.Services;
using Elnotia.Updates;

namespace Elnotia;

public static class Program
{
    public static void Main(string[] args)
    {
        // What crashes the process is kept in ~/.elnotia/crash.log, which the settings' Logs tab shows.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => File.AppendAllText(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".elnotia", "crash.log"),
            $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {e.ExceptionObject}{Environment.NewLine}");
        var builder = WebApplication.CreateBuilder(args);
        // Makes static web assets from referenced projects and packages available outside the
        // Development environment as well.
        builder.WebHost.UseStaticWebAssets();
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();
        AddElnotiaServices(builder.Services);
        var app = builder.Build();
        // Razor component endpoints carry antiforgery metadata, so this middleware has to be in
        // the pipeline before they are mapped.
        app.UseAntiforgery();
        app.MapStaticAssets();
        // UI.App is the root component. AddInteractiveServerRenderMode pairs with
        // AddInteractiveServerComponents above, so components run on the server over a live
        // connection.
        app.MapRazorComponents<UI.App>().AddInteractiveServerRenderMode();
        app.Run();
    }

    /// <summary>
    /// Registers every service of the studio, one shared instance each, as the console uses them.
    /// </summary>
    public static IServiceCollection AddElnotiaServices(IServiceCollection services)
    {
        // Singletons registered by type are created the first time they are resolved, so this
        // order does not decide construction order; each constructor pulls in what it needs. A
        // service registered under an interface must be requested by that interface, for example
        // ILiveChatService and not LiveChatService.
        services.AddSingleton<EventSchedulerService>();
        services.AddSingleton<PluginLoader>();
        services.AddSingleton<ILiveChatService, LiveChatService>();
        services.AddSingleton<SongRequestController>();
        services.AddSingleton<ISongReactionService, SongReactionService>();
        services.AddSingleton<ChatToastService>();
        services.AddSingleton<IProfileManager, ProfileManager>();
        services.AddSingleton<IThemeService, ThemeService>();
        services.AddSingleton<VoiceEffectLoader>();
        services.AddSingleton<MicrophoneCaptureService>();
        services.AddSingleton<ProcessLoopbackCapture>();
        services.AddSingleton<LocalAudioRoutingService>();
        services.AddSingleton<VirtualAudioDeviceService>();
        services.AddSingleton<IFFmpegService, FFmpegService>();
        services.AddSingleton<MultiFormatTranscoder>();
        services.AddSingleton<AudioDuckingMixer>();
        services.AddSingleton<DualDeckMixerService>();
        services.AddSingleton<DeadAirRecoveryService>();
        services.AddSingleton<ILibraryDatabaseService, LibraryDatabaseService>();
        services.AddSingleton<ILibraryIndexService, LibraryIndexService>();
        services.AddSingleton<LocalMusicPlayerService>();
        services.AddSingleton<ISongHistoryService, SongHistoryService>();
        // ISongHistoryService and ISongReactionService are both registered above, so
        // MetadataService receives them instead of its null defaults. It therefore records history
        // and sets the reaction song key.
        services.AddSingleton<IMetadataService, MetadataService>();
        services.AddSingleton<StreamRelayService>();
        services.AddSingleton<INetworkDiscoveryService, NetworkDiscoveryService>();
        services.AddSingleton<AiDjBrainService>();
        services.AddSingleton<PiperVoiceService>();
        services.AddSingleton<VoiceProfileManager>();
        services.AddSingleton<KokoroVoiceService>();
        services.AddSingleton<IUpdateService, UpdateService>();
        services.AddSingleton<BroadcastHub>();
        services.AddSingleton<IMultiStationManager, MultiStationManager>();
        services.AddSingleton<HttpStreamServer>();
        services.AddSingleton<AiCoHostService>();
        return services;
    }
}
