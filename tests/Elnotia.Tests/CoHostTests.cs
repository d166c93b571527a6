/*
 * Tests the AI co-host against Program's services, with Ollama on a port that has no listener and
 * Piper run through stubs/piper. A track start yields a spoken liner only while the station mixer
 * is running, and a pending liner is used once. A cloned voice profile shows up in a fresh
 * provider and disappears after deletion. Peak reads two seconds of mixed PCM to confirm the
 * speech reached the mixer.
 */
using System.Runtime.InteropServices;
using Elnotia.Audio;
using Elnotia.Server;
using Microsoft.Extensions.DependencyInjection;
using NAudio.Wave;

namespace Elnotia.Tests;

public class CoHostTests
{
    [Fact]
    public async Task TrackStartPutsALinerNamingTheTrackOnTheStationMixer()
    {
        using var home = new TestHome();
        using var sp = Studio(home);
        var host = sp.GetRequiredService<AiCoHostService>();
        var mixer = sp.GetRequiredService<IMultiStationManager>().GetActiveStation().Mixer;
        // Before mixing starts, a track start gives an empty liner.
        Assert.Equal("", await host.OnTrackStarted("Night Owl FM", "Blue Moon", "The Marcels")); // off air
        mixer.StartMixing(null, null, CancellationToken.None);

        // The voice chosen by default is a Piper voice.
        Assert.StartsWith("piper:", host.SelectedVoiceName);
        Assert.Equal("You're listening to Night Owl FM, home of commercial-free music. Up next, here's Blue Moon by The Marcels!",
            await host.OnTrackStarted("Night Owl FM", "Blue Moon", "The Marcels"));
        // A peak above 0.1 of full scale shows the liner audio reached the mixed stream.
        Assert.True(await Peak(mixer) > 0.1);

        sp.GetRequiredService<AiDjBrainService>().Config.Provider = DjBrainProvider.OllamaLocal; // closed port
        // With Ollama unreachable, the liner must still name the station, the track and the
        // artist.
        var liner = await host.OnTrackStarted("Night Owl FM", "Blue Moon", "The Marcels");
        Assert.True(liner.Contains("Night Owl FM") && liner.Contains("Blue Moon") && liner.Contains("The Marcels"), liner);
        mixer.StopMixing();
    }

    [Fact]
    public async Task CustomVoiceIsListedSpeaksThroughPiperAndIsDeleted()
    {
        using var home = new TestHome();
        var wav = Path.Combine(home.Path, "me.wav");
        TestHome.WriteToneWav(wav);
        string name;
        using (var first = Studio(home))
            name = "custom:" + (await first.GetRequiredService<AiCoHostService>().ProfileManager.CreateProfileAsync("Me", wav, VoiceCloningEngineType.LocalNeuralCloner)).Id;

        using var sp = Studio(home);
        var host = sp.GetRequiredService<AiCoHostService>();
        Assert.Contains(host.AvailableVoices, v => v.Name == name && v.DisplayName == "Me (Cloned Profile)");
        host.SelectedVoiceName = name;
        var mixer = sp.GetRequiredService<IMultiStationManager>().GetActiveStation().Mixer;
        mixer.StartMixing(null, null, CancellationToken.None);
        // A pending liner replaces the generated one for this track start and is then cleared.
        host.PendingNextTrackLiner = "Stay tuned for the news.";
        Assert.Equal("Stay tuned for the news.", await host.OnTrackStarted("Night Owl FM", "Blue Moon", "The Marcels"));
        Assert.Null(host.PendingNextTrackLiner);
        Assert.True(await Peak(mixer) > 0.1);
        mixer.StopMixing();

        // Removing the "custom:" prefix leaves the profile id that DeleteProfile expects.
        Assert.True(host.ProfileManager.DeleteProfile(name["custom:".Length..]));
        using var after = Studio(home);
        // A new provider lists no custom voice, so the deletion reached disk.
        Assert.DoesNotContain(after.GetRequiredService<AiCoHostService>().AvailableVoices, v => v.Name.StartsWith("custom:"));
    }

    /// <summary>The services as Program registers them, with Ollama on a closed port and a Piper model spoken by stubs/piper.</summary>
    private static ServiceProvider Studio(TestHome home)
    {
        var aiDir = Directory.CreateDirectory(Path.Combine(home.Path, ".elnotia", "ai_dj")).FullName;
        File.WriteAllText(Path.Combine(aiDir, "brain_config.json"), $"{{\"OllamaEndpoint\": \"http://127.0.0.1:{TestHome.FreePort()}\"}}");
        var models = Directory.CreateDirectory(Path.Combine(home.Path, ".elnotia", "models", "piper")).FullName;
        // Empty model and config files are written so the service finds this voice's files.
        File.WriteAllText(Path.Combine(models, "en_US-lessac-medium.onnx"), "");
        File.WriteAllText(Path.Combine(models, "en_US-lessac-medium.onnx.json"), "{}");
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "stubs", "piper"))) root = root.Parent;
        // stubs is put first on PATH so that "piper" runs stubs/piper.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root.FullName, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
        return Program.AddElnotiaServices(new ServiceCollection()).BuildServiceProvider();
    }

    /// <summary>Loudest sample of the mixer's next two seconds.</summary>
    private static async Task<double> Peak(AudioDuckingMixer mixer)
    {
        double peak = 0;
        // 2 × 44100 × 4 = 352800 bytes, which is two seconds of 4-byte frames.
        for (int bytes = 0; bytes < 2 * 44100 * 4;)
        {
            // Each read times out after 5 s, so a stalled mixer fails the test instead of hanging
            // it.
            var chunk = await mixer.MixedStream.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));
            bytes += chunk.Length;
            // Dividing by 32768 scales the 16-bit peak into the 0–1 range.
            peak = Math.Max(peak, MemoryMarshal.Cast<byte, short>(chunk).ToArray().Max(s => Math.Abs((int)s)) / 32768.0);
        }
        return peak;
    }
}
