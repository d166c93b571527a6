namespace Elnotia.Audio;

/// <summary>
/// Where the AI DJ brain gets its liners: built-in templates, a local Ollama server or a cloud chat API.
/// </summary>
public enum DjBrainProvider
{
    SmartTemplates,
    OllamaLocal,
    CloudApi
}

/// <summary>
/// On-air personality that shapes the prompt and the template liners.
/// </summary>
public enum DjVibe
{
    HighEnergyTop40,
    LateNightChill,
    ClassicRock,
    ShortPunchy
}

/// <summary>
/// Saved automatic banter schedule of the brain's config.
/// </summary>
public class AutoBanterSchedule
{
}
