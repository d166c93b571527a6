/*
 * Writes three Lua scripts into ~/.elnotia/effects under a temporary HOME and loads the available
 * voice effect providers. Each effect under test runs on its own copy of a short 16-bit sine
 * buffer. The test checks that the built-in Robot effect and a script defining processBuffer
 * change the buffer. It also checks that a script without processBuffer only sets a name and that
 * a script touching files is not offered.
 */
using Elnotia.Audio;
using Microsoft.Extensions.DependencyInjection;

namespace Elnotia.Tests;

public class VoiceEffectTests
{
    [Fact]
    public void BuiltInAndLuaEffectsChangeTheBufferAndAScriptWithoutProcessBufferDoesNotNorOneReachingFiles()
    {
        using var home = new TestHome();
        string effects = Directory.CreateDirectory(Path.Combine(home.Path, ".elnotia", "effects")).FullName;
        File.WriteAllText(Path.Combine(effects, "invert.lua"),
            "function processBuffer(buf) for i = 0, buf.Length - 1 do buf[i] = 255 - buf[i] end end");
        File.WriteAllText(Path.Combine(effects, "idle.lua"), "name = 'Idle'");
        string written = Path.Combine(home.Path, "written.txt");
        File.WriteAllText(Path.Combine(effects, "files.lua"), $"io.open('{written}', 'w'):close() os.execute('touch {written}')");
        using var services = Program.AddElnotiaServices(new ServiceCollection()).BuildServiceProvider();
        var providers = services.GetRequiredService<VoiceEffectLoader>().AvailableProviders;

        // 17640 bytes hold 8820 16-bit samples; i / 2 is integer division, so each value is
        // written twice in a row, which gives 4410 frames (0.1 s at 44.1 kHz) of a 220 Hz tone.
        var voice = new byte[4410 * 4];
        for (int i = 0; i < voice.Length / 2; i++)
            BitConverter.TryWriteBytes(voice.AsSpan(i * 2), (short)(8000 * Math.Sin(i / 2 * 2 * Math.PI * 220 / 44100)));
        byte[] Run(string id)
        {
            // Cloning keeps every effect starting from the same input.
            var buffer = (byte[])voice.Clone();
            providers.Single(p => p.Id == id).Process(buffer);
            return buffer;
        }

        Assert.NotEqual(voice, Run(nameof(VoiceEffect.Robot)));
        // The script maps each byte b to 255 - b, so a byte of 64 becomes 191.
        Assert.Equal(voice.Select(b => (byte)(255 - b)), Run("lua:invert.lua"));
        Assert.Equal("Idle", providers.Single(p => p.Id == "lua:idle.lua").Name);
        Assert.Equal(voice, Run("lua:idle.lua"));
        // The file-touching script is not listed as a provider, and the file it names is never
        // created.
        Assert.DoesNotContain(providers, p => p.Id == "lua:files.lua");
        Assert.False(File.Exists(written));
    }
}
