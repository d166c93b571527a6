/*
 * Turns each track start into a spoken liner on the active station's mixer. OnTrackStarted picks
 * the text: a queued liner, a filled-in template, or the DJ brain's output. SpeakAsync then routes
 * it to a voice engine by the prefix of SelectedVoiceName, and ToPcm converts whatever WAV the
 * engine produced to the mixer's 16-bit stereo 44.1 kHz format. The voice list is rebuilt whenever
 * the Piper or Kokoro service reports a status change, while system voices are read once at
 * construction. Failures are logged and end in an empty result or null instead of an exception.
 */
using System.Diagnostics;
using System.Speech.Synthesis;
using System.Text.Json;
using Elnotia.Server;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Elnotia.Audio;

/// <summary>
/// The AI co-host: when a track starts it takes the liner queued for it or asks the DJ brain for
/// one, speaks it with the selected voice and plays it into the active station's mixer. Voices are
/// named "piper:&lt;model id&gt;", "kokoro:&lt;voice&gt;", "sapi:&lt;system voice&gt;" and
/// "custom:&lt;profile id&gt;".
/// </summary>
public class AiCoHostService
{
    /// <summary>
    /// Placeholders in braces are replaced by OnTrackStarted; this text is used only when no saved
    /// prompt supplies a non-blank template.
    /// </summary>
    private const string DefaultLinerTemplate =
        "You're listening to {StationName}, home of commercial-free music. Up next, here's {TrackTitle} by {Artist}!";
    /// <summary>
    /// The first letter of each id picks the culture ('a' gives en-US, anything else en-GB) and the
    /// second the gender ('f' female, else male), so "bm_george" is listed as a male en-GB voice.
    /// </summary>
    private static readonly string[] KokoroVoices = { "af_heart", "af_bella", "af_nicole", "am_michael", "am_fenrir", "bf_emma", "bm_george" };
    /// <summary>
    /// Run with python -c, so sys.argv[1] to sys.argv[5] are the model file, voice bank, voice id,
    /// text and output WAV path, in the order SpeakKokoroAsync adds them.
    /// </summary>
    private const string KokoroScript =
        "import sys, soundfile; from kokoro_onnx import Kokoro; " +
        "s, r = Kokoro(sys.argv[1], sys.argv[2]).create(sys.argv[4], voice=sys.argv[3]); soundfile.write(sys.argv[5], s, r)";

    private readonly AiDjBrainService _brain;
    private readonly PiperVoiceService _piper;
    private readonly KokoroVoiceService _kokoro;
    private readonly IMultiStationManager _stations;
    private readonly string _aiDjDir;
    private readonly string _kokoroDir;
    /// <summary>
    /// Filled once in the constructor; RefreshVoices re-adds these entries each time without asking
    /// the speech engine again.
    /// </summary>
    private readonly List<InstalledVoiceItem> _systemVoices = new();

    public VoiceProfileManager ProfileManager { get; }
    public List<InstalledVoiceItem> AvailableVoices { get; } = new();
    public string SelectedVoiceName { get; set; }
    /// <summary>Spoken at the next track start instead of a generated liner, then cleared.</summary>
    public string? PendingNextTrackLiner { get; set; }
    /// <summary>
    /// Lets OnTrackStarted check, after the slow synthesis step, which track is actually on air.
    /// </summary>
    public Func<(string Title, string Artist)>? OnGetLiveTrackInfo { get; set; }
    public Func<string>? OnGetStationName { get; set; }

    public AiCoHostService(AiDjBrainService brain, PiperVoiceService piper, KokoroVoiceService kokoro,
        VoiceProfileManager profileManager, IMultiStationManager stations)
    {
        _brain = brain;
        _piper = piper;
        _kokoro = kokoro;
        _stations = stations;
        ProfileManager = profileManager;
        // Same base folder the Kokoro service downloads into, so _kokoroDir points at its engine
        // files.
        var elnotiaDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".elnotia");
        _aiDjDir = Path.Combine(elnotiaDir, "ai_dj");
        _kokoroDir = Path.Combine(elnotiaDir, "models", "kokoro");

        // Enumerating SAPI voices can throw where the speech engine is unavailable; the co-host
        // then simply lists no "sapi:" voices.
        try
        {
            using var synth = new SpeechSynthesizer();
            foreach (var v in synth.GetInstalledVoices().Where(v => v.Enabled))
            {
                _systemVoices.Add(new InstalledVoiceItem { Name = "sapi:" + v.VoiceInfo.Name, DisplayName = v.VoiceInfo.Name, Gender = v.VoiceInfo.Gender.ToString(), Culture = v.VoiceInfo.Culture.Name });
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AiCoHostService] No system voices: {ex.Message}");
        }

        // Must run before the next line so the default selection sees a filled list; Piper models
        // come first, so the default is the first downloaded Piper model, then a Kokoro voice,
        // then a system voice, else "".
        RefreshVoices();
        SelectedVoiceName = AvailableVoices.FirstOrDefault()?.Name ?? "";
        // Downloaded or deleted Piper models and the Kokoro engine show up in the list.
        _piper.OnStatusChanged += RefreshVoices;
        _kokoro.OnStatusChanged += RefreshVoices;
    }

    private void RefreshVoices()
    {
        var voices = new List<InstalledVoiceItem>();
        // The order of these AddRange calls sets both the listed order and which voice is used
        // when none is selected.
        voices.AddRange(_piper.Models.Where(m => m.IsDownloaded).Select(m => new InstalledVoiceItem
            { Name = "piper:" + m.Id, DisplayName = m.DisplayName, Gender = m.Gender, Culture = "en-US", IsNeural = true }));
        if (_kokoro.IsEngineInstalled)
        {
            voices.AddRange(KokoroVoices.Select(v => new InstalledVoiceItem
                { Name = "kokoro:" + v, DisplayName = $"{v} (Kokoro-82M)", Gender = v[1] == 'f' ? "Female" : "Male", Culture = v[0] == 'a' ? "en-US" : "en-GB", IsNeural = true }));
        }
        voices.AddRange(_systemVoices);
        voices.AddRange(ProfileManager.Profiles.Select(p => new InstalledVoiceItem
            { Name = "custom:" + p.Id, DisplayName = $"{p.Name} (Cloned Profile)", Gender = "Custom Cloned", Culture = "User Voice", IsNeural = true }));

        // Status events fire on every download step; the list only changes when the voices do.
        if (!voices.Select(v => v.Name).SequenceEqual(AvailableVoices.Select(v => v.Name)))
        {
            // Cleared and refilled in place, since the property has no setter and any holder of
            // AvailableVoices keeps the same list instance.
            AvailableVoices.Clear();
            AvailableVoices.AddRange(voices);
        }
    }

    /// <summary>
    /// Puts a liner for the new track on air while the active station's mixer runs. Returns the
    /// liner played, or "" when nothing went on air.
    /// </summary>
    public async Task<string> OnTrackStarted(string stationName, string title, string artist, string? requester = null)
    {
        try
        {
            // The active station is looked up on each call; with its mixer stopped no liner is
            // generated or synthesized at all.
            var mixer = _stations.GetActiveStation().Mixer;
            if (!mixer.IsMixing) return "";
            if (string.IsNullOrWhiteSpace(stationName)) stationName = OnGetStationName?.Invoke() ?? "";

            // Taken and cleared before speaking, so a queued liner is used once even if synthesis
            // or the on-air check later drops it.
            string liner = PendingNextTrackLiner;
            PendingNextTrackLiner = null;
            if (string.IsNullOrWhiteSpace(liner))
            {
                // Plain string replacement: unknown placeholders stay as written, a blank
                // requester becomes "you", and {Time} is local time such as "3:05 PM".
                string template = LoadLinerTemplate()
                    .Replace("{StationName}", stationName).Replace("{TrackTitle}", title).Replace("{Artist}", artist)
                    .Replace("{RequesterName}", string.IsNullOrWhiteSpace(requester) ? "you" : requester)
                    .Replace("{Time}", DateTime.Now.ToString("h:mm tt"));
                // With SmartTemplates the filled template is the liner; other providers receive it
                // as CustomNotes and return their own text.
                liner = _brain.Config.Provider == DjBrainProvider.SmartTemplates
                    ? template
                    : await _brain.GenerateLinerAsync(new StationBroadcastContext
                        { StationName = stationName, CurrentTrack = title, CurrentArtist = artist, RequesterName = requester, CustomNotes = template });
            }

            // Synthesis can take seconds, which is why the on-air check runs after it; with no
            // callback or a blank live title the liner goes through.
            var pcm = await SpeakAsync(liner);
            if (pcm == null)
            {
                Console.WriteLine($"[AiCoHostService] No voice could speak the liner: {liner}");
                return "";
            }
            // A liner made for a track that is no longer on air is dropped.
            if (OnGetLiveTrackInfo?.Invoke() is { } live && !string.IsNullOrWhiteSpace(live.Title) && !string.Equals(live.Title, title, StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine($"[AiCoHostService] '{title}' is no longer on air; liner dropped");
                return "";
            }
            // Only queued here; the mixer picks it up at its next tick and mixes it over the music
            // once.
            mixer.PlaySoundEffect(pcm);
            Console.WriteLine($"[AiCoHostService] On air: {liner}");
            return liner;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AiCoHostService] Liner failed: {ex.Message}");
            return "";
        }
    }

    /// <summary>
    /// The Dashboard's liner prompts are saved in ai_dj/custom_prompts.json; the co-host uses the
    /// one the Dashboard selects on load (the default song intro, else the first).
    /// </summary>
    private string LoadLinerTemplate()
    {
        try
        {
            var path = Path.Combine(_aiDjDir, "custom_prompts.json");
            if (File.Exists(path))
            {
                var prompts = JsonSerializer.Deserialize<List<Dictionary<string, string>>>(File.ReadAllText(path));
                // Prefers the prompt with Id "default-song-intro", else the first in the file; if
                // the chosen prompt's Template is blank the default template is used rather than
                // another prompt.
                var chosen = prompts?.FirstOrDefault(p => p.GetValueOrDefault("Id") == "default-song-intro") ?? prompts?.FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(chosen?.GetValueOrDefault("Template"))) return chosen["Template"];
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AiCoHostService] Error loading liner prompts: {ex.Message}");
        }
        return DefaultLinerTemplate;
    }

    private async Task<byte[]?> SpeakAsync(string text)
    {
        // An empty selection uses the first listed voice; a name with no colon gives kind "" and
        // goes straight to the Piper fallback.
        string voice = string.IsNullOrEmpty(SelectedVoiceName) ? AvailableVoices.FirstOrDefault()?.Name ?? "" : SelectedVoiceName;
        int colon = voice.IndexOf(':');
        // For "kokoro:af_bella" colon is 6, kind is "kokoro" and id "af_bella"; with colon -1, id
        // is the whole string.
        string kind = colon < 0 ? "" : voice[..colon], id = voice[(colon + 1)..];
        byte[]? pcm = kind switch
        {
            "piper" => await _piper.SynthesizeSpeechAsync(text, id),
            "kokoro" => await SpeakKokoroAsync(text, id),
            "sapi" => SpeakSystem(text, id),
            _ => null
        };
        // A Piper voice that returns null gets no second try; any other kind, including "custom:"
        // which matches no case, tries the preferred downloaded Piper model, then any downloaded
        // one.
        if (pcm == null && kind != "piper")
        {
            // Custom profiles need a voice-cloning engine, which is not part of this build.
            Console.WriteLine($"[AiCoHostService] Voice '{voice}' cannot speak here; falling back to Piper");
            var model = _piper.Models.FirstOrDefault(m => m.Id == _piper.Config.PreferredModelId && m.IsDownloaded)
                ?? _piper.Models.FirstOrDefault(m => m.IsDownloaded);
            if (model != null) pcm = await _piper.SynthesizeSpeechAsync(text, model.Id);
        }
        return pcm;
    }

    private async Task<byte[]?> SpeakKokoroAsync(string text, string voice)
    {
        // Returning null here lets SpeakAsync fall back to Piper without starting a process.
        if (!_kokoro.IsEngineInstalled || !_kokoro.IsPythonAvailable()) return null;
        // A fresh GUID per call keeps overlapping liners from writing the same temp file.
        var wav = Path.Combine(Path.GetTempPath(), $"kokoro_out_{Guid.NewGuid():N}.wav");
        try
        {
            var psi = new ProcessStartInfo(OperatingSystem.IsWindows() ? "python" : "python3")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
            // ArgumentList passes each item as its own argument, so liner text with spaces or
            // quotes reaches sys.argv unchanged.
            foreach (var arg in new[] { "-c", KokoroScript, Path.Combine(_kokoroDir, "kokoro-v1.0.int8.onnx"), Path.Combine(_kokoroDir, "voices-v1.0.bin"), voice, text, wav })
                psi.ArgumentList.Add(arg);
            using var process = Process.Start(psi);
            // Standard error is drained before waiting so the child cannot block on a full pipe;
            // the 60 s limit covers only the wait for exit, and a timeout lands in the catch.
            string error = await process.StandardError.ReadToEndAsync();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            await process.WaitForExitAsync(cts.Token);
            if (process.ExitCode != 0)
            {
                Console.WriteLine($"[AiCoHostService] Kokoro failed: {error.Trim()}");
                return null;
            }
            // Any WAV format Kokoro writes is accepted, since ToPcm converts it.
            using var reader = new WaveFileReader(wav);
            return ToPcm(reader);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AiCoHostService] Kokoro failed: {ex.Message}");
            return null;
        }
        finally
        {
            // Runs on every path, including failures before the file was written; delete errors
            // are ignored.
            try { File.Delete(wav); } catch { }
        }
    }

    private static byte[]? SpeakSystem(string text, string voiceName)
    {
        try
        {
            using var synth = new SpeechSynthesizer();
            // Throws for a voice name that is not installed or enabled, which the catch turns into
            // null.
            synth.SelectVoice(voiceName);
            using var ms = new MemoryStream();
            synth.SetOutputToWaveStream(ms);
            synth.Speak(text);
            // After Speak the stream sits at its end; rewinding lets WaveFileReader parse the
            // header from the start.
            ms.Position = 0;
            using var reader = new WaveFileReader(ms);
            return ToPcm(reader);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AiCoHostService] System voice failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>WAV audio as 16-bit stereo PCM at 44.1 kHz, the mixer's format.</summary>
    private static byte[] ToPcm(WaveStream wav)
    {
        ISampleProvider samples = wav.ToSampleProvider();
        // Channel conversion comes before resampling; a stereo 22.05 kHz source, for example,
        // skips this step and only goes through the resampler.
        if (samples.WaveFormat.Channels == 1) samples = new MonoToStereoSampleProvider(samples);
        if (samples.WaveFormat.SampleRate != 44100) samples = new WdlResamplingSampleProvider(samples, 44100);
        // Turns the float samples back into 16-bit, so each output frame is 4 bytes.
        var pcm = samples.ToWaveProvider16();
        using var ms = new MemoryStream();
        // The whole converted stream is copied into memory in 8 KB reads until the source WAV
        // ends.
        var buffer = new byte[8192];
        int read;
        while ((read = pcm.Read(buffer)) > 0) ms.Write(buffer, 0, read);
        return ms.ToArray();
    }
}
