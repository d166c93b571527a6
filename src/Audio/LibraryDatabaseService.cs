/*
 * Keeps an SQLite table of track metadata keyed by file path, which is written in batches and read
 * back as folder listings, filtered and paged queries, a per-path change map and a folder tree
 * with track counts. Each public method opens its own pooled connection from one shared connection
 * string and first makes sure the schema exists, which InitializeAsync creates once. Schema
 * creation, the batch upsert and both delete methods are serialized through one semaphore, while
 * reads do not take it. Folder scoping follows one rule throughout: a row belongs to a folder when
 * its directory_path equals the folder or starts with the folder plus a separator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace Elnotia.Audio;

/// <summary>
/// SQLite-backed track metadata index using Microsoft.Data.Sqlite.
/// Uses WAL journaling, synchronous NORMAL and memory-mapped I/O.
/// </summary>
public class LibraryDatabaseService : ILibraryDatabaseService, IDisposable
{
    /// <summary>
    /// Fixed at construction; every connection opened by this class points at this file.
    /// </summary>
    private readonly string _dbPath;
    /// <summary>
    /// Built once in the constructor and reused by every method, so all connections share the same
    /// pooling and cache settings.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Serializes schema creation and every write (upsert and both deletes), so only one write
    /// transaction from this instance runs at a time; read methods never wait on it.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Set only inside the lock after the schema commands succeed; if initialization throws, it
    /// stays false and the next call retries.
    /// </summary>
    private bool _isInitialized;

    /// <summary>
    /// Gets the full path to the SQLite database file.
    /// </summary>
    public string DatabasePath => _dbPath;

    public LibraryDatabaseService(string? customDbPath = null)
    {
        // A whitespace-only argument counts as absent and falls through to the default location.
        if (!string.IsNullOrWhiteSpace(customDbPath))
        {
            _dbPath = customDbPath;
            // Ensure parent folder exists
            string? dir = Path.GetDirectoryName(_dbPath);
            // GetDirectoryName returns an empty string for a bare file name, which then means the
            // current directory and needs no folder created.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }
        else
        {
            // Default location: a .elnotia folder in the user profile
            string localWorkspace = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".elnotia");
            if (!Directory.Exists(localWorkspace)) Directory.CreateDirectory(localWorkspace);
            _dbPath = Path.Combine(localWorkspace, "library.db");
        }

        // Pooling lets the many short open/close cycles below reuse physical connections instead
        // of reopening the file each time.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = _dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            Pooling = true
        };
        _connectionString = builder.ToString();
    }

    public async Task InitializeAsync()
    {
        // Fast path without the lock once the schema exists; the second check inside the lock
        // stops a caller that waited behind the first initializer from running the setup again.
        if (_isInitialized) return;
        await _writeLock.WaitAsync();
        try
        {
            if (_isInitialized) return;

            using var conn = new SqliteConnection(_connectionString);
            await conn.OpenAsync();

            // Connection tuning
            using var pragmaCmd = conn.CreateCommand();
            // WAL mode is stored in the database file itself, so it stays in effect for later
            // connections; a negative cache_size is in KiB (about 64 MB here) and mmap_size is 256
            // MiB.
            pragmaCmd.CommandText = @"
                        PRAGMA journal_mode = WAL;
                        PRAGMA synchronous = NORMAL;
                        PRAGMA cache_size = -64000;
                        PRAGMA temp_store = MEMORY;
                        PRAGMA mmap_size = 268435456;
                    ";
            await pragmaCmd.ExecuteNonQueryAsync();

            // Schema and indices
            using var tableCmd = conn.CreateCommand();
            // IF NOT EXISTS makes every statement idempotent, so running this against an existing
            // database leaves its data and indices untouched.
            tableCmd.CommandText = @"
                        CREATE TABLE IF NOT EXISTS tracks (
                            id TEXT PRIMARY KEY,
                            file_path TEXT NOT NULL UNIQUE,
                            directory_path TEXT NOT NULL,
                            file_name TEXT NOT NULL,
                            title TEXT NOT NULL,
                            artist TEXT NOT NULL,
                            album TEXT,
                            duration_ms INTEGER NOT NULL,
                            format TEXT NOT NULL,
                            file_size INTEGER NOT NULL,
                            last_modified_ticks INTEGER NOT NULL,
                            indexed_at_utc TEXT NOT NULL
                        );

                        CREATE UNIQUE INDEX IF NOT EXISTS idx_tracks_file_path ON tracks(file_path);
                        CREATE INDEX IF NOT EXISTS idx_tracks_directory ON tracks(directory_path);
                        CREATE INDEX IF NOT EXISTS idx_tracks_artist ON tracks(artist);
                        CREATE INDEX IF NOT EXISTS idx_tracks_title ON tracks(title);
                        CREATE INDEX IF NOT EXISTS idx_tracks_format ON tracks(format);
                    ";
            await tableCmd.ExecuteNonQueryAsync();

            _isInitialized = true;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Returns the cached metadata per file path (size, ticks and track fields) for change detection.
    /// </summary>
    public async Task<Dictionary<string, (long LastWriteTicks, long FileSize, string Id, string Title, string Artist, string Album, long DurationMs)>> GetCachedIndexMapAsync(CancellationToken ct = default)
    {
        await EnsureInitializedAsync();
        // Keys compare case-insensitively, so a lookup for "C:\Music\a.mp3" finds a row stored as
        // "c:\music\A.MP3"; if two stored paths differ only in case, the later row read replaces
        // the earlier one.
        var map = new Dictionary<string, (long, long, string, string, string, string, long)>(StringComparer.OrdinalIgnoreCase);

        using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);

        using var cmd = conn.CreateCommand();
        // Reads the whole table in one pass; the column order here fixes the ordinals used just
        // below.
        cmd.CommandText = "SELECT file_path, last_modified_ticks, file_size, id, title, artist, album, duration_ms FROM tracks;";
        using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            string path = reader.GetString(0);
            long ticks = reader.GetInt64(1);
            long size = reader.GetInt64(2);
            string id = reader.GetString(3);
            string title = reader.GetString(4);
            string artist = reader.GetString(5);
            // Album is the only nullable column, so NULL is mapped to an empty string rather than
            // read with GetString.
            string album = reader.IsDBNull(6) ? string.Empty : reader.GetString(6);
            long duration = reader.GetInt64(7);
            map[path] = (ticks, size, id, title, artist, album, duration);
        }
        return map;
    }

    /// <summary>
    /// Bulk transactional upsert of indexed track metadata.
    /// </summary>
    public async Task UpsertBatchAsync(IEnumerable<LibraryTrackRecord> tracks, CancellationToken ct = default)
    {
        await EnsureInitializedAsync();
        // The cancellation token applies to waiting for the lock as well, so a cancelled caller
        // may never start the transaction.
        await _writeLock.WaitAsync(ct);
        try
        {
            using var conn = new SqliteConnection(_connectionString);
            await conn.OpenAsync(ct);

            // One transaction around the whole batch means SQLite commits once instead of once per
            // row, and a failure before commit leaves none of the batch applied.
            using var tx = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;

            // The conflict target is file_path, and id is not in the update list, so re-indexing
            // an existing file keeps the id it was first stored with while every other column is
            // refreshed.
            cmd.CommandText = @"
                    INSERT INTO tracks (
                        id, file_path, directory_path, file_name, title, artist, album,
                        duration_ms, format, file_size, last_modified_ticks, indexed_at_utc
                    ) VALUES (
                        $id, $file_path, $directory_path, $file_name, $title, $artist, $album,
                        $duration_ms, $format, $file_size, $last_modified_ticks, $indexed_at_utc
                    )
                    ON CONFLICT(file_path) DO UPDATE SET
                        directory_path = excluded.directory_path,
                        file_name = excluded.file_name,
                        title = excluded.title,
                        artist = excluded.artist,
                        album = excluded.album,
                        duration_ms = excluded.duration_ms,
                        format = excluded.format,
                        file_size = excluded.file_size,
                        last_modified_ticks = excluded.last_modified_ticks,
                        indexed_at_utc = excluded.indexed_at_utc;
                ";

            // Parameters are created once and only their values change per row, so the same
            // command text is executed for every track.
            var pId = cmd.Parameters.Add("$id", SqliteType.Text);
            var pPath = cmd.Parameters.Add("$file_path", SqliteType.Text);
            var pDir = cmd.Parameters.Add("$directory_path", SqliteType.Text);
            var pName = cmd.Parameters.Add("$file_name", SqliteType.Text);
            var pTitle = cmd.Parameters.Add("$title", SqliteType.Text);
            var pArtist = cmd.Parameters.Add("$artist", SqliteType.Text);
            var pAlbum = cmd.Parameters.Add("$album", SqliteType.Text);
            var pDur = cmd.Parameters.Add("$duration_ms", SqliteType.Integer);
            var pFmt = cmd.Parameters.Add("$format", SqliteType.Text);
            var pSize = cmd.Parameters.Add("$file_size", SqliteType.Integer);
            var pTicks = cmd.Parameters.Add("$last_modified_ticks", SqliteType.Integer);
            var pIdx = cmd.Parameters.Add("$indexed_at_utc", SqliteType.Text);

            foreach (var track in tracks)
            {
                // Stops feeding rows once cancellation is requested instead of finishing the
                // batch.
                if (ct.IsCancellationRequested) break;
                pId.Value = track.Id;
                pPath.Value = track.FilePath;
                pDir.Value = track.DirectoryPath;
                pName.Value = track.FileName;
                pTitle.Value = track.Title;
                pArtist.Value = track.Artist;
                // A null Album becomes SQL NULL, matching the nullable album column; the readers
                // map it back to an empty string.
                pAlbum.Value = (object?)track.Album ?? DBNull.Value;
                pDur.Value = track.DurationMs;
                pFmt.Value = track.Format;
                pSize.Value = track.FileSize;
                pTicks.Value = track.LastModifiedTicks;
                // The round-trip "o" format keeps the DateTimeKind, which ReadTrackRecord restores
                // by parsing with RoundtripKind.
                pIdx.Value = track.IndexedAtUtc.ToString("o");

                await cmd.ExecuteNonQueryAsync(ct);
            }

            await tx.CommitAsync(ct);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Deletes missing track records in a single transaction.
    /// </summary>
    public async Task RemoveMissingTracksAsync(IEnumerable<string> filePaths, CancellationToken ct = default)
    {
        await EnsureInitializedAsync();
        await _writeLock.WaitAsync(ct);
        try
        {
            using var conn = new SqliteConnection(_connectionString);
            await conn.OpenAsync(ct);

            using var tx = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // Exact, case-sensitive equality on file_path, so paths must be passed exactly as
            // stored; a path with no row is simply a no-op.
            cmd.CommandText = "DELETE FROM tracks WHERE file_path = $path;";
            var pPath = cmd.Parameters.Add("$path", SqliteType.Text);

            foreach (var path in filePaths)
            {
                pPath.Value = path;
                await cmd.ExecuteNonQueryAsync(ct);
            }

            await tx.CommitAsync(ct);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Removes all indexed tracks registered under a folder subtree path.
    /// </summary>
    public async Task RemoveTracksUnderDirectoryAsync(string directoryPath, CancellationToken ct = default)
    {
        await EnsureInitializedAsync();
        await _writeLock.WaitAsync(ct);
        try
        {
            using var conn = new SqliteConnection(_connectionString);
            await conn.OpenAsync(ct);

            using var cmd = conn.CreateCommand();
            // Unlike the batch methods this is a single statement, so it runs atomically without
            // an explicit transaction.
            cmd.CommandText = "DELETE FROM tracks WHERE directory_path = $dir OR directory_path LIKE $dirPrefix;";
            cmd.Parameters.AddWithValue("$dir", directoryPath);
            // Example: "C:\Music\" or "C:\Music" both give the pattern "C:\Music\%", which removes
            // rows in "C:\Music\Rock" but not in "C:\MusicOld"; the equality test uses the
            // argument untrimmed, so a trailing separator there only matches rows stored the same
            // way.
            cmd.Parameters.AddWithValue("$dirPrefix", directoryPath.TrimEnd('\\', '/') + Path.DirectorySeparatorChar + "%");
            await cmd.ExecuteNonQueryAsync(ct);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Queries tracks with search, category sorting, filtering, and pagination.
    /// </summary>
    public async Task<(List<LibraryTrackRecord> Tracks, int TotalCount)> QueryTracksAsync(
        string? directoryPath = null,
        bool recursive = true,
        string? searchQuery = null,
        string? formatFilter = null,
        string? sourceFilter = null, // "LOCAL" or "CLOUD"
        string sortColumn = "Title",
        bool sortDescending = false,
        int page = 1,
        int pageSize = 100,
        CancellationToken ct = default)
    {
        // One command object serves both the count query and the page query, so every WHERE
        // parameter added below is bound once and used by both.
        await EnsureInitializedAsync();
        var tracks = new List<LibraryTrackRecord>();
        int totalCount = 0;

        using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);

        // Directory scoping with subtree matching
        var sbWhere = new System.Text.StringBuilder(" WHERE 1=1 ");
        using var cmd = conn.CreateCommand();

        if (!string.IsNullOrWhiteSpace(directoryPath))
        {
            if (recursive)
            {
                sbWhere.Append(" AND (directory_path = $dir OR directory_path LIKE $dirPrefix) ");
                cmd.Parameters.AddWithValue("$dir", directoryPath);
                cmd.Parameters.AddWithValue("$dirPrefix", directoryPath.TrimEnd('\\', '/') + Path.DirectorySeparatorChar + "%");
            }
            else
            {
                sbWhere.Append(" AND directory_path = $dir ");
                cmd.Parameters.AddWithValue("$dir", directoryPath);
            }
        }

        if (!string.IsNullOrWhiteSpace(searchQuery))
        {
            sbWhere.Append(" AND (title LIKE $q OR artist LIKE $q OR album LIKE $q OR file_name LIKE $q) ");
            // Wrapped in % on both sides for a substring match; SQLite LIKE ignores case for ASCII
            // letters, so "beat" matches "Beatles". A NULL album makes that one test NULL, but the
            // other OR branches still decide the row.
            cmd.Parameters.AddWithValue("$q", $"%{searchQuery.Trim()}%");
        }

        // Format filter
        if (!string.IsNullOrWhiteSpace(formatFilter) && !formatFilter.Equals("ALL", StringComparison.OrdinalIgnoreCase))
        {
            sbWhere.Append(" AND format = $fmt ");
            // The filter value is upper-cased before an exact "=" comparison, which is
            // case-sensitive in SQLite, so it only matches formats stored in upper case.
            cmd.Parameters.AddWithValue("$fmt", formatFilter.Trim().ToUpperInvariant());
        }

        // Source filter
        if (!string.IsNullOrWhiteSpace(sourceFilter) && !sourceFilter.Equals("ALL", StringComparison.OrdinalIgnoreCase))
        {
            // CLOUD and LOCAL use the same prefix list, one plain and one negated, so together
            // they split every row into exactly one of the two groups.
            if (sourceFilter.Equals("CLOUD", StringComparison.OrdinalIgnoreCase))
            {
                sbWhere.Append(" AND (file_path LIKE 'G:%' OR file_path LIKE 'P:%' OR file_path LIKE 'D:\\GoogleDrive%' OR file_path LIKE 'C:\\Users%\\OneDrive%') ");
            }
            else if (sourceFilter.Equals("LOCAL", StringComparison.OrdinalIgnoreCase))
            {
                sbWhere.Append(" AND NOT (file_path LIKE 'G:%' OR file_path LIKE 'P:%' OR file_path LIKE 'D:\\GoogleDrive%' OR file_path LIKE 'C:\\Users%\\OneDrive%') ");
            }
        }

        // Count total before pagination limits
        cmd.CommandText = $"SELECT COUNT(*) FROM tracks {sbWhere};";
        // The count is taken with every filter applied but before LIMIT/OFFSET, so TotalCount
        // reports all matching rows, not just those on the returned page.
        var countResult = await cmd.ExecuteScalarAsync(ct);
        totalCount = Convert.ToInt32(countResult);

        // Skips the page query entirely when nothing matches.
        if (totalCount == 0)
        {
            return (tracks, 0);
        }

        // Sanitize sort parameters against SQL injection
        string orderByClause = sortColumn?.ToLowerInvariant() switch
        {
            "artist" => "artist",
            "album" => "album",
            "duration" => "duration_ms",
            "format" or "type" => "format",
            "filename" or "file_name" => "file_name",
            _ => "title",
        };
        // The column and direction are put into the SQL text directly, which is acceptable only
        // because both come from the fixed whitelist above; an unknown or null sortColumn falls
        // back to title.
        string direction = sortDescending ? "DESC" : "ASC";

        // Clamp offset at zero
        int skip = Math.Max(0, (page - 1) * pageSize);

        // Example: page 3 with pageSize 100 gives OFFSET 200 and LIMIT 100, returning rows 201 to
        // 300; page 0 or below computes a negative offset that is clamped to 0, giving the first
        // page.
        cmd.CommandText = $@"
                SELECT id, file_path, directory_path, file_name, title, artist, album,
                       duration_ms, format, file_size, last_modified_ticks, indexed_at_utc
                FROM tracks
                {sbWhere}
                ORDER BY {orderByClause} {direction}
                LIMIT $limit OFFSET $offset;
            ";
        // Added only after the count has run, so the COUNT query never refers to them.
        cmd.Parameters.AddWithValue("$limit", pageSize);
        cmd.Parameters.AddWithValue("$offset", skip);

        using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            tracks.Add(ReadTrackRecord(reader));
        }

        return (tracks, totalCount);
    }

    /// <summary>
    /// Reads complete track records under a directory path.
    /// </summary>
    public async Task<List<LibraryTrackRecord>> GetTracksForFolderAsync(string directoryPath, bool recursive = true, CancellationToken ct = default)
    {
        await EnsureInitializedAsync();
        var tracks = new List<LibraryTrackRecord>();

        using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);

        using var cmd = conn.CreateCommand();
        // The recursive branch uses the same equal-or-prefix predicate as
        // RemoveTracksUnderDirectoryAsync, so reading and removing a folder cover the same rows.
        if (recursive)
        {
            cmd.CommandText = @"
                    SELECT id, file_path, directory_path, file_name, title, artist, album,
                           duration_ms, format, file_size, last_modified_ticks, indexed_at_utc
                    FROM tracks
                    WHERE directory_path = $dir OR directory_path LIKE $dirPrefix
                    ORDER BY artist ASC, title ASC;
                ";
            cmd.Parameters.AddWithValue("$dir", directoryPath);
            cmd.Parameters.AddWithValue("$dirPrefix", directoryPath.TrimEnd('\\', '/') + Path.DirectorySeparatorChar + "%");
        }
        else
        {
            cmd.CommandText = @"
                    SELECT id, file_path, directory_path, file_name, title, artist, album,
                           duration_ms, format, file_size, last_modified_ticks, indexed_at_utc
                    FROM tracks
                    WHERE directory_path = $dir
                    ORDER BY artist ASC, title ASC;
                ";
            cmd.Parameters.AddWithValue("$dir", directoryPath);
        }

        using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            tracks.Add(ReadTrackRecord(reader));
        }
        return tracks;
    }

    /// <summary>
    /// Builds a folder tree for each root folder with per-folder track counts.
    /// </summary>
    public async Task<List<SubfolderNode>> GetFolderTreeAsync(IEnumerable<string> rootFolders, CancellationToken ct = default)
    {
        await EnsureInitializedAsync();

        using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);

        // Aggregate track counts per directory in a single scan pass
        using var cmd = conn.CreateCommand();
        // Counts are gathered once for all directories and then reused for every root, instead of
        // querying per folder.
        cmd.CommandText = "SELECT directory_path, COUNT(*) FROM tracks GROUP BY directory_path;";
        var dirCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        using (var reader = await cmd.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct))
            {
                dirCounts[reader.GetString(0)] = reader.GetInt32(1);
            }
        }

        var roots = new List<SubfolderNode>();
        foreach (var rootPath in rootFolders)
        {
            // Blank entries in the root list are skipped and produce no node.
            if (string.IsNullOrWhiteSpace(rootPath)) continue;

            // Trimming keeps keys consistent with the directory paths compared below.
            string normRoot = rootPath.TrimEnd('\\', '/');
            var rootNode = new SubfolderNode
            {
                FullPath = normRoot,
                Name = Path.GetFileName(normRoot) is { Length: > 0 } n ? n : normRoot,
                DirectTrackCount = dirCounts.TryGetValue(normRoot, out int c) ? c : 0
            };

            // Gather all indexed directory paths under this root
            var allSubPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in dirCounts.Keys)
            {
                // The separator keeps sibling folders out: for C:\Music it matches C:\Music\Rock
                // but not C:\MusicOld. The root has its own node already.
                if (p.StartsWith(normRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    // Paths come from both the index and the disk, and the HashSet merges a folder
                    // seen in both into one entry.
                    allSubPaths.Add(p);
                }
            }

            // Add directories on disk, including those without indexed tracks
            if (Directory.Exists(normRoot))
            {
                // Any enumeration failure is swallowed; folders already added before the failure
                // are kept, so the tree can be partial.
                try
                {
                    foreach (var dir in Directory.EnumerateDirectories(normRoot, "*", SearchOption.AllDirectories))
                    {
                        allSubPaths.Add(dir.TrimEnd('\\', '/'));
                    }
                }
                catch
                {
                    // Ignore directories that cannot be enumerated
                }
            }

            var allNodes = new Dictionary<string, SubfolderNode>(StringComparer.OrdinalIgnoreCase)
            {
                [normRoot] = rootNode
            };

            // Link each node to its parent, visiting paths in sorted order
            var orderedPaths = new List<string>(allSubPaths);
            // A parent path is a prefix of its child's path and so sorts before it, which
            // guarantees a parent node is created before any of its children are visited.
            orderedPaths.Sort(StringComparer.OrdinalIgnoreCase);

            foreach (var p in orderedPaths)
            {
                if (p.Equals(normRoot, StringComparison.OrdinalIgnoreCase)) continue;

                string name = Path.GetFileName(p);
                if (string.IsNullOrEmpty(name)) name = p;

                var node = new SubfolderNode
                {
                    FullPath = p,
                    Name = name,
                    DirectTrackCount = dirCounts.TryGetValue(p, out int dc) ? dc : 0
                };
                allNodes[p] = node;

                // Example: for "C:\Music\Rock\Live" the parent key is "C:\Music\Rock"; if that
                // folder is neither indexed nor on disk it has no node, and the child is hung
                // directly under the root.
                string parentPath = Path.GetDirectoryName(p) ?? string.Empty;
                if (allNodes.TryGetValue(parentPath, out var parent))
                {
                    parent.Children.Add(node);
                }
                else if (p.StartsWith(normRoot, StringComparison.OrdinalIgnoreCase))
                {
                    // Fall back to the root node when the parent node is not known
                    rootNode.Children.Add(node);
                }
            }

            // Sum track counts up the tree
            ComputeTotalTrackCounts(rootNode);
            roots.Add(rootNode);
        }

        return roots;
    }

    /// <summary>
    /// Post-order recursion: example, root with 2 direct tracks, one child with 3, and a grandchild
    /// with 5 gives the child a total of 8 and the root 10; the return value feeds the parent's
    /// sum.
    /// </summary>
    private static int ComputeTotalTrackCounts(SubfolderNode node)
    {
        int total = node.DirectTrackCount;
        foreach (var child in node.Children)
        {
            total += ComputeTotalTrackCounts(child);
        }
        node.TotalTrackCount = total;
        return total;
    }

    /// <summary>
    /// Returns the total number of indexed tracks.
    /// </summary>
    public async Task<int> GetTotalTrackCountAsync(CancellationToken ct = default)
    {
        await EnsureInitializedAsync();
        using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM tracks;";
        // Counts every row regardless of folder or filter.
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
    }

    /// <summary>
    /// Ordinals assume the twelve-column SELECT order shared by QueryTracksAsync and
    /// GetTracksForFolderAsync; changing either SELECT list requires changing this mapping.
    /// </summary>
    private static LibraryTrackRecord ReadTrackRecord(SqliteDataReader reader)
    {
        return new LibraryTrackRecord
        {
            Id = reader.GetString(0),
            FilePath = reader.GetString(1),
            DirectoryPath = reader.GetString(2),
            FileName = reader.GetString(3),
            Title = reader.GetString(4),
            Artist = reader.GetString(5),
            Album = reader.IsDBNull(6) ? string.Empty : reader.GetString(6),
            DurationMs = reader.GetInt64(7),
            Format = reader.GetString(8),
            FileSize = reader.GetInt64(9),
            LastModifiedTicks = reader.GetInt64(10),
            IndexedAtUtc = DateTime.TryParse(reader.GetString(11), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? d : DateTime.UtcNow
        };
    }

    /// <summary>
    /// Lets every public method be called before InitializeAsync; the unlocked check keeps the
    /// common already-initialized case from touching the semaphore.
    /// </summary>
    private async Task EnsureInitializedAsync()
    {
        if (!_isInitialized)
        {
            await InitializeAsync();
        }
    }

    public void Dispose()
    {
        // Connections are opened and disposed within each method, so the semaphore is the only
        // resource held by the instance.
        _writeLock.Dispose();
    }
}
