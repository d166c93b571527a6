namespace Elnotia.Audio;

/// <summary>
/// A voice effect the microphone can apply: it changes a buffer of 16-bit stereo PCM in place.
/// </summary>
public interface IVoiceChangerProvider
{
    string Id { get; }
    string Name { get; }
    void Process(byte[] buffer);
}
