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

/// <summary>
/// The SQLite track index that the library scanner fills and the library browser reads.
/// </summary>
public interface ILibraryDatabaseService
{
    Task InitializeAsync();
    Task<Dictionary<string, (long LastWriteTicks, long FileSize, string Id, string Title, string Artist, string Album, long DurationMs)>> GetCachedIndexMapAsync(CancellationToken ct = default);
    Task UpsertBatchAsync(IEnumerable<LibraryTrackRecord> tracks, CancellationToken ct = default);
    Task RemoveTracksUnderDirectoryAsync(string directoryPath, CancellationToken ct = default);
    Task<List<LibraryTrackRecord>> GetTracksForFolderAsync(string directoryPath, bool recursive = true, CancellationToken ct = default);
    Task<List<SubfolderNode>> GetFolderTreeAsync(IEnumerable<string> rootFolders, CancellationToken ct = default);
    Task<int> GetTotalTrackCountAsync(CancellationToken ct = default);
}

/// <summary>
/// Background scanner that indexes a folder into the library database.
/// </summary>
public interface ILibraryIndexService
{
    bool IsScanning { get; }
    int ScannedCount { get; }
    int TotalCount { get; }
    string CurrentFile { get; }
    string CurrentFolderPath { get; }
    event EventHandler<LibraryScanProgressEventArgs>? ProgressChanged;
    event EventHandler<LibraryScanCompletedEventArgs>? ScanCompleted;
    Task StartScanAsync(string folderPath, bool recursive = true, Action<List<LocalPlaylistTrack>>? onBatchEnqueued = null);
    void CancelScan();
}
