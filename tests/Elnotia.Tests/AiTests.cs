/*
 * Tests for the AI DJ brain, Piper speech synthesis, voice profiles and model downloads. Each test
 * builds Program's services in its own TestHome. Piper runs as an external process found through
 * PATH: either stubs/piper, or a shell wrapper around it written into a private bin folder. Ollama
 * and download hosts sit on ports with no listener, so the tests exercise fallback and failure
 * paths.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Elnotia.Audio;
using Microsoft.Extensions.DependencyInjection;
using NAudio.Wave;

namespace Elnotia.Tests;

public class AiTests
{
    private static ServiceProvider Services() => Program.AddElnotiaServices(new ServiceCollection()).BuildServiceProvider();

    [Fact]
    public async Task LinerNamesStationAndSongAndFallsBackWhenOllamaIsDown()
    {
        using var home = new TestHome();
        Directory.CreateDirectory(Path.Combine(home.Path, ".elnotia", "ai_dj"));
        // Vibe is written as the enum's integer value, and Ollama points at a port with no
        // listener.
        File.WriteAllText(Path.Combine(home.Path, ".elnotia", "ai_dj", "brain_config.json"),
            $"{{\"Vibe\": {(int)DjVibe.ClassicRock}, \"OllamaEndpoint\": \"http://127.0.0.1:{TestHome.FreePort()}\"}}");
        using var sp = Services();
        var brain = sp.GetRequiredService<AiDjBrainService>();
        var context = new StationBroadcastContext { StationName = "Night Owl FM", NextTrack = "Blue Moon", NextArtist = "The Marcels" };

        // With the default provider, the liner must name the station, the track and the artist.
        string template = await brain.GenerateLinerAsync(context);
        Assert.Contains("Night Owl FM", template);
        Assert.Contains("Blue Moon", template);
        Assert.Contains("The Marcels", template);

        brain.Config.Provider = DjBrainProvider.OllamaLocal;
        // An unreachable Ollama must still give the very same text, so a failed request falls back
        // to the same liner.
        Assert.Equal(template, await brain.GenerateLinerAsync(context));
    }

    [Fact]
    public async Task PiperSpeaksThroughStubAndVoiceProfileIsCreatedAndDeleted()
    {
        using var home = new TestHome();
        // The loop walks up from the test output folder until it finds a folder holding
        // stubs/piper.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "stubs", "piper"))) root = root.Parent;
        // Putting the stubs folder first on PATH, with ':' as the Unix separator, makes "piper"
        // resolve to stubs/piper.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root.FullName, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
        using var sp = Services();

        var piper = sp.GetRequiredService<PiperVoiceService>();
        var model = piper.Models[0];
        // The model's .onnx and config files only have to exist, so empty files and "{}" are
        // written.
        File.WriteAllText(model.OnnxPath, "");
        File.WriteAllText(model.ConfigPath, "{}");
        var pcm = await piper.SynthesizeSpeechAsync("Hello from the Elnotia studio", model.Id);
        // The PCM must be longer than 88200 bytes, which is 44100 × 4 / 2, or half a second at
        // 44100 frames of 4 bytes.
        Assert.True(pcm.Length > 44100 * 4 / 2);
        // The samples are read as 16-bit values, and a peak above 1000 shows the audio is not
        // silence.
        Assert.True(MemoryMarshal.Cast<byte, short>(pcm).ToArray().Max(s => Math.Abs((int)s)) > 1000);

        var wav = Path.Combine(home.Path, "me.wav");
        TestHome.WriteToneWav(wav);
        var voices = sp.GetRequiredService<VoiceProfileManager>();
        var profile = await voices.CreateProfileAsync("My Voice", wav, VoiceCloningEngineType.LocalNeuralCloner);
        // Reloading from disk shows the profile was persisted, not just held in memory.
        voices.LoadAllProfiles();
        Assert.Equal("My Voice", Assert.Single(voices.Profiles).Name);
        Assert.True(File.Exists(profile.ReferenceAudioPath));

        Assert.True(voices.DeleteProfile(profile.Id));
        voices.LoadAllProfiles();
        Assert.Empty(voices.Profiles);
        // Deleting a profile also removes its reference audio file.
        Assert.False(File.Exists(profile.ReferenceAudioPath));
    }

    [Fact]
    public async Task PiperSpeaksPastALongLogInACommaCultureAndIsStoppedAtItsTimeout()
    {
        using var home = new TestHome();
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "stubs", "piper"))) root = root.Parent;
        // A private bin folder placed first on PATH lets each step swap in a different "piper"
        // script.
        string bin = Directory.CreateDirectory(Path.Combine(home.Path, "bin")).FullName;
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        // Piper writes a sh script as "piper" and makes it executable for its owner.
        void Piper(string script)
        {
            File.WriteAllText(Path.Combine(bin, "piper"), "#!/bin/sh\n" + script);
            File.SetUnixFileMode(Path.Combine(bin, "piper"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        using var sp = Services();
        var piper = sp.GetRequiredService<PiperVoiceService>();
        var model = piper.Models[0];
        File.WriteAllText(model.OnnxPath, "");
        File.WriteAllText(model.ConfigPath, "{}");

        // The wrapper records its arguments and pours 20000 lines onto stderr, which the service
        // must drain without stalling. It then execs stubs/piper so real audio still comes back.
        Piper($"echo \"$@\" > {home.Path}/args\nyes 'piper: synthesizing' | head -n 20000 >&2\nexec {root.FullName}/stubs/piper \"$@\"\n");
        // de-DE writes decimals with a comma. The argument check below fails unless the length
        // scale is formatted with a dot.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        // A speed of 1.5 becomes length scale 1 / 1.5 = 0.666…, which is passed as "0.67".
        Assert.NotNull(await piper.SynthesizeSpeechAsync("Hello from the Elnotia studio", model.Id, 1.5f));
        Assert.EndsWith("--length-scale 0.67", File.ReadAllText(Path.Combine(home.Path, "args")).Trim());

        // exec keeps the shell's pid, so the recorded pid is that of the sleep the service must
        // stop.
        Piper($"echo $$ > {home.Path}/pid\nexec sleep 60\n");
        // A synthesis that runs past its timeout gives null.
        Assert.Null(await piper.SynthesizeSpeechAsync("Hello", model.Id));
        string stat = $"/proc/{File.ReadAllText(Path.Combine(home.Path, "pid")).Trim()}/stat";
        // Within 2 s, the process's /proc stat must be gone or show state Z, meaning it has
        // exited. This check needs Linux.
        Assert.True(SpinWait.SpinUntil(() => !File.Exists(stat) || File.ReadAllText(stat).Contains(") Z "), 2000));
    }

    [Fact]
    public async Task DownloadFromUnreachableHostReportsFailureAndKeepsCatalog()
    {
        using var home = new TestHome();
        using var sp = Services();
        // The port is one on which no listener is started, so every request to this URL fails.
        string closed = $"http://127.0.0.1:{TestHome.FreePort()}";

        var kokoro = sp.GetRequiredService<KokoroVoiceService>();
        kokoro.DownloadBaseUrl = closed;
        await kokoro.DownloadEngineAsync();
        Assert.StartsWith("Download failed", kokoro.StatusMessage);
        Assert.False(kokoro.IsEngineInstalled || kokoro.IsDownloading);
        // A failed engine download leaves no partial file in the kokoro models folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(home.Path, ".elnotia", "models", "kokoro")));

        var piper = sp.GetRequiredService<PiperVoiceService>();
        var model = piper.Models[0];
        // The model and its config both point at the unreachable host.
        model.ConfigUrl = model.OnnxUrl = closed + "/voice.onnx";
        Assert.False(await piper.DownloadModelAsync(model.Id));
        Assert.StartsWith("Download failed", model.StatusMessage);
        // The failed model is still among the four counted as not downloaded.
        Assert.Equal(4, piper.Models.Count(m => !m.IsDownloaded));
    }
}
