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
        services.AddSingleton<Audio.ILibraryDatabaseService, Audio.LibraryDatabaseService>();
        services.AddSingleton<Audio.ILibraryIndexService, Audio.LibraryIndexService>();
        services.AddSingleton<Audio.LocalMusicPlayerService>();
        return services;
    }
}
