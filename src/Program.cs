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
        services.AddSingleton<Audio.AiDjBrainService>();
        services.AddSingleton<Audio.PiperVoiceService>();
        services.AddSingleton<Audio.VoiceProfileManager>();
        services.AddSingleton<Audio.KokoroVoiceService>();
        services.AddSingleton<Updates.IUpdateService, Updates.UpdateService>();
        return services;
    }
}
