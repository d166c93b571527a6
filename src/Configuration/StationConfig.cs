/*
 * Station settings that mirror ElnotiaProfile's top-level fields. Each new station gets a 32-digit
 * hex Id (format "N"), which ElnotiaProfile.ActiveStationId refers to.
 */
namespace Elnotia.Configuration;

public enum AudioSourceType
{
    BuiltInPlayer,
    AppCapture,
    Relay
}

/// <summary>
/// One station of the profile: its mount, encoder settings, source and branding.
/// </summary>
public class StationConfig
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    /// <summary>
    /// CreateDefault marks its one station primary; nothing here stops several stations from being
    /// primary.
    /// </summary>
    public bool IsPrimary { get; set; }
    public string MountPoint { get; set; } = "stream";
    public AudioSourceType SourceType { get; set; } = AudioSourceType.BuiltInPlayer;
    public string CaptureDeviceId { get; set; } = "";
    public int AppStreamVolume { get; set; } = 100;
    public string AudioFormat { get; set; } = "Mp3";
    public int Bitrate { get; set; } = 128;
    public bool EnableChat { get; set; } = true;
    public bool EnableSongRequests { get; set; } = true;
    /// <summary>
    /// The branding fields default to empty, unlike the profile's; CreateDefault fills StationName
    /// and GenreTag.
    /// </summary>
    public string StationName { get; set; } = "";
    public string StationTagline { get; set; } = "";
    public string PageTitle { get; set; } = "";
    public string ShowTitle { get; set; } = "";
    public string HostName { get; set; } = "";
    public string GenreTag { get; set; } = "";
}
