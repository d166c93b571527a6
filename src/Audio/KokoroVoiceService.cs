/*
 * Downloads the two Kokoro engine files from DownloadBaseUrl into the engine folder, reporting
 * progress through StatusMessage, DownloadProgressPct and OnStatusChanged, and deletes them on
 * request. Each file is written under a .tmp name and moved into place only after every download
 * has finished, so IsEngineInstalled, which checks the final names, never counts a half-downloaded
 * engine. IsPythonAvailable looks for a Python executable in the PATH folders without running it.
 */
using System.Net.Http;

namespace Elnotia.Audio;

/// <summary>
/// Manages the offline Kokoro-82M neural TTS engine: its model and voice bank under
/// ~/.elnotia/models/kokoro, downloaded with progress, and deleted again.
/// </summary>
public class KokoroVoiceService
{
    /// <summary>
    /// One client shared by all instances, with a 10-minute request timeout.
    /// </summary>
    private static readonly HttpClient _http = new(new HttpClientHandler { AllowAutoRedirect = true })
    {
        Timeout = TimeSpan.FromMinutes(10)
    };

    private static readonly string[] EngineFiles = { "kokoro-v1.0.int8.onnx", "voices-v1.0.bin" };
    private readonly string _engineDirectory;

    /// <summary>
    /// Address the engine files are fetched from (each file name is appended); ELNOTIA_KOKORO_URL
    /// overrides the default.
    /// </summary>
    public string DownloadBaseUrl { get; set; } = Environment.GetEnvironmentVariable("ELNOTIA_KOKORO_URL")
        ?? "https://github.com/thewh1teagle/kokoro-onnx/releases/download/model-files-v1.0";

    /// <summary>
    /// Both files must exist; a download that failed midway leaves no final files, so it does not
    /// count.
    /// </summary>
    public bool IsEngineInstalled => EngineFiles.All(f => File.Exists(Path.Combine(_engineDirectory, f)));
    public bool IsDownloading { get; private set; }
    public int DownloadProgressPct { get; private set; }
    public string StatusMessage { get; private set; } = string.Empty;

    public event Action? OnStatusChanged;

    public KokoroVoiceService()
    {
        _engineDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".elnotia", "models", "kokoro");
        try
        {
            Directory.CreateDirectory(_engineDirectory);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[KokoroVoiceService] Failed creating engine directory: {ex.Message}");
        }
    }

    public bool IsPythonAvailable()
    {
        var pathVar = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Only checks that a file named python3, python or python.exe sits in some PATH folder;
        // nothing is run and the Kokoro packages are not checked.
        return pathVar.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Any(dir => new[] { "python3", "python", "python.exe" }.Any(n => File.Exists(Path.Combine(dir, n))));
    }

    public async Task DownloadEngineAsync()
    {
        // A second call while a download runs returns at once instead of waiting for it.
        if (IsDownloading) return;
        IsDownloading = true;
        DownloadProgressPct = 0;
        SetStatus("Starting download...");

        // Temp names sit next to the final files, so the later move stays within one folder.
        var temps = EngineFiles.Select(f => Path.Combine(_engineDirectory, f + ".tmp")).ToArray();
        try
        {
            for (int i = 0; i < EngineFiles.Length; i++)
            {
                using var resp = await _http.GetAsync(DownloadBaseUrl.TrimEnd('/') + "/" + EngineFiles[i], HttpCompletionOption.ResponseHeadersRead);
                resp.EnsureSuccessStatusCode();
                var totalBytes = resp.Content.Headers.ContentLength;
                using var contentStream = await resp.Content.ReadAsStreamAsync();
                using var fs = new FileStream(temps[i], FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
                var buffer = new byte[81920];
                long totalRead = 0;
                int read;
                while ((read = await contentStream.ReadAsync(buffer)) > 0)
                {
                    await fs.WriteAsync(buffer.AsMemory(0, read));
                    totalRead += read;
                    // Each file fills its own share of the bar.
                    int pct = (int)((i * 100 + (totalBytes > 0 ? totalRead * 100 / totalBytes.Value : 0)) / EngineFiles.Length);
                    // Status is raised only when the whole percentage changes, not on every 80 KB
                    // read.
                    if (pct != DownloadProgressPct)
                    {
                        DownloadProgressPct = pct;
                        SetStatus($"Downloading {EngineFiles[i]}: {pct}% ({totalRead / 1024 / 1024} MB)");
                    }
                }
            }

            for (int i = 0; i < EngineFiles.Length; i++)
            {
                // Moves happen only after every file has downloaded, overwriting any older copy.
                File.Move(temps[i], Path.Combine(_engineDirectory, EngineFiles[i]), true);
            }
            DownloadProgressPct = 100;
            // Set directly instead of through SetStatus; the finally block raises OnStatusChanged
            // once for success and failure alike.
            StatusMessage = "Ready";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Download failed: {ex.Message}";
            Console.WriteLine($"[KokoroVoiceService] Download error: {ex.Message}");
        }
        finally
        {
            IsDownloading = false;
            // After a successful move the temp files no longer exist; after a failure they are
            // removed so a retry starts from zero.
            foreach (var t in temps)
            {
                try { if (File.Exists(t)) File.Delete(t); } catch { }
            }
            OnStatusChanged?.Invoke();
        }
    }

    public void DeleteEngine()
    {
        try
        {
            foreach (var f in EngineFiles)
            {
                var path = Path.Combine(_engineDirectory, f);
                if (File.Exists(path)) File.Delete(path);
            }
            // Clears the status and raises OnStatusChanged, so listeners such as the co-host's
            // voice list drop the Kokoro voices.
            SetStatus("");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[KokoroVoiceService] Failed deleting engine: {ex.Message}");
        }
    }

    private void SetStatus(string message)
    {
        StatusMessage = message;
        OnStatusChanged?.Invoke();
    }
}
