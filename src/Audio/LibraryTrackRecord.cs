/*
 * Maps between a library database row and a LocalPlaylistTrack. FromPlaylistTrack splits the path
 * into directory, file name and format, stamps the file's size and UTC write time, and records
 * when it was indexed. ToPlaylistTrack rebuilds the track from only the id, path, tags and
 * duration.
 */
using System;
using System.IO;

namespace Elnotia.Audio;

/// <summary>
/// One row of the library database's tracks table.
/// </summary>
public class LibraryTrackRecord
{
    public string Id { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string DirectoryPath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Artist { get; set; } = string.Empty;
    public string Album { get; set; } = string.Empty;
    /// <summary>
    /// Whole milliseconds: the cast in FromPlaylistTrack truncates, so 1234.9 ms is stored as 1234.
    /// </summary>
    public long DurationMs { get; set; }
    /// <summary>
    /// The extension without its dot, upper-cased invariantly: "song.flac" gives "FLAC". A path
    /// with no extension gives an empty string.
    /// </summary>
    public string Format { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public long LastModifiedTicks { get; set; }
    public DateTime IndexedAtUtc { get; set; }

    /// <summary>
    /// Size and last-write ticks (UTC) are taken from the file as the scanner's cache check reads them.
    /// </summary>
    public static LibraryTrackRecord FromPlaylistTrack(LocalPlaylistTrack track, FileInfo file) => new()
    {
        Id = track.Id,
        FilePath = track.FilePath,
        DirectoryPath = Path.GetDirectoryName(track.FilePath) ?? string.Empty,
        FileName = Path.GetFileName(track.FilePath),
        Title = track.Title,
        Artist = track.Artist,
        Album = track.Album ?? string.Empty,
        DurationMs = (long)track.Duration.TotalMilliseconds,
        Format = Path.GetExtension(track.FilePath).TrimStart('.').ToUpperInvariant(),
        FileSize = file.Length,
        LastModifiedTicks = file.LastWriteTimeUtc.Ticks,
        IndexedAtUtc = DateTime.UtcNow
    };

    /// <summary>
    /// Directory, file name, format, size, write ticks and index time have no counterpart on the
    /// track and are left out.
    /// </summary>
    public LocalPlaylistTrack ToPlaylistTrack() => new()
    {
        Id = Id,
        FilePath = FilePath,
        Title = Title,
        Artist = Artist,
        Album = Album,
        Duration = TimeSpan.FromMilliseconds(DurationMs)
    };
}
