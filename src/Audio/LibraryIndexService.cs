/*
 * Indexes a folder's audio files into the library database and, when the database is empty, seeds
 * it from existing playlists and an iTunes library. StartScanAsync claims the scan under a lock
 * and then returns while a background task does the work. That task enumerates files by extension
 * and reuses cached metadata when a file's write time and size are unchanged, extracting it
 * otherwise. It writes new records in batches of 200, hands batches of 100 tracks to an optional
 * callback, updates the public counters and raises the progress and completion events.
 * AutoDetectAndMigrateExistingDataAsync calls the M3U and iTunes importers and may start a scan
 * without awaiting it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Elnotia.Audio
{
    public class LibraryIndexService : ILibraryIndexService, IDisposable
    {
        private readonly ILibraryDatabaseService _db;
        /// <summary>
        /// Replaced at each scan start; CancelScan signals whichever source is current.
        /// </summary>
        private CancellationTokenSource? _scanCts;
        /// <summary>
        /// Guards only the check-and-set of IsScanning at scan start; the background work itself
        /// runs outside the lock.
        /// </summary>
        private readonly SemaphoreSlim _scanLock = new(1, 1);

        /// <summary>
        /// Matched against Path.GetExtension output, which includes the dot; the comparer makes
        /// .MP3 and .mp3 equal.
        /// </summary>
        private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".mp3", ".wav", ".m4a", ".aac", ".flac", ".wma", ".aiff", ".ogg"
        };

        /// <summary>
        /// These are reset at scan start and then written by the background task; ScannedCount
        /// counts every file attempted, including ones that failed or had vanished.
        /// </summary>
        public bool IsScanning { get; private set; }
        public int ScannedCount { get; private set; }
        public int TotalCount { get; private set; }
        public string CurrentFile { get; private set; } = string.Empty;
        public string CurrentFolderPath { get; private set; } = string.Empty;

        public event EventHandler<LibraryScanProgressEventArgs>? ProgressChanged;
        public event EventHandler<LibraryScanCompletedEventArgs>? ScanCompleted;

        public LibraryIndexService(ILibraryDatabaseService db)
        {
            _db = db;
        }

        public async Task StartScanAsync(
            string folderPath,
            bool recursive = true,
            Action<List<LocalPlaylistTrack>>? onBatchEnqueued = null)
        {
            // A blank or missing folder returns at once without raising any event.
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath)) return;

            await _scanLock.WaitAsync();
            try
            {
                // A call made while a scan runs returns without effect; the task this method
                // returns never waits for the scan, which runs in the fire-and-forget task below.
                if (IsScanning) return;
                // The previous source is disposed only here, where the check above rules out a
                // running scan that could still hold it.
                _scanCts?.Dispose();
                _scanCts = new CancellationTokenSource();
                IsScanning = true;
                ScannedCount = 0;
                TotalCount = 0;
                CurrentFile = string.Empty;
                CurrentFolderPath = folderPath;
            }
            finally
            {
                _scanLock.Release();
            }

            // The task below keeps this token, so it reacts to CancelScan on the source created
            // above.
            var token = _scanCts.Token;

            // Started without the token, so a scan cancelled before it runs still reaches the
            // finally below that clears IsScanning.
            _ = Task.Run(async () =>
            {
                // These counters feed the ScanCompleted event raised in the finally block.
                var sw = Stopwatch.StartNew();
                int newlyIndexed = 0;
                int cacheHits = 0;
                int totalProcessed = 0;
                bool cancelled = false;

                try
                {
                    await _db.InitializeAsync();

                    // Load existing DB map for cache check: FilePath -> (LastWriteTicks, FileSize, Id, Title, Artist, Album, DurationMs)
                    var cachedMap = await _db.GetCachedIndexMapAsync(token);

                    // Enumerate files
                    var searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                    var filePaths = new List<string>();

                    try
                    {
                        // The catch sits outside the loop, so an enumeration error such as an
                        // unreadable subfolder stops enumeration but keeps the paths gathered so
                        // far, and the scan proceeds with them.
                        foreach (var file in Directory.EnumerateFiles(folderPath, "*.*", searchOption))
                        {
                            // A cancel here only stops collecting; if any paths were collected,
                            // the indexing loop sees the token before its first file and records
                            // the cancellation.
                            if (token.IsCancellationRequested) break;
                            if (SupportedExtensions.Contains(Path.GetExtension(file)))
                            {
                                filePaths.Add(file);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[LibraryScanner] Enumeration error: " + ex.Message);
                    }

                    // Set only after enumeration finishes, so the first progress event reports 0
                    // of the full count.
                    TotalCount = filePaths.Count;
                    NotifyProgress();

                    // Index batches
                    var dbBatch = new List<LibraryTrackRecord>(200);
                    var playerBatch = new List<LocalPlaylistTrack>(200);
                    var notifyTimer = Stopwatch.StartNew();

                    for (int i = 0; i < filePaths.Count; i++)
                    {
                        if (token.IsCancellationRequested)
                        {
                            cancelled = true;
                            break;
                        }

                        var path = filePaths[i];
                        CurrentFile = Path.GetFileName(path);
                        totalProcessed++;
                        ScannedCount = i + 1;

                        try
                        {
                            var fi = new FileInfo(path);
                            if (fi.Exists)
                            {
                                var ticks = fi.LastWriteTimeUtc.Ticks;
                                var size = fi.Length;

                                // Check if unchanged in cache
                                if (cachedMap.TryGetValue(path, out var cached)
                                    && cached.LastWriteTicks == ticks && cached.FileSize == size)
                                {
                                    cacheHits++;
                                    // Player tracks are built only when a callback was given,
                                    // since nothing else reads playerBatch.
                                    if (onBatchEnqueued != null)
                                    {
                                        playerBatch.Add(new LocalPlaylistTrack
                                        {
                                            Id = cached.Id,
                                            FilePath = path,
                                            Title = cached.Title,
                                            Artist = cached.Artist,
                                            Album = cached.Album,
                                            Duration = TimeSpan.FromMilliseconds(cached.DurationMs)
                                        });
                                    }
                                }
                                else
                                {
                                    // Index fully: extract metadata from file
                                    var track = LocalMusicPlayerService.ExtractTrackMetadata(path);
                                    // Only new or changed files are upserted; the same extracted
                                    // track also goes to the player batch, so both see identical
                                    // metadata.
                                    var record = LibraryTrackRecord.FromPlaylistTrack(track, fi);

                                    dbBatch.Add(record);
                                    newlyIndexed++;

                                    if (onBatchEnqueued != null)
                                    {
                                        playerBatch.Add(track);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failing file is logged and skipped; it still counts toward
                            // ScannedCount and the reported TotalIndexed.
                            Console.WriteLine("[LibraryScanner] Error indexing " + path + ": " + ex.Message);
                        }

                        // Periodic batch write
                        if (dbBatch.Count >= 200 || (i == filePaths.Count - 1 && dbBatch.Count > 0))
                        {
                            await _db.UpsertBatchAsync(dbBatch, token);
                            dbBatch.Clear();
                        }

                        // Periodic player batch enqueue
                        if (playerBatch.Count >= 100 || (i == filePaths.Count - 1 && playerBatch.Count > 0))
                        {
                            // The callback gets a copy because playerBatch is cleared on the next
                            // line and reused.
                            onBatchEnqueued?.Invoke(new List<LocalPlaylistTrack>(playerBatch));
                            playerBatch.Clear();
                        }

                        // Notify UI progress periodically (every 120ms or on the last file)
                        if (notifyTimer.ElapsedMilliseconds > 120 || i == filePaths.Count - 1)
                        {
                            NotifyProgress();
                            notifyTimer.Restart();
                        }
                    }

                    // Final flush
                    if (dbBatch.Count > 0)
                    {
                        // This only has leftovers when the loop broke on cancellation; those
                        // records are still written, with the cancelled token passed to the
                        // database call.
                        await _db.UpsertBatchAsync(dbBatch, token);
                        dbBatch.Clear();
                    }
                    if (playerBatch.Count > 0)
                    {
                        onBatchEnqueued?.Invoke(new List<LocalPlaylistTrack>(playerBatch));
                        playerBatch.Clear();
                    }
                }
                catch (OperationCanceledException)
                {
                    // Catches cancellation surfacing from the token-aware calls above, so the scan
                    // reports as cancelled rather than failed.
                    cancelled = true;
                }
                catch (Exception ex)
                {
                    // Any other failure, including during database initialisation, ends the scan;
                    // the completion event still fires with the counts reached.
                    Console.WriteLine("[LibraryScanner] Scan failure: " + ex.Message);
                }
                finally
                {
                    sw.Stop();
                    // Runs on every exit path. IsScanning is cleared before ScanCompleted, so a
                    // handler can start another scan; both events are raised on the background
                    // thread, so UI handlers must marshal to their own thread. TotalIndexed counts
                    // files attempted, not files written.
                    IsScanning = false;
                    ScanCompleted?.Invoke(this, new LibraryScanCompletedEventArgs
                    {
                        FolderPath = folderPath,
                        TotalIndexed = totalProcessed,
                        NewlyIndexed = newlyIndexed,
                        CacheHits = cacheHits,
                        WasCancelled = cancelled,
                        Elapsed = sw.Elapsed
                    });
                    NotifyProgress();
                }
            });
        }

        public void CancelScan()
        {
            // Only signals; the scan stops at its next per-file check or token-aware call. With no
            // scan running, it cancels a source that the next start replaces.
            _scanCts?.Cancel();
        }

        private void NotifyProgress()
        {
            // Snapshots the current counters into a fresh args object, so handlers are not reading
            // properties the scan keeps changing.
            ProgressChanged?.Invoke(this, new LibraryScanProgressEventArgs
            {
                ScannedCount = ScannedCount,
                TotalCount = TotalCount,
                CurrentFile = CurrentFile,
                FolderPath = CurrentFolderPath
            });
        }

        public void Dispose()
        {
            _scanCts?.Dispose();
            _scanLock.Dispose();
        }

        // ── Existing Data Migration ──────────────────────────────────────

        public async Task<int> AutoDetectAndMigrateExistingDataAsync(CancellationToken ct = default)
        {
            try
            {
                await _db.InitializeAsync();
                var currentCount = await _db.GetTotalTrackCountAsync(ct);
                // Migration runs only against an empty database; whenever the database already
                // reports tracks, the call returns 0 without reading any source.
                if (currentCount > 0) return 0;

                int totalMigrated = 0;

                // ── 1. Scan Elnotia local JSON playlists ──
                var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // Both the playlists folder and music_folders.json live under this folder in the
                // user profile.
                var elnotiaDir = Path.Combine(userProfile, ".elnotia");
                var playlistsDir = Path.Combine(elnotiaDir, "playlists");

                if (Directory.Exists(playlistsDir))
                {
                    var jsonFiles = Directory.EnumerateFiles(playlistsDir, "*.json", SearchOption.TopDirectoryOnly);
                    var batch = new List<LibraryTrackRecord>();

                    foreach (var jsonPath in jsonFiles)
                    {
                        if (ct.IsCancellationRequested) break;
                        try
                        {
                            var json = await File.ReadAllTextAsync(jsonPath, ct);
                            // Each JSON file must deserialize as a list of tracks; anything else
                            // throws and is skipped by the catch below, as is any file that fails
                            // to read.
                            var tracks = JsonSerializer.Deserialize<List<LocalPlaylistTrack>>(json);
                            if (tracks != null)
                            {
                                foreach (var t in tracks)
                                {
                                    // Tracks whose files no longer exist are dropped; the rest
                                    // become records built from their stored metadata and current
                                    // FileInfo.
                                    if (File.Exists(t.FilePath))
                                    {
                                        var fi = new FileInfo(t.FilePath);
                                        batch.Add(LibraryTrackRecord.FromPlaylistTrack(t, fi));
                                    }
                                }
                            }
                        }
                        catch { /* Ignore corrupted / non-library JSONs */ }
                    }

                    // All JSON playlists go out in one batch, and the count includes a track once
                    // for each playlist that lists it.
                    if (batch.Count > 0)
                    {
                        await _db.UpsertBatchAsync(batch, ct);
                        totalMigrated += batch.Count;
                    }

                    // ── 2. Scan Elnotia .m3u / .m3u8 playlists ──
                    var m3uFiles = Directory.EnumerateFiles(playlistsDir, "*.m3u*", SearchOption.TopDirectoryOnly);
                    foreach (var m3uPath in m3uFiles)
                    {
                        if (ct.IsCancellationRequested) break;
                        totalMigrated += await ImportM3UPlaylistAsync(m3uPath, ct);
                    }
                }

                // ── 3. Scan Apple iTunes / Music Library.xml ──
                var musicFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
                // Tries one file name and falls back to the other; only one of them is imported.
                var itunesXmlPath = Path.Combine(musicFolder, "iTunes", "iTunes Music Library.xml");
                if (!File.Exists(itunesXmlPath))
                {
                    itunesXmlPath = Path.Combine(musicFolder, "iTunes", "iTunes Library.xml");
                }

                if (File.Exists(itunesXmlPath))
                {
                    totalMigrated += await ImportiTunesLibraryAsync(itunesXmlPath, ct);
                }

                // ── 4. Scan registered scanned directories (music_folders.json) ──
                var musicFoldersPath = Path.Combine(elnotiaDir, "music_folders.json");
                if (File.Exists(musicFoldersPath))
                {
                    try
                    {
                        var json = await File.ReadAllTextAsync(musicFoldersPath, ct);
                        var folders = JsonSerializer.Deserialize<List<string>>(json);
                        if (folders != null && folders.Count > 0)
                        {
                            // Trigger background directory scan for the first existing folder
                            foreach (var folder in folders)
                            {
                                if (Directory.Exists(folder))
                                {
                                    // Starts a scan of only the first listed folder that exists,
                                    // without awaiting it; its tracks are not part of the returned
                                    // count, and a read or parse error here is swallowed by the
                                    // empty catch.
                                    _ = StartScanAsync(folder, recursive: true);
                                    break;
                                }
                            }
                        }
                    }
                    catch { }
                }

                // Counts records submitted from the JSON, M3U and iTunes sources.
                return totalMigrated;
            }
            catch (Exception ex)
            {
                // A failure in any step ends migration with 0, even if earlier sources were
                // already written.
                Console.WriteLine("[LibraryScanner] Auto-migration error: " + ex.Message);
                return 0;
            }
        }

        public async Task<int> ImportM3UPlaylistAsync(string m3uPath, CancellationToken ct = default)
        {
            if (!File.Exists(m3uPath)) return 0;

            try
            {
                await _db.InitializeAsync();
                // Reads the whole playlist, then walks it as a small state machine: an #EXTINF
                // line sets a pending title, artist and duration that apply only to the next path
                // line.
                var lines = await File.ReadAllLinesAsync(m3uPath, ct);
                var records = new List<LibraryTrackRecord>();

                var dir = Path.GetDirectoryName(m3uPath) ?? string.Empty;
                string currentTitle = string.Empty;
                string currentArtist = string.Empty;
                long currentDurationMs = 0;

                foreach (var rawLine in lines)
                {
                    if (ct.IsCancellationRequested) break;
                    var line = rawLine.Trim();
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    if (line.StartsWith("#EXTINF:", StringComparison.OrdinalIgnoreCase))
                    {
                        // Format: #EXTINF:123,Artist - Title
                        var info = line.Substring(8).Trim();
                        var commaIdx = info.IndexOf(',');
                        if (commaIdx >= 0)
                        {
                            // Durations that are zero, negative or unparsable leave the pending
                            // value at 0. For #EXTINF:215,Band - Song this yields 215000 ms,
                            // artist Band and title Song.
                            if (int.TryParse(info.Substring(0, commaIdx).Trim(), out var sec) && sec > 0)
                            {
                                currentDurationMs = sec * 1000L;
                            }

                            var rest = info.Substring(commaIdx + 1).Trim();
                            if (rest.Contains(" - "))
                            {
                                // Splits at the first " - " only, so "A - B - C" gives artist A
                                // and title "B - C".
                                var parts = rest.Split(" - ", 2);
                                currentArtist = parts[0].Trim();
                                currentTitle = parts[1].Trim();
                            }
                            else
                            {
                                // Without a separator, the whole text becomes the title.
                                currentTitle = rest;
                                currentArtist = "Unknown Artist";
                            }
                        }
                    }
                    else if (!line.StartsWith("#"))
                    {
                        // This is the file path line
                        var absPath = Path.IsPathRooted(line)
                            ? line
                            : Path.GetFullPath(Path.Combine(dir, line));

                        // Missing files are skipped but still consume the pending metadata, so it
                        // never shifts onto a later entry.
                        if (File.Exists(absPath))
                        {
                            var fi = new FileInfo(absPath);
                            records.Add(new LibraryTrackRecord
                            {
                                Id = Guid.NewGuid().ToString(),
                                FilePath = absPath,
                                DirectoryPath = Path.GetDirectoryName(absPath) ?? string.Empty,
                                FileName = Path.GetFileName(absPath),
                                Title = string.IsNullOrWhiteSpace(currentTitle) ? Path.GetFileNameWithoutExtension(absPath) : currentTitle,
                                Artist = string.IsNullOrWhiteSpace(currentArtist) ? "Unknown Artist" : currentArtist,
                                Album = string.Empty,
                                DurationMs = currentDurationMs,
                                Format = Path.GetExtension(absPath).TrimStart('.').ToUpperInvariant(),
                                FileSize = fi.Length,
                                LastModifiedTicks = fi.LastWriteTimeUtc.Ticks,
                                IndexedAtUtc = DateTime.UtcNow
                            });
                        }

                        // Reset metadata buffers for next line
                        currentTitle = string.Empty;
                        currentArtist = string.Empty;
                        currentDurationMs = 0;
                    }
                }

                if (records.Count > 0)
                {
                    await _db.UpsertBatchAsync(records, ct);
                }
                // Returns the number of records submitted; a read error or a failing database
                // write returns 0 instead.
                return records.Count;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LibraryScanner] Error importing M3U: " + ex.Message);
                return 0;
            }
        }

        public async Task<int> ImportiTunesLibraryAsync(string itunesXmlPath, CancellationToken ct = default)
        {
            if (!File.Exists(itunesXmlPath)) return 0;

            try
            {
                await _db.InitializeAsync();
                // Loads the whole library XML into memory synchronously.
                var doc = XDocument.Load(itunesXmlPath);
                var records = new List<LibraryTrackRecord>();
                int flushedCount = 0;

                // Find <key>Tracks</key> -> <dict> element
                var tracksDictKeyNode = doc.Descendants("key").FirstOrDefault(k => k.Value == "Tracks");
                var tracksDictNode = tracksDictKeyNode?.ElementsAfterSelf("dict").FirstOrDefault();
                if (tracksDictNode == null) return 0;

                // Each child dict of Tracks describes one track.
                foreach (var trackDictNode in tracksDictNode.Elements("dict"))
                {
                    if (ct.IsCancellationRequested) break;

                    try
                    {
                        string? locationStr = null;
                        string title = string.Empty;
                        string artist = "Unknown Artist";
                        string album = string.Empty;
                        long durationMs = 0;

                        var elements = trackDictNode.Elements().ToList();
                        // Each key's value is its next sibling; stopping one short keeps idx + 1
                        // in range, so a trailing key with no value is ignored.
                        for (int idx = 0; idx < elements.Count - 1; idx++)
                        {
                            if (elements[idx].Name.LocalName == "key")
                            {
                                var k = elements[idx].Value;
                                var valNode = elements[idx + 1];

                                switch (k)
                                {
                                    case "Location":
                                        locationStr = valNode.Value;
                                        break;
                                    case "Name":
                                        title = valNode.Value;
                                        break;
                                    case "Artist":
                                        artist = valNode.Value;
                                        break;
                                    case "Album":
                                        album = valNode.Value;
                                        break;
                                    case "Total Time":
                                        // Total Time is stored unchanged as milliseconds; a
                                        // non-numeric value leaves 0.
                                        if (long.TryParse(valNode.Value, out var ms))
                                        {
                                            durationMs = ms;
                                        }
                                        break;
                                }
                            }
                        }

                        if (!string.IsNullOrEmpty(locationStr))
                        {
                            // Decode file:///path/to/file.mp3
                            try
                            {
                                var uri = new Uri(locationStr.Replace("file://localhost/", "file:///"));
                                var absolutePath = uri.LocalPath;

                                // Tracks whose location is missing on disk, or whose URI fails to
                                // parse, are skipped.
                                if (File.Exists(absolutePath))
                                {
                                    var fi = new FileInfo(absolutePath);
                                    records.Add(new LibraryTrackRecord
                                    {
                                        Id = Guid.NewGuid().ToString(),
                                        FilePath = absolutePath,
                                        DirectoryPath = Path.GetDirectoryName(absolutePath) ?? string.Empty,
                                        FileName = Path.GetFileName(absolutePath),
                                        Title = string.IsNullOrWhiteSpace(title) ? Path.GetFileNameWithoutExtension(absolutePath) : title,
                                        Artist = artist,
                                        Album = album,
                                        DurationMs = durationMs,
                                        Format = Path.GetExtension(absolutePath).TrimStart('.').ToUpperInvariant(),
                                        FileSize = fi.Length,
                                        LastModifiedTicks = fi.LastWriteTimeUtc.Ticks,
                                        IndexedAtUtc = DateTime.UtcNow
                                    });
                                }
                            }
                            catch { }
                        }

                        // Flush intermediate batch
                        if (records.Count >= 500)
                        {
                            // Flushes every 500 records to bound memory; flushedCount keeps the
                            // running total so the return value includes earlier batches. For
                            // example, 1,234 tracks flush 500 and 500, then 234 at the end,
                            // returning 1,234.
                            await _db.UpsertBatchAsync(records, ct);
                            flushedCount += records.Count;
                            records.Clear();
                        }
                    }
                    catch { }
                }

                if (records.Count > 0)
                {
                    await _db.UpsertBatchAsync(records, ct);
                }
                return flushedCount + records.Count;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LibraryScanner] Error importing iTunes XML: " + ex.Message);
                return 0;
            }
        }
    }
}
