namespace Elnotia.Audio;

public enum RelayStreamMode
{
    /// <summary>The remote stream is fetched, decoded and mixed into this station's output.</summary>
    Proxy
}

/// <summary>
/// One remote stream the host can relay. Enabling it makes <see cref="StreamRelayService"/> fetch
/// it; Status and IsConnected are kept up to date by the service for the relay card.
/// </summary>
public class RelayStreamConfig
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string StreamUrl { get; set; } = "";
    public RelayStreamMode Mode { get; set; }
    public bool IsEnabled { get; set; }
    public int FadeInSeconds { get; set; }
    public string RemoteGreenRoomPasscode { get; set; } = "";
    public bool IsConnected { get; set; }
    public string Status { get; set; } = "Idle";

    public string EffectiveDjName => string.IsNullOrWhiteSpace(Name) ? StreamUrl : Name;
}
