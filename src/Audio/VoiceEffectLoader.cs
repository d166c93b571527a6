namespace Elnotia.Audio;

/// <summary>
/// Lists the voice effects: one built-in provider per <see cref="VoiceEffect"/>, then one Lua
/// provider per script in ~/.elnotia/effects (read once, at start).
/// </summary>
public class VoiceEffectLoader
{
    public IReadOnlyList<IVoiceChangerProvider> AvailableProviders { get; }

    public VoiceEffectLoader()
    {
        var providers = new List<IVoiceChangerProvider>();
        foreach (var effect in Enum.GetValues<VoiceEffect>())
            providers.Add(new BuiltInVoiceChangerProvider(effect.ToString(), effect.ToString(), effect));

        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".elnotia", "effects");
        if (Directory.Exists(folder))
        {
            foreach (var file in Directory.GetFiles(folder, "*.lua").Order())
            {
                try
                {
                    providers.Add(new LuaScriptProvider("lua:" + Path.GetFileName(file), file));
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[VoiceEffectLoader] Skipped {file}: {ex.Message}");
                }
            }
        }
        AvailableProviders = providers;
    }
}
