using System.Diagnostics;

namespace Elnotia.Windows;

public class WindowInfo
{
    public uint ProcessId { get; set; }
    public string ProcessName { get; set; } = "";
    public string Title { get; set; } = "";
}

/// <summary>
/// Lists the processes that have a main window with a title, one entry per process. Off Windows
/// no process reports a window title, so the list is empty.
/// </summary>
public class WindowEnumerator
{
    public List<WindowInfo> GetActiveWindows()
    {
        var windows = new List<WindowInfo>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (!string.IsNullOrEmpty(process.MainWindowTitle))
                        windows.Add(new WindowInfo { ProcessId = (uint)process.Id, ProcessName = process.ProcessName, Title = process.MainWindowTitle });
                }
                catch (InvalidOperationException) { } // exited meanwhile
            }
        }
        return windows.OrderBy(w => w.Title).ToList();
    }
}
