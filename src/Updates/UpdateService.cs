using System.Net.Http.Json;
using System.Text.Json;

namespace Elnotia.Updates;

public interface IUpdateService
{
    string CurrentVersion { get; }
    Task<UpdateCheckResult> CheckForUpdatesAsync(string? versionOverride = null);
}

/// <summary>
/// Compares the running version with the latest release of a JSON feed
/// (<c>{"latestVersion": "1.2.0", "downloadUrl": "..."}</c>).
/// </summary>
public class UpdateService : IUpdateService
{
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Address of the release feed; ELNOTIA_UPDATE_FEED overrides the default.
    /// </summary>
    public string FeedUrl { get; set; } = Environment.GetEnvironmentVariable("ELNOTIA_UPDATE_FEED")
        ?? "https://elnotia.example/updates/latest.json";

    public string CurrentVersion => (typeof(UpdateService).Assembly.GetName().Version ?? new Version(1, 0, 0)).ToString(3);

    /// <summary>
    /// versionOverride, when given, is compared with the feed in place of CurrentVersion.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdatesAsync(string? versionOverride = null)
    {
        try
        {
            var info = await _http.GetFromJsonAsync<UpdateResponse>(FeedUrl, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            if (info == null || !Version.TryParse(info.LatestVersion.TrimStart('v', 'V'), out var latest))
            {
                return new UpdateCheckResult { Status = UpdateStatus.Error, ErrorMessage = "The update feed gave no valid version." };
            }
            var current = Version.Parse((versionOverride ?? CurrentVersion).TrimStart('v', 'V'));
            return latest > current
                ? new UpdateCheckResult { Status = UpdateStatus.UpdateAvailable, UpdateInfo = info }
                : new UpdateCheckResult { Status = UpdateStatus.NoUpdate };
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[UpdateService] Update check failed: {ex.Message}");
            return new UpdateCheckResult { Status = UpdateStatus.Error, ErrorMessage = ex.Message };
        }
    }
}
