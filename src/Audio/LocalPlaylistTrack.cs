/*
 * Holds one playable track's file path, display metadata and cover art. The art comes either from
 * bytes already set or from an image file that is read on first request and then cached in
 * CoverArtBytes.
 */
using System;
using System.IO;

namespace Elnotia.Audio
{
    public class LocalPlaylistTrack
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string FilePath { get; set; } = "";
        public string Title { get; set; } = "Unknown Title";
        public string Artist { get; set; } = "Unknown Artist";
        public string Album { get; set; } = "";
        public TimeSpan Duration { get; set; } = TimeSpan.Zero;

        /// <summary>
        /// For example, 3 min 5 s shows as 03:05 and 1 h 2 min 3 s shows as 1:02:03.
        /// </summary>
        public string FormattedDuration => Duration.TotalHours >= 1
            ? Duration.ToString(@"h\:mm\:ss")
            : Duration.ToString(@"mm\:ss");

        public string? CoverArtPath { get; set; } = null;
        public byte[]? CoverArtBytes { get; set; } = null;

        /// <summary>
        /// When no bytes are loaded, this checks the path on disk at each access.
        /// </summary>
        public bool HasCoverArt => (CoverArtBytes != null && CoverArtBytes.Length > 0) || 
                                  (!string.IsNullOrEmpty(CoverArtPath) && File.Exists(CoverArtPath));

        public string? CoverArtBase64
        {
            get
            {
                var bytes = GetCoverArtBytes();
                if (bytes != null && bytes.Length > 0)
                {
                    // Detect JPEG or PNG signature
                    string mimeType = "image/jpeg";
                    // Only the first two bytes are compared; any image of 8 bytes or fewer, or not
                    // matching, is labelled JPEG.
                    if (bytes.Length > 8 && bytes[0] == 0x89 && bytes[1] == 0x50)
                    {
                        mimeType = "image/png";
                    }
                    return $"data:{mimeType};base64,{Convert.ToBase64String(bytes)}";
                }
                return null;
            }
        }

        public byte[]? GetCoverArtBytes()
        {
            if (CoverArtBytes != null && CoverArtBytes.Length > 0)
            {
                return CoverArtBytes;
            }
            if (!string.IsNullOrEmpty(CoverArtPath) && File.Exists(CoverArtPath))
            {
                try
                {
                    // The read result is stored in CoverArtBytes, so later calls skip the disk; a
                    // failed read returns null.
                    CoverArtBytes = File.ReadAllBytes(CoverArtPath);
                    return CoverArtBytes;
                }
                catch { }
            }
            return null;
        }
    }
}
