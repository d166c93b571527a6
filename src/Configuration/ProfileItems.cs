/*
 * Small value types kept in ElnotiaProfile and serialized together with it.
 */
namespace Elnotia.Configuration;

/// <summary>
/// Ask is the default that ElnotiaProfile sets.
/// </summary>
public enum CloseToTrayMode
{
    Ask,
    MinimizeToTray,
    Close
}

public class WebNavLink
{
    public string Label { get; set; } = "";
    public string Url { get; set; } = "";
}

public class CustomSoundItem
{
    public string Name { get; set; } = "";
    public string FilePath { get; set; } = "";
}

/// <summary>
/// IsBuiltin marks entries that ship with the profile, such as the "bars" reactor.
/// </summary>
public class VisualizerReactorConfig
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string Emoji { get; set; } = "";
    public string BaseMode { get; set; } = "bars";
    public bool IsEnabled { get; set; } = true;
    public bool IsDefault { get; set; }
    public bool IsBuiltin { get; set; }
}

public class BannedChatUser
{
    public string UserId { get; set; } = "";
    public string Nickname { get; set; } = "";
    public DateTime BannedAt { get; set; }
}
