using NAudio.Wave;

namespace Elnotia.Audio;

/// <summary>
/// A voice changer provider that processes audio buffers with one of the built-in voice effects.
/// </summary>
public class BuiltInVoiceChangerProvider : IVoiceChangerProvider
{
    /// <summary>
    /// The effect is fixed at construction, and each provider owns its own processor instance.
    /// </summary>
    public string Id { get; }
    public string Name { get; }

    private readonly VoiceEffect _effect;
    private readonly VoiceChangerProcessor _processor = new VoiceChangerProcessor();

    public BuiltInVoiceChangerProvider(string id, string name, VoiceEffect effect)
    {
        Id = id;
        Name = name;
        _effect = effect;
    }

    public void Process(byte[] buffer)
    {
        // Every call applies the same effect chosen at construction.
        _processor.Process(buffer, _effect);
    }
}
