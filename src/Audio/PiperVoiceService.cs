/*
 * Manages a fixed catalog of four Piper voice models: it builds download addresses and local paths
 * for each, fetches missing model files into temporary files and moves them into place, and runs
 * the piper executable on text to produce speech. The constructor creates the models folder, fills
 * Models, loads the JSON config and, when AutoDownload is set, starts one background download
 * without awaiting it. Download and delete calls change the shared PiperModelInfo objects and
 * raise OnStatusChanged so listeners can re-read their state. Synthesis uses only models whose two
 * files both exist, and turns piper's WAV output into 44.1 kHz stereo 16-bit PCM bytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Elnotia.Audio
{
    /// <summary>
    /// One catalog entry, combining fixed download data with the mutable progress state that
    /// DownloadModelAsync and DeleteModel write into while listeners read it.
    /// </summary>
    public class PiperModelInfo
    {
        /// <summary>
        /// The Id doubles as the local file base name and the remote file name, so
        /// "en_US-amy-medium" becomes "en_US-amy-medium.onnx" and "en_US-amy-medium.onnx.json".
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string Gender { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string OnnxUrl { get; set; } = string.Empty;
        public string ConfigUrl { get; set; } = string.Empty;
        
        public string OnnxPath { get; set; } = string.Empty;
        public string ConfigPath { get; set; } = string.Empty;
        
        /// <summary>
        /// Recomputed from the disk on every read, so deleting or moving files elsewhere changes it
        /// at once with no flag to reset; a half-written download never counts because it lives
        /// under a ".tmp" name.
        /// </summary>
        public bool IsDownloaded => File.Exists(OnnxPath) && File.Exists(ConfigPath);
        public bool IsDownloading { get; set; } = false;
        public int DownloadProgressPct { get; set; } = 0;
        public string StatusMessage { get; set; } = string.Empty;
    }

    /// <summary>
    /// Persisted as indented JSON in ConfigFilePath; properties absent from the file keep these
    /// initial values when it is deserialized.
    /// </summary>
    public class PiperConfig
    {
        public bool AutoDownload { get; set; }
        public string PreferredModelId { get; set; } = "en_US-lessac-medium";
    }

    /// <summary>
    /// Manages offline neural text-to-speech (TTS) using the Piper engine (https://github.com/rhasspy/piper).
    /// Provides model catalog, auto-download progress, JSON config persistence, and WAV-to-PCM conversion.
    /// </summary>
    public class PiperVoiceService
    {
        /// <summary>
        /// One client is shared by every instance; redirects are followed because the model hosting
        /// answers resolve requests with a redirect to the stored file.
        /// </summary>
        private static readonly HttpClient _http = new(new HttpClientHandler { AllowAutoRedirect = true })
        {
            Timeout = TimeSpan.FromMinutes(10)
        };

        public string ModelsDirectory { get; }
        public string ConfigFilePath { get; }
        public PiperConfig Config { get; private set; } = new PiperConfig();
        public List<PiperModelInfo> Models { get; } = new List<PiperModelInfo>();
        
        /// <summary>
        /// Carries no arguments, so handlers must re-read Models or Config; after an await it may
        /// be raised on a background continuation rather than the caller's thread.
        /// </summary>
        public event Action? OnStatusChanged;

        public PiperVoiceService()
        {
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // With a user profile at C:\Users\me this becomes C:\Users\me\.elnotia\models\piper,
            // which also holds the config file.
            ModelsDirectory = Path.Combine(userProfile, ".elnotia", "models", "piper");
            ConfigFilePath = Path.Combine(ModelsDirectory, "piper_config.json");

            // A failure here is only logged, so construction still succeeds; later writes into the
            // folder then fail inside their own try blocks.
            try
            {
                if (!Directory.Exists(ModelsDirectory))
                {
                    Directory.CreateDirectory(ModelsDirectory);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[PiperVoiceService] Failed creating models directory: {ex.Message}");
            }

            // The catalog must exist before the auto-download check below, which searches Models
            // for the first missing entry.
            InitializeCatalog();
            LoadConfig();

            // Start downloading in the background if enabled
            if (Config.AutoDownload)
            {
                // Started without awaiting so the constructor returns at once; any exception is
                // caught inside DownloadModelAsync and ends up in the model's StatusMessage.
                _ = AutoDownloadMissingModelsAsync();
            }
        }

        private void InitializeCatalog()
        {
            var catalog = new List<(string Id, string Name, string Gender, string Desc, string Folder)>
            {
                ("en_US-lessac-medium", "Lessac", "Female (Warm & Clear)", "Natural broadcast announcer tone with smooth inflection", "en_US-lessac-medium"),
                ("en_US-bryce-medium", "Bryce", "Male (Radio Jock)", "Deep resonant radio presenter timbre for high-energy talkover", "en_US-bryce-medium"),
                ("en_US-amy-medium", "Amy", "Female (Friendly)", "Conversational, bright, and articulate for daytime radio", "en_US-amy-medium"),
                ("en_US-ryan-medium", "Ryan", "Male (Contemporary)", "Youthful, modern rock & alternative voice", "en_US-ryan-medium")
            };

            foreach (var item in catalog)
            {
                var onnxPath = Path.Combine(ModelsDirectory, $"{item.Id}.onnx");
                var configPath = Path.Combine(ModelsDirectory, $"{item.Id}.onnx.json");

                // Maps each catalog Id to its remote speaker/quality folder; every Id in the list
                // above has its own case, and any other Id would fall back to the lessac folder.
                var folder = item.Id switch
                {
                    "en_US-lessac-medium" => "lessac/medium",
                    "en_US-bryce-medium" => "bryce/medium",
                    "en_US-amy-medium" => "amy/medium",
                    "en_US-ryan-medium" => "ryan/medium",
                    _ => "lessac/medium"
                };
                
                var onnxUrl = $"https://huggingface.co/rhasspy/piper-voices/resolve/v1.0.0/en/en_US/{folder}/{item.Id}.onnx";
                var configUrl = $"https://huggingface.co/rhasspy/piper-voices/resolve/v1.0.0/en/en_US/{folder}/{item.Id}.onnx.json";

                Models.Add(new PiperModelInfo
                {
                    Id = item.Id,
                    Name = item.Name,
                    DisplayName = $"{item.Name} ({item.Gender} - Offline Neural)",
                    Gender = item.Gender,
                    Description = item.Desc,
                    OnnxUrl = onnxUrl,
                    ConfigUrl = configUrl,
                    OnnxPath = onnxPath,
                    ConfigPath = configPath
                });
            }
        }

        public void LoadConfig()
        {
            try
            {
                // A missing file, unreadable JSON or a JSON null all leave the current Config in
                // place, so the defaults survive a first run.
                if (File.Exists(ConfigFilePath))
                {
                    var json = File.ReadAllText(ConfigFilePath);
                    var cfg = JsonSerializer.Deserialize<PiperConfig>(json);
                    if (cfg != null)
                    {
                        Config = cfg;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[PiperVoiceService] Error loading config: {ex.Message}");
            }
        }

        public void SaveConfig()
        {
            try
            {
                var json = JsonSerializer.Serialize(Config, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(ConfigFilePath, json);
                // Raised only after the write succeeds; a failed save is logged and listeners are
                // not told.
                OnStatusChanged?.Invoke();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[PiperVoiceService] Error saving config: {ex.Message}");
            }
        }

        public void SetAutoDownload(bool enabled)
        {
            Config.AutoDownload = enabled;
            // Saved before the download starts so the choice persists even if the download later
            // fails.
            SaveConfig();
            if (enabled)
            {
                _ = AutoDownloadMissingModelsAsync();
            }
        }

        /// <summary>
        /// Downloads at most one model per call; models already on disk or in progress are skipped,
        /// so repeated calls do not fetch the same model twice.
        /// </summary>
        public async Task AutoDownloadMissingModelsAsync()
        {
            // Download the first missing model
            var missing = Models.FirstOrDefault(m => !m.IsDownloaded && !m.IsDownloading);
            if (missing != null)
            {
                await DownloadModelAsync(missing.Id);
            }
        }

        public async Task<bool> DownloadModelAsync(string modelId)
        {
            var model = Models.FirstOrDefault(m => m.Id == modelId);
            // Returns false for unknown ids and for a model already downloading, which keeps two
            // transfers from writing the same temp files.
            if (model == null || model.IsDownloading) return false;

            model.IsDownloading = true;
            model.DownloadProgressPct = 0;
            model.StatusMessage = "Starting download...";
            OnStatusChanged?.Invoke();

            // Both files are written under ".tmp" names so a crash or failure mid-transfer never
            // leaves a partial file where IsDownloaded would accept it.
            var tempOnnx = model.OnnxPath + ".tmp";
            var tempConfig = model.ConfigPath + ".tmp";

            try
            {
                // 1. Download lightweight JSON config first
                model.StatusMessage = "Fetching voice configuration...";
                OnStatusChanged?.Invoke();
                using (var cfgResp = await _http.GetAsync(model.ConfigUrl))
                {
                    cfgResp.EnsureSuccessStatusCode();
                    var data = await cfgResp.Content.ReadAsByteArrayAsync();
                    await File.WriteAllBytesAsync(tempConfig, data);
                }

                // 2. Download huge .onnx weights with real-time progress streaming
                model.StatusMessage = "Downloading neural voice weights (~35 MB)...";
                OnStatusChanged?.Invoke();
                
                // Headers-only completion lets the large body be read as a stream in 80 KB pieces
                // instead of being buffered whole in memory.
                using (var onnxResp = await _http.GetAsync(model.OnnxUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    onnxResp.EnsureSuccessStatusCode();
                    var totalBytes = onnxResp.Content.Headers.ContentLength;
                    using (var contentStream = await onnxResp.Content.ReadAsStreamAsync())
                    using (var fs = new FileStream(tempOnnx, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                    {
                        var buffer = new byte[81920];
                        long totalRead = 0;
                        int read;
                        while ((read = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await fs.WriteAsync(buffer, 0, read);
                            totalRead += read;
                            // Without a positive Content-Length no percentage is reported, and the
                            // status stays at the earlier message until the transfer ends.
                            if (totalBytes.HasValue && totalBytes.Value > 0)
                            {
                                // For example, 17,825,792 of 35,651,584 bytes gives 1,782,579,200
                                // / 35,651,584 = 50%, and the message shows 17 MB because each
                                // division truncates; the event fires only when the whole
                                // percentage changes, at most about 100 times.
                                int currentPct = (int)((totalRead * 100) / totalBytes.Value);
                                if (currentPct != model.DownloadProgressPct)
                                {
                                    model.DownloadProgressPct = currentPct;
                                    model.StatusMessage = $"Downloading: {currentPct}% ({totalRead / 1024 / 1024} MB)";
                                    OnStatusChanged?.Invoke();
                                }
                            }
                        }
                    }
                }

                // 3. Move temp files to final resting place
                if (File.Exists(model.ConfigPath)) File.Delete(model.ConfigPath);
                // Old final files are removed first so File.Move, which does not overwrite here,
                // can place the new ones.
                if (File.Exists(model.OnnxPath)) File.Delete(model.OnnxPath);
                
                File.Move(tempConfig, model.ConfigPath);
                File.Move(tempOnnx, model.OnnxPath);

                model.StatusMessage = "Ready";
                model.DownloadProgressPct = 100;
                OnStatusChanged?.Invoke();
                return true;
            }
            catch (Exception ex)
            {
                // Failure keeps whatever final files existed before, because the old files are
                // only deleted after both transfers succeed.
                model.StatusMessage = $"Download failed: {ex.Message}";
                Console.WriteLine($"[PiperVoiceService] Download error for {modelId}: {ex.Message}");
                return false;
            }
            finally
            {
                // Runs on success and failure alike; after a successful move the temp files no
                // longer exist, so the deletes only remove leftovers from a failed attempt.
                model.IsDownloading = false;
                // Cleanup leftovers
                try { if (File.Exists(tempOnnx)) File.Delete(tempOnnx); } catch { }
                try { if (File.Exists(tempConfig)) File.Delete(tempConfig); } catch { }
                OnStatusChanged?.Invoke();
            }
        }

        /// <summary>
        /// Only the files are removed; the entry stays in Models and IsDownloaded turns false on
        /// its own because it is read from the disk.
        /// </summary>
        public bool DeleteModel(string modelId)
        {
            var model = Models.FirstOrDefault(m => m.Id == modelId);
            if (model == null) return false;

            try
            {
                if (File.Exists(model.OnnxPath)) File.Delete(model.OnnxPath);
                if (File.Exists(model.ConfigPath)) File.Delete(model.ConfigPath);
                model.StatusMessage = "";
                OnStatusChanged?.Invoke();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[PiperVoiceService] Failed deleting model: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Synthesizes speech locally via piper executable, converting output WAV to raw 44.1k stereo 16-bit PCM.
        /// </summary>
        public async Task<byte[]?> SynthesizeSpeechAsync(string text, string modelId, float speed = 1.0f)
        {
            // Requiring IsDownloaded means a model that is still downloading or was deleted yields
            // null instead of starting piper on missing files.
            var model = Models.FirstOrDefault(m => m.Id == modelId && m.IsDownloaded);
            if (model == null) return null;

            var piperPath = FindPiperExecutable();
            if (string.IsNullOrEmpty(piperPath)) return null;

            // Separate random names per call let several syntheses run at once without overwriting
            // each other's input or output.
            var tempTxt = Path.Combine(Path.GetTempPath(), $"piper_in_{Guid.NewGuid():N}.txt");
            var tempWav = Path.Combine(Path.GetTempPath(), $"piper_out_{Guid.NewGuid():N}.wav");

            try
            {
                await File.WriteAllTextAsync(tempTxt, text);

                // Translate speed rate to Piper length-scale (1.8 to 0.6, inversely proportional)
                float lengthScale = Math.Clamp(1.0f / Math.Max(0.5f, speed), 0.6f, 1.8f);
                // Paths are quoted so folders with spaces survive argument splitting, and the
                // invariant culture keeps the decimal point as "0.80" rather than "0,80" under
                // locales that use commas.
                var args = $"-m \"{model.OnnxPath}\" -c \"{model.ConfigPath}\" -i \"{tempTxt}\" -f \"{tempWav}\" --length-scale {lengthScale.ToString("F2", CultureInfo.InvariantCulture)}";
                
                var startInfo = new ProcessStartInfo
                {
                    FileName = piperPath,
                    Arguments = args,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                };

                using var process = Process.Start(startInfo);
                if (process == null) return null;
                // Piper's log is read and dropped, so a long synthesis never blocks on a full pipe.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // Wait with 25s timeout; past it piper is stopped rather than left running.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
                try
                {
                    // A timeout kills the whole process tree and rethrows, and the outer catch
                    // then logs it and the method returns null.
                    await process.WaitForExitAsync(cts.Token);
                }
                catch (OperationCanceledException)
                {
                    process.Kill(true);
                    throw;
                }

                // A zero exit code alone is not trusted; the WAV must also exist and be non-empty
                // before it is converted.
                if (process.ExitCode == 0 && File.Exists(tempWav) && new FileInfo(tempWav).Length > 0)
                {
                    return ResampleWavTo44100StereoPcm16(tempWav);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[PiperVoiceService] Synthesis error: {ex.Message}");
            }
            finally
            {
                try { if (File.Exists(tempTxt)) File.Delete(tempTxt); } catch { }
                try { if (File.Exists(tempWav)) File.Delete(tempWav); } catch { }
            }
            return null;
        }

        /// <summary>
        /// Python user installs are checked first, then each PATH folder for the Windows name and
        /// then the plain name; if none is found the bare name "piper" is returned so process start
        /// resolves it itself, and a failure there is caught by the synthesis catch block.
        /// </summary>
        private static string? FindPiperExecutable()
        {
            // 1. Look in the local Python user install Scripts folders
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var pythonRoot = Path.Combine(localAppData, "Programs", "Python");
            if (Directory.Exists(pythonRoot))
            {
                foreach (var dir in Directory.GetDirectories(pythonRoot))
                {
                    var exe = Path.Combine(dir, "Scripts", "piper.exe");
                    if (File.Exists(exe)) return exe;
                }
            }

            // 2. Look in all parts of system PATH environment variable
            var pathVar = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (var dir in pathVar.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                var exe = Path.Combine(dir, "piper.exe");
                if (File.Exists(exe)) return exe;
                
                var exeUnix = Path.Combine(dir, "piper");
                if (File.Exists(exeUnix)) return exeUnix;
            }

            return "piper"; // Assume in system PATH
        }

        /// <summary>
        /// Decodes to float samples, widens mono to stereo, resamples to 44,100 Hz, then converts
        /// back to 16-bit; one second of output is 44,100 × 2 channels × 2 bytes = 176,400 bytes,
        /// with no WAV header.
        /// </summary>
        private static byte[] ResampleWavTo44100StereoPcm16(string wavFilePath)
        {
            using var reader = new WaveFileReader(wavFilePath);
            ISampleProvider sampleProvider = reader.ToSampleProvider();
            
            // Convert to Stereo if source is Mono
            if (sampleProvider.WaveFormat.Channels == 1)
            {
                // Only mono input is widened; any other channel count passes through unchanged.
                sampleProvider = new MonoToStereoSampleProvider(sampleProvider);
            }
            
            // Resample to 44100Hz if source is different
            if (sampleProvider.WaveFormat.SampleRate != 44100)
            {
                // Resampling runs after the channel change, so the resampler already sees the
                // final channel count.
                sampleProvider = new WdlResamplingSampleProvider(sampleProvider, 44100);
            }
            
            // Convert back to 16-bit PCM Wave Provider
            var pcmProvider = sampleProvider.ToWaveProvider16();
            
            using var ms = new MemoryStream();
            var buffer = new byte[8192];
            int read;
            while ((read = pcmProvider.Read(buffer)) > 0)
            {
                ms.Write(buffer, 0, read);
            }
            return ms.ToArray();
        }
    }
}
