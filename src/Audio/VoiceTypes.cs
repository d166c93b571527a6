namespace Elnotia.Audio;

/// <summary>
/// Engine that speaks with a custom voice profile cloned from reference audio.
/// </summary>
public enum VoiceCloningEngineType
{
    LocalNeuralCloner
}

/// <summary>
/// A voice the AI co-host can speak with, as listed in its voice picker.
/// </summary>
public class InstalledVoiceItem
{
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Gender { get; set; } = string.Empty;
    public string Culture { get; set; } = string.Empty;
    public bool IsNeural { get; set; }
}
