using System.ComponentModel;
using System.Diagnostics;

namespace Elnotia.Encoding;

public interface IFFmpegService
{
    bool IsInstalled { get; }
    bool CheckInstallation();
    string GetWingetCommand();
}

/// <summary>
/// Tells whether the ffmpeg program runs. It is "ffmpeg" on the PATH unless the environment
/// variable ELNOTIA_FFMPEG names another one; the transcoder runs the same program.
/// </summary>
public class FFmpegService : IFFmpegService
{
    internal static string ExecutablePath =>
        Environment.GetEnvironmentVariable("ELNOTIA_FFMPEG") is { Length: > 0 } path ? path : "ffmpeg";

    public bool IsInstalled { get; private set; }

    public FFmpegService() => CheckInstallation();

    public bool CheckInstallation()
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(ExecutablePath, "-version")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            })!;
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            IsInstalled = process.ExitCode == 0;
        }
        catch (Win32Exception)
        {
            IsInstalled = false;
        }
        Console.WriteLine($"[FFmpegService] {ExecutablePath} installed: {IsInstalled}");
        return IsInstalled;
    }

    public string GetWingetCommand() => "winget install --id Gyan.FFmpeg -e --accept-source-agreements --accept-package-agreements";
}
