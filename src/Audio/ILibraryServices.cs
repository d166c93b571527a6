using System;

namespace Elnotia.Audio;

/// <summary>
/// Event arguments indicating background library scanning progress.
/// </summary>
public class LibraryScanProgressEventArgs : EventArgs
{
    public int ScannedCount { get; init; }
    public int TotalCount { get; init; }
    public string CurrentFile { get; init; } = string.Empty;
    public string FolderPath { get; init; } = string.Empty;
    /// <summary>
    /// Progress in the range 0–100. Example: 25 scanned of 200 gives 12.5. A TotalCount of 0
    /// returns 0 instead of dividing by zero.
    /// </summary>
    public double Percentage => TotalCount > 0 ? ((double)ScannedCount / TotalCount) * 100.0 : 0.0;
}

/// <summary>
/// Event arguments signaling background library scanning finalization.
/// </summary>
public class LibraryScanCompletedEventArgs : EventArgs
{
    /// <summary>
    /// TotalIndexed, NewlyIndexed and CacheHits are counts for the scan of FolderPath.
    /// </summary>
    public int TotalIndexed { get; init; }
    public int NewlyIndexed { get; init; }
    public int CacheHits { get; init; }
    public bool WasCancelled { get; init; }
    public string FolderPath { get; init; } = string.Empty;
    public TimeSpan Elapsed { get; init; }
}
