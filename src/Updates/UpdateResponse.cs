namespace Elnotia.Updates;

/// <summary>
/// The latest release as the update feed describes it.
/// </summary>
public class UpdateResponse
{
    public string LatestVersion { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
}

public enum UpdateStatus
{
    NoUpdate,
    UpdateAvailable,
    Error
}

/// <summary>
/// Outcome of one update check: the status, the feed's release when newer, or why it failed.
/// </summary>
public class UpdateCheckResult
{
    public UpdateStatus Status { get; set; }
    public UpdateResponse? UpdateInfo { get; set; }
    public string? ErrorMessage { get; set; }
}
