// Stand-in for the WPF file dialogs of the desktop host (Microsoft.Win32), which do not exist in a
// browser-hosted console. ShowDialog() answers with the path(s) in the environment variable
// ELNOTIA_DIALOG_PATH (several separated by '|'), and returns false (cancelled) when it is unset.
namespace Microsoft.Win32;

public abstract class CommonDialog
{
    public string Title { get; set; } = string.Empty;
    public string? InitialDirectory { get; set; }

    protected static string[] ChosenPaths() =>
        (Environment.GetEnvironmentVariable("ELNOTIA_DIALOG_PATH") ?? string.Empty)
            .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}

public abstract class FileDialog : CommonDialog
{
    public string Filter { get; set; } = string.Empty;
    public string DefaultExt { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string[] FileNames { get; private set; } = Array.Empty<string>();

    public bool? ShowDialog()
    {
        var paths = ChosenPaths();
        if (paths.Length == 0) return false;
        FileNames = paths;
        FileName = paths[0];
        return true;
    }
}

public class OpenFileDialog : FileDialog
{
    public bool Multiselect { get; set; }
}

public class SaveFileDialog : FileDialog
{
}

public class OpenFolderDialog : CommonDialog
{
    public string FolderName { get; private set; } = string.Empty;

    public bool? ShowDialog()
    {
        var paths = ChosenPaths();
        if (paths.Length == 0) return false;
        FolderName = paths[0];
        return true;
    }
}
