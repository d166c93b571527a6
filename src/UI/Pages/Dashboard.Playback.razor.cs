/*
 * Synthesizes short effect sounds, converts WAV files into 44.1 kHz 16-bit stereo PCM, keeps the
 * simple playlist and the active station's player in step with the Now Playing fields, and
 * switches, adds and removes stations. Player events are handled by marshalling their work through
 * InvokeAsync before touching the shared Now Playing fields and calling StateHasChanged.
 * SelectStation must detach the four player handlers from the old ActivePlayer before the station
 * manager swaps it, and attach them to the new one afterwards. GetLiveOnAirTrackInfo tries
 * players, decks, Now Playing fields, metadata services and window titles in a fixed order of
 * preference.
 */
using System.Threading.Tasks;
using Elnotia.UI.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

using Elnotia.Metadata;
using Elnotia.Server;
using Elnotia.Windows;
using Elnotia.Audio;

namespace Elnotia.UI.Pages;

public partial class Dashboard
{
    /// <summary>
    /// Builds one effect as a mono 16-bit 44.1 kHz WAV and the same samples as interleaved stereo
    /// PCM. The name is matched case-insensitively, and an unknown name leaves every sample at
    /// zero, giving 0.35 s of silence. The noise source is seeded with a fixed value, so
    /// noise-based effects come out identical on every call.
    /// </summary>
    private static (byte[] Wav, byte[] Pcm) GenerateSound(string name)
    {
        int sampleRate = 44100;
        // Length in seconds per effect; bleep has no entry and takes the 0.35 s default, which is
        // also where its own envelope ends.
        double duration = name.ToLower() switch {
            "airhorn" => 0.7,
            "applause" => 1.4,
            "rimshot" => 0.35,
            "laser" => 0.45,
            "vinyl" => 0.55,
            _ => 0.35
        };
        
        // Example: airhorn gives 44100 × 0.7 = 30870 samples; the cast truncates any fraction.
        int totalSamples = (int)(sampleRate * duration);
        short[] buffer = new short[totalSamples];
        Random rnd = new Random(42);

        for (int i = 0; i < totalSamples; i++)
        {
            // Time in seconds of sample i, used by every envelope and oscillator below.
            double t = (double)i / sampleRate;
            double value = 0;

            switch (name.ToLower())
            {
                case "airhorn":
                    // The attack ramp reaches full level at 0.02 s (t × 50 = 1), and the linear
                    // decay falls to 0.16 by the 0.7 s end. The four partial weights sum to 1.15,
                    // so peaks can exceed 1 and are caught by the clamp below.
                    double envAH = Math.Min(1.0, t * 50.0) * Math.Max(0, 1.0 - t * 1.2);
                    value = (Math.Sin(2 * Math.PI * 470 * t) * 0.5 +
                             Math.Sin(2 * Math.PI * 370 * t) * 0.3 +
                             Math.Sin(2 * Math.PI * 705 * t) * 0.2 +
                             Math.Sin(2 * Math.PI * 940 * t) * 0.15) * envAH;
                    break;

                case "applause":
                    // Noise rises to full level over the first 1/6 s and fades linearly to zero
                    // exactly at the 1.4 s duration.
                    double envAp = Math.Min(1.0, t * 6.0) * Math.Max(0, 1.0 - t / 1.4);
                    value = (rnd.NextDouble() * 2 - 1) * envAp * 0.45;
                    break;

                case "rimshot":
                    // A sharp noise burst decaying by e^-60t, plus a tone whose pitch term shrinks
                    // with e^-15t, giving a falling pitch under its own e^-12t decay.
                    double noiseRs = (rnd.NextDouble() * 2 - 1) * Math.Exp(-t * 60.0);
                    double tonalRs = Math.Sin(2 * Math.PI * 220 * Math.Exp(-t * 15.0) * t) * Math.Exp(-t * 12.0);
                    value = noiseRs * 0.7 + tonalRs * 0.5;
                    break;

                case "bleep":
                    // A 10 ms attack ramp, then a linear fade to zero at 0.35 s, matching the
                    // default length.
                    double envBp = Math.Min(1.0, t * 100.0) * Math.Max(0, 1.0 - t / 0.35);
                    value = Math.Sin(2 * Math.PI * 1000 * t) * envBp * 0.6;
                    break;

                case "laser":
                    // Frequency sweeps down exponentially: 2200 Hz at t = 0, about 148 Hz by 0.45
                    // s. The amplitude term 1 − 2t would reach zero at 0.5 s, so the sound ends at
                    // 0.1 of full level.
                    double freqL = 2200 * Math.Exp(-t * 6.0);
                    value = Math.Sin(2 * Math.PI * freqL * t) * Math.Max(0, 1.0 - t * 2.0) * 0.6;
                    break;

                case "vinyl":
                    // Noise is gated on only while sin(80t) is positive, switching every π/80 ≈
                    // 0.039 s. The tone's frequency term 400 × (1 − 2.5t) falls to zero at 0.4 s,
                    // and the whole mix fades by 1 − 1.6t.
                    double scratch = (rnd.NextDouble() * 2 - 1) * (Math.Sin(t * 80.0) > 0 ? 1 : 0) * 0.3;
                    double turntable = Math.Sin(2 * Math.PI * (400.0 * Math.Max(0, 1.0 - t * 2.5)) * t) * 0.4;
                    value = (scratch + turntable) * Math.Max(0, 1.0 - t * 1.6);
                    break;
            }

            // Clamping before scaling keeps the short cast from wrapping; 1.0 maps to 32767 and
            // −1.0 to −32767.
            value = Math.Max(-1.0, Math.Min(1.0, value));
            buffer[i] = (short)(value * 32767);
        }

        // Stereo copy with four bytes per frame: the same little-endian sample is written to left
        // and right. This is the layout LoadWavToPcm16Stereo44100 returns.
        byte[] pcmBytes = new byte[totalSamples * 4];
        for (int i = 0; i < totalSamples; i++)
        {
            short sampleVal = buffer[i];
            byte low = (byte)(sampleVal & 0xFF);
            byte high = (byte)((sampleVal >> 8) & 0xFF);
            int offset = i * 4;
            pcmBytes[offset] = low;
            pcmBytes[offset + 1] = high;
            pcmBytes[offset + 2] = low;
            pcmBytes[offset + 3] = high;
        }

        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms);
        // Standard 44-byte header for mono 16-bit PCM. The RIFF size is 36 plus the data bytes,
        // the byte rate is rate × 2 and the block align is 2. BinaryWriter writes the integers
        // little-endian, as the format requires.
        writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        writer.Write(36 + totalSamples * 2);
        writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
        writer.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(sampleRate);
        writer.Write(sampleRate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        // Data length in bytes is two per mono sample; for example, 30870 airhorn samples give
        // 61740.
        writer.Write(totalSamples * 2);
        for (int i = 0; i < totalSamples; i++)
        {
            writer.Write(buffer[i]);
        }

        return (ms.ToArray(), pcmBytes);
    }

    /// <summary>
    /// Reads a WAV file and returns its audio as 16-bit little-endian stereo PCM at 44.1 kHz. It
    /// returns null when the file is not RIFF/WAVE, has no data chunk or an empty one, has a sample
    /// size under one byte, or any read throws. Format values default to the target format when no
    /// fmt chunk precedes the data chunk.
    /// </summary>
    private static byte[] LoadWavToPcm16Stereo44100(string filePath)
    {
        try
        {
            using FileStream fs = File.OpenRead(filePath);
            using BinaryReader br = new BinaryReader(fs);
            
            string riff = new string(br.ReadChars(4));
            if (riff != "RIFF") return null;
            // The RIFF size field is skipped; the chunk scan relies on the stream length instead.
            br.ReadInt32();
            string wave = new string(br.ReadChars(4));
            if (wave != "WAVE") return null;

            short channels = 2;
            int sampleRate = 44100;
            short bitsPerSample = 16;
            short audioFormat = 1;
            byte[] rawData = null;

            // Scan chunks
            while (fs.Position < fs.Length - 8)
            {
                // Each chunk is a four-character id followed by a little-endian size; chunks that
                // are neither fmt nor data are skipped by their size.
                string chunkId = new string(br.ReadChars(4));
                int chunkSize = br.ReadInt32();
                if (chunkId == "fmt ")
                {
                    audioFormat = br.ReadInt16();
                    channels = br.ReadInt16();
                    sampleRate = br.ReadInt32();
                    br.ReadInt32();
                    br.ReadInt16();
                    bitsPerSample = br.ReadInt16();
                    // Extended fmt chunks carry bytes beyond the 16 read here; skipping them keeps
                    // the reader aligned on the next chunk header.
                    int extra = chunkSize - 16;
                    if (extra > 0) fs.Seek(extra, SeekOrigin.Current);
                }
                else if (chunkId == "data")
                {
                    // Only the first data chunk is read and the scan stops there. A truncated file
                    // yields fewer bytes than the declared size.
                    rawData = br.ReadBytes(chunkSize);
                    break;
                }
                else
                {
                    fs.Seek(chunkSize, SeekOrigin.Current);
                }
            }

            if (rawData == null || rawData.Length == 0) return null;

            // If already 44100Hz, 16-bit, stereo, 1 (PCM), return raw
            if (sampleRate == 44100 && bitsPerSample == 16 && channels == 2 && audioFormat == 1)
            {
                // Fast path: the bytes already match the output layout and are returned unchanged.
                return rawData;
            }

            // Otherwise, linear-resample into 16-bit stereo 44.1kHz PCM
            bool isFloat = audioFormat == 3 || bitsPerSample == 32;
            // Bytes per frame across all channels, with a float source taken as 4 bytes per
            // channel. Example: 24-bit stereo gives 2 × 3 = 6.
            int bytesPerSamplePoint = channels * (isFloat ? 4 : (bitsPerSample / 8));
            
            // Sample sizes under 8 bits give zero here and are rejected.
            if (bytesPerSamplePoint <= 0) return null;
            // Integer samples as -1..1: 8-bit is unsigned around 128, 24-bit is three bytes.
            int sampleBytes = bitsPerSample / 8;
            // For 24-bit, the three bytes are placed in the top of an int, and the arithmetic
            // right shift sign-extends them: bytes 00 00 80 give −8388608, which is −1.0. An 8-bit
            // 255 gives 127/128 ≈ 0.99. Any other size is read as 16-bit.
            float IntSample(int off) => sampleBytes switch
            {
                1 => (rawData[off] - 128) / 128f,
                3 => ((rawData[off] << 8 | rawData[off + 1] << 16 | rawData[off + 2] << 24) >> 8) / 8388608f,
                _ => BitConverter.ToInt16(rawData, off) / 32768f
            };
            // Trailing bytes that do not fill a whole frame are dropped by the integer division.
            int totalSourceFrames = rawData.Length / bytesPerSamplePoint;
            if (totalSourceFrames <= 0) return null;

            // Output length scales by 44100 / source rate. Example: 48000 frames at 48 kHz become
            // round(48000 × 44100 / 48000) = 44100 frames.
            int targetFrames = sampleRate == 44100 ? totalSourceFrames : (int)Math.Round(totalSourceFrames * 44100.0 / sampleRate);
            if (targetFrames <= 0) return null;

            byte[] output = new byte[targetFrames * 4];
            // Source frames advanced per output frame. At 48 kHz it is about 1.088, so output
            // frame 10 reads between source frames 10 and 11 with a weight of about 0.88.
            double ratio = sampleRate / 44100.0;

            for (int i = 0; i < targetFrames; i++)
            {
                double srcFrameFloat = i * ratio;
                int srcIdx = (int)srcFrameFloat;
                double weight = srcFrameFloat - srcIdx;
                // Clamped so the final output frame interpolates against the last source frame
                // instead of reading past the end.
                int nextIdx = Math.Min(srcIdx + 1, totalSourceFrames - 1);

                float srcL, srcR;
                float nextL, nextR;

                if (isFloat)
                {
                    int byteOff = srcIdx * bytesPerSamplePoint;
                    int byteNextOff = nextIdx * bytesPerSamplePoint;
                    srcL = BitConverter.ToSingle(rawData, byteOff);
                    // Mono sources repeat the left sample into the right channel; sources with
                    // more than two channels use only the first two.
                    srcR = channels >= 2 ? BitConverter.ToSingle(rawData, byteOff + 4) : srcL;
                    nextL = BitConverter.ToSingle(rawData, byteNextOff);
                    nextR = channels >= 2 ? BitConverter.ToSingle(rawData, byteNextOff + 4) : nextL;
                }
                else
                {
                    int byteOff = srcIdx * bytesPerSamplePoint;
                    int byteNextOff = nextIdx * bytesPerSamplePoint;
                    srcL = IntSample(byteOff);
                    srcR = channels >= 2 ? IntSample(byteOff + sampleBytes) : srcL;
                    nextL = IntSample(byteNextOff);
                    nextR = channels >= 2 ? IntSample(byteNextOff + sampleBytes) : nextL;
                }

                // Linear interpolation: weight 0 takes the earlier frame and weight 1 the later
                // one.
                float interpL = (float)(srcL * (1.0 - weight) + nextL * weight);
                float interpR = (float)(srcR * (1.0 - weight) + nextR * weight);

                // Scaling by 32767 and then clamping keeps float input outside −1..1 from wrapping
                // when cast to short.
                short pcmL = (short)Math.Clamp((int)(interpL * 32767), -32768, 32767);
                short pcmR = (short)Math.Clamp((int)(interpR * 32767), -32768, 32767);

                int outIdx = i * 4;
                // Left then right, little-endian, four bytes per frame: the same layout as the
                // fast path.
                output[outIdx] = (byte)(pcmL & 0xFF);
                output[outIdx + 1] = (byte)((pcmL >> 8) & 0xFF);
                output[outIdx + 2] = (byte)(pcmR & 0xFF);
                output[outIdx + 3] = (byte)((pcmR >> 8) & 0xFF);
            }

            return output;
        }
        catch { return null; }
    }

    /// <summary>
    /// Marks this item as the only playing one in the simple playlist and loads its fields into Now
    /// Playing, restarting the position at zero.
    /// </summary>
    private void PlayTrack(PlaylistItem track)
    {
        foreach (var item in PlaylistTracks)
        {
            item.IsPlaying = false;
        }
        track.IsPlaying = true;
        CurrentTrackTitle = track.Title;
        CurrentTrackArtist = track.Artist;
        CurrentTrackExtra = "Duration: " + track.Duration;
        // Accepts one- or two-digit minutes: 3:45 becomes 3 min 45 s and 03:30 becomes 3 min 30 s.
        // Anything else, such as 1:02:03 or an empty string, falls back to 3.5 minutes.
        if (TimeSpan.TryParseExact(track.Duration, @"m\:ss", null, out var parsedDuration) ||
            TimeSpan.TryParseExact(track.Duration, @"mm\:ss", null, out parsedDuration))
        {
            CurrentTrackDuration = parsedDuration;
        }
        else
        {
            CurrentTrackDuration = TimeSpan.FromMinutes(3.5);
        }
        CurrentTrackPosition = TimeSpan.Zero;
        // Stamped together with the zero position so both describe the same instant.
        LastPositionUpdate = DateTimeOffset.UtcNow;
        IsPlayingMedia = true;
    }

    /// <summary>
    /// Appends a manual entry numbered after the current item count; a blank title adds nothing. A
    /// blank artist or duration takes a default, and the default 03:30 parses in PlayTrack to the
    /// same 3.5 minutes as its fallback. The duration input is left as entered.
    /// </summary>
    private void AddPlaylistTrack()
    {
        if (string.IsNullOrWhiteSpace(NewTrackTitle)) return;

        PlaylistTracks.Add(new PlaylistItem
        {
            Number = PlaylistTracks.Count + 1,
            Title = NewTrackTitle,
            Artist = string.IsNullOrWhiteSpace(NewTrackArtist) ? "DJ Selection" : NewTrackArtist,
            Duration = string.IsNullOrWhiteSpace(NewTrackDuration) ? "03:30" : NewTrackDuration
        });
        NewTrackTitle = "";
        NewTrackArtist = "";
    }

    private void RemovePlaylistTrack(PlaylistItem track)
    {
        PlaylistTracks.Remove(track);
        // Renumbers from 1 so numbers stay contiguous after the removal. If the track was not in
        // the list, Remove does nothing and the numbering is simply rewritten.
        for (int i = 0; i < PlaylistTracks.Count; i++)
        {
            PlaylistTracks[i].Number = i + 1;
        }
    }

    /// <summary>
    /// Lets the user pick a folder and scans it recursively into the active player's library while
    /// showing progress. Cancelling the dialog changes nothing.
    /// </summary>
    private async Task OpenAddAudioFolderDialogAsync()
    {
        try
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Add Music Folder to Library"
            };

            if (dialog.ShowDialog() == true)
            {
                // Progress fields are reset and rendered before the scan so the panel starts from
                // a fresh count.
                IsScanningLibrary = true;
                ScanScannedCount = 0;
                ScanTotalCount = 0;
                ScanCurrentFile = "Indexing directory...";
                StateHasChanged();

                // The previous scan's token source is disposed before a new one replaces it;
                // CancelLibraryScan cancels whichever source is current.
                _scanCts?.Dispose();
                _scanCts = new CancellationTokenSource();

                // Progress<T> posts each report to the synchronization context captured when it is
                // created; InvokeAsync routes the re-render through the component's dispatcher.
                var progress = new Progress<(int scanned, int total, string currentFile)>(report =>
                {
                    ScanScannedCount = report.scanned;
                    ScanTotalCount = report.total;
                    ScanCurrentFile = report.currentFile;
                    InvokeAsync(StateHasChanged);
                });

                try
                {
                    await ActivePlayer.AddDirectoryAsync(dialog.FolderName, recursive: true, progress: progress, cancellationToken: _scanCts.Token);
                }
                catch (OperationCanceledException)
                {
                    // A cancelled scan is logged rather than treated as an error; the finally
                    // block clears the scanning flag either way.
                    Console.WriteLine("[Dashboard] Library scan cancelled by user.");
                }
                finally
                {
                    IsScanningLibrary = false;
                    StateHasChanged();
                }
            }
        }
        catch (Exception ex)
        {
            // Dialog failures and non-cancellation scan errors end here, and the scanning flag is
            // cleared again.
            Console.WriteLine($"[Dashboard] Error adding folder: {ex.Message}");
            IsScanningLibrary = false;
            StateHasChanged();
        }
    }

    private void CancelLibraryScan()
    {
        _scanCts?.Cancel();
    }

    private void NextPlaylistPage(int maxPages)
    {
        // Pages are 1-based, and the caller supplies the page count; the page never moves past
        // that count.
        if (CurrentPlaylistPage < maxPages) CurrentPlaylistPage++;
    }

    private void PrevPlaylistPage()
    {
        // The page never drops below 1.
        if (CurrentPlaylistPage > 1) CurrentPlaylistPage--;
    }

    private void OnLocalTrackChanged(object? sender, EventArgs e)
    {
        // The work runs through InvokeAsync and is not awaited. When the player has a current
        // track, Now Playing is refilled, the AI host is told, and the track is logged.
        _ = InvokeAsync(() =>
        {
            if (LocalPlayer.CurrentTrack is { } track)
            {
                CurrentTrackTitle = track.Title;
                CurrentTrackArtist = track.Artist;
                CurrentTrackExtra = $"Local Track • {track.FormattedDuration}";
                CurrentTrackDuration = track.Duration;
                CurrentTrackPosition = TimeSpan.Zero;
                LastPositionUpdate = DateTimeOffset.UtcNow;
                IsPlayingMedia = true;
                CurrentTrackAlbumArtBase64 = track.CoverArtBase64;
                AiHost.OnTrackStarted(ActiveStationConfig.Name, track.Title, track.Artist);
                _broadcastTrackLog.Insert(0, (DateTime.Now, track.Title, track.Artist));
                // The log is newest first and is capped at 40 entries by dropping the oldest one
                // from the end.
                if (_broadcastTrackLog.Count > 40) _broadcastTrackLog.RemoveAt(_broadcastTrackLog.Count - 1);
            }
            StateHasChanged();
        });
    }

    /// <summary>
    /// A title counts as no real track when it is empty or matches a fixed set of display
    /// placeholders, ignoring case and surrounding spaces. The final fallback phrases
    /// GetLiveOnAirTrackInfo returns are in these lists, so its output fed back in still reads as
    /// unknown.
    /// </summary>
    private static bool IsPlaceholderTitle(string? t)
    {
        if (string.IsNullOrWhiteSpace(t)) return true;
        var s = t.Trim();
        return s.Equals("Awaiting Audio Source...", StringComparison.OrdinalIgnoreCase)
            || s.Equals("Awaiting Track Info...", StringComparison.OrdinalIgnoreCase)
            || s.Equals("No Active Track", StringComparison.OrdinalIgnoreCase)
            || s.Equals("No Track Loaded", StringComparison.OrdinalIgnoreCase)
            || s.Equals("Deck A (Master)", StringComparison.OrdinalIgnoreCase)
            || s.Equals("Deck B (Standby)", StringComparison.OrdinalIgnoreCase)
            || s.Equals("Elnotia", StringComparison.OrdinalIgnoreCase)
            || s.Equals("Elnotia Radio", StringComparison.OrdinalIgnoreCase)
            || s.Equals("Elnotia Broadcast", StringComparison.OrdinalIgnoreCase)
            || s.Equals("the current track", StringComparison.OrdinalIgnoreCase)
            || s.Equals("unknown track", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Artists follow the same rule: empty, or one of the fixed placeholder names compared trimmed
    /// and case-insensitively.
    /// </summary>
    private static bool IsPlaceholderArtist(string? a)
    {
        if (string.IsNullOrWhiteSpace(a)) return true;
        var s = a.Trim();
        return s.Equals("Elnotia Broadcast", StringComparison.OrdinalIgnoreCase)
            || s.Equals("Live Stream", StringComparison.OrdinalIgnoreCase)
            || s.Equals("Elnotia Radio", StringComparison.OrdinalIgnoreCase)
            || s.Equals("Elnotia", StringComparison.OrdinalIgnoreCase)
            || s.Equals("our featured artist", StringComparison.OrdinalIgnoreCase)
            || s.Equals("unknown artist", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Finds a real title and artist for the on-air track by trying sources in order; each later
    /// step runs only while the title is still a placeholder. It never returns an empty title or
    /// artist, because placeholders are replaced by fixed phrases at the end.
    /// </summary>
    private (string Title, string Artist) GetLiveOnAirTrackInfo()
    {
        string title = "";
        string artist = "";

        // 1. Prefer the active station player when it is playing a track, otherwise the local player
        var player = ActivePlayer is { } ap && ap.IsPlaying && ap.CurrentTrack != null
            ? ap : LocalPlayer;

        // A playing player comes first, then deck A, then deck B; a null artist becomes empty.
        if (player is { } p && p.IsPlaying && p.CurrentTrack is { } track && !IsPlaceholderTitle(track.Title))
        {
            title = track.Title;
            artist = track.Artist ?? "";
        }
        else if (DualDeck.DeckA.IsPlaying && !IsPlaceholderTitle(DualDeck.DeckA.Title))
        {
            title = DualDeck.DeckA.Title;
            artist = DualDeck.DeckA.Artist ?? "";
        }
        else if (DualDeck.DeckB.IsPlaying && !IsPlaceholderTitle(DualDeck.DeckB.Title))
        {
            title = DualDeck.DeckB.Title;
            artist = DualDeck.DeckB.Artist ?? "";
        }

        // 2. Fallback to Dashboard's synced UI Now Playing fields
        if (IsPlaceholderTitle(title) && !IsPlaceholderTitle(CurrentTrackTitle))
        {
            title = CurrentTrackTitle;
            artist = CurrentTrackArtist ?? "";
        }

        // 3. Fallback to active metadata service (live SMTC)
        if (IsPlaceholderTitle(title))
        {
            // The active station's metadata is preferred when its title is real; otherwise the
            // shared service is used, which may itself hold nothing.
            var metaSvc = !IsPlaceholderTitle(ActiveMetadataService?.CurrentMetadata?.Title)
                ? ActiveMetadataService?.CurrentMetadata
                : MetadataService?.CurrentMetadata;
            if (metaSvc != null && !IsPlaceholderTitle(metaSvc.Title))
            {
                title = metaSvc.Title;
                artist = metaSvc.Artist ?? "";
            }
        }

        // 4. Fallback: use the monitored process window title
        if (IsPlaceholderTitle(title))
        {
            try
            {
                // Matches the selected process by id or by a case-insensitive name fragment. The
                // window title then stands in as the track title and the artist stays unset; one
                // exact app-name title is excluded. Any failure leaves the title as it was.
                var activeWin = Windows?.FirstOrDefault(w => w.ProcessId == SelectedProcessId ||
                    (!string.IsNullOrEmpty(SelectedProcessDisplayName) &&
                     w.ProcessName.Contains(SelectedProcessDisplayName!, StringComparison.OrdinalIgnoreCase)));
                if (activeWin != null && !IsPlaceholderTitle(activeWin.Title) &&
                    !activeWin.Title.Equals("Spotify", StringComparison.OrdinalIgnoreCase))
                {
                    title = activeWin.Title;
                }
            }
            catch { }
        }

        // 5. Split "Artist - Title" style titles when no real artist is known
        if (IsPlaceholderArtist(artist) || string.IsNullOrWhiteSpace(artist))
        {
            if (!string.IsNullOrWhiteSpace(title))
            {
                string[] separators = ["\x20-\x20", "\x20–\x20", "\x20—\x20"];
                foreach (var sep in separators)
                {
                    // Only the first separator occurrence splits, so "A - B - C" gives artist A
                    // and title "B - C". Hyphen, en dash and em dash, each spaced on both sides,
                    // are tried in that order, and a side that is blank after trimming means no
                    // split.
                    var parts = title.Split(sep, 2, StringSplitOptions.TrimEntries);
                    if (parts.Length == 2 && !string.IsNullOrWhiteSpace(parts[0]) && !string.IsNullOrWhiteSpace(parts[1]))
                    {
                        artist = parts[0];
                        title = parts[1];
                        break;
                    }
                }
            }
        }

        // Last-resort phrases; both are in the placeholder lists, so callers can still detect
        // them.
        if (IsPlaceholderTitle(title))
        {
            title = "the current track";
        }

        if (IsPlaceholderArtist(artist))
        {
            artist = "our featured artist";
        }

        return (title, artist);
    }

    /// <summary>
    /// Finds this exact track object in the local player's playlist by reference, so an equal but
    /// separate object is not found and gives -1.
    /// </summary>
    private int GetTrackIndex(LocalPlaylistTrack track)
    {
        for (int i = 0; i < LocalPlayer.Playlist.Count; i++)
        {
            if (ReferenceEquals(LocalPlayer.Playlist[i], track)) return i;
        }
        return -1;
    }

    private void OnLocalPlaybackStateChanged(object? sender, EventArgs e)
    {
        // Mirrors the local player's playing flag. When the player stops and the shared metadata
        // holds a real title, Now Playing is refilled from it, and that metadata's own playing
        // flag replaces the one just set. Blank artist and album become fixed labels, and album
        // art prefers inline base64 over the URL.
        _ = InvokeAsync(() =>
        {
            IsPlayingMedia = LocalPlayer.IsPlaying;
            
            // Only revert to shared media metadata when LocalPlayer is not playing
            if (!LocalPlayer.IsPlaying)
            {
                var sharedMeta = MetadataService.CurrentMetadata;
                if (sharedMeta != null && !string.IsNullOrWhiteSpace(sharedMeta.Title) && sharedMeta.Title != "Awaiting Audio Source...")
                {
                    CurrentTrackTitle = sharedMeta.Title;
                    CurrentTrackArtist = string.IsNullOrWhiteSpace(sharedMeta.Artist) ? "Live Stream" : sharedMeta.Artist;
                    CurrentTrackExtra = string.IsNullOrWhiteSpace(sharedMeta.Album) ? "Broadcast Audio" : sharedMeta.Album!;
                    CurrentTrackAlbumArtBase64 = !string.IsNullOrEmpty(sharedMeta.AlbumArtBase64) ? sharedMeta.AlbumArtBase64 : sharedMeta.AlbumArtUrl;
                    CurrentTrackDuration = sharedMeta.Duration;
                    CurrentTrackPosition = sharedMeta.Position;
                    LastPositionUpdate = DateTimeOffset.UtcNow;
                    IsPlayingMedia = sharedMeta.IsPlaying;
                }
            }
            
            StateHasChanged();
        });
    }

    private void OnLocalPositionChanged(object? sender, EventArgs e)
    {
        _ = InvokeAsync(() =>
        {
            // The position and its timestamp are set together so both refer to the same instant.
            CurrentTrackPosition = LocalPlayer.Position;
            LastPositionUpdate = DateTimeOffset.UtcNow;
            StateHasChanged();
        });
    }

    private void OnLocalPlaylistUpdated(object? sender, EventArgs e)
    {
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// ShowDialog returns a nullable bool, so only an explicit true proceeds; the chosen files go
    /// to the active station's player.
    /// </summary>
    private void OpenAddAudioFilesDialog()
    {
        try
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Add Audio Files to Playlist",
                Filter = "Audio Files (*.mp3;*.wav;*.m4a;*.aac;*.flac;*.wma;*.aiff)|*.mp3;*.wav;*.m4a;*.aac;*.flac;*.wma;*.aiff|All Files (*.*)|*.*",
                Multiselect = true
            };

            if (dialog.ShowDialog() == true)
            {
                ActivePlayer.AddTracks(dialog.FileNames);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Dashboard] Error adding audio files: {ex.Message}");
        }
    }

    /// <summary>
    /// Synchronous counterpart of OpenAddAudioFolderDialogAsync: it adds a folder recursively with
    /// no progress display or cancellation.
    /// </summary>
    private void OpenAddAudioFolderDialog()
    {
        try
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Add Music Folder to Playlist"
            };

            if (dialog.ShowDialog() == true)
            {
                ActivePlayer.AddDirectory(dialog.FolderName, recursive: true);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Dashboard] Error adding folder: {ex.Message}");
        }
    }

    private void RefreshConsoleSavedPlaylists()
    {
        // Any failure to list saved playlists leaves an empty list rather than the previous one.
        try { _savedPlaylistsList = LocalMusicPlayerService.ListSavedPlaylists(); }
        catch { _savedPlaylistsList = new List<string>(); }
    }

    private void OnConsolePlaylistSelected(string filename)
    {
        // A blank choice only clears the selection. A name whose file is missing from the
        // playlists directory is still recorded as selected, but nothing loads.
        if (string.IsNullOrWhiteSpace(filename))
        {
            _consoleSelectedPlaylist = "";
            return;
        }
        _consoleSelectedPlaylist = filename;
        var path = Path.Combine(LocalMusicPlayerService.GetPlaylistsDirectory(), filename);
        if (File.Exists(path))
        {
            ActivePlayer.LoadPlaylist(path);
            _requestedTrackIds.Clear();
            StateHasChanged();
        }
    }

    private void QueueTrackAsRequest(LocalPlaylistTrack track)
    {
        int trackIdx = GetTrackIndex(track);
        if (trackIdx < 0) return;

        int currentIdx = ActivePlayer.CurrentIndex;
        // The requested track goes right after the current one, clamped to the playlist bounds.
        // A track above the current one is removed first, which moves the current one up a place.
        // With CurrentIndex -1 (nothing playing) it goes to the top.
        int target = Math.Min(ActivePlayer.Playlist.Count - 1, Math.Max(0, trackIdx < currentIdx ? currentIdx : currentIdx + 1));
        ActivePlayer.MoveTrack(trackIdx, target);
        
        // The id is marked as a request, and the view switches to the queue tab with the search
        // cleared.
        _requestedTrackIds.Add(track.Id);
        _consoleRequestSearch = "";
        _consolePlayerTab = "queue";
        StateHasChanged();
    }

    private void FadeToTrack(int index)
    {
        // Out-of-range indexes do nothing. Crossfade is switched on and stays on after this call.
        if (index < 0 || index >= ActivePlayer.Playlist.Count) return;
        ActivePlayer.EnableCrossfade = true;
        ActivePlayer.PlayTrack(index);
        StateHasChanged();
    }

    private void FadeNextTrack()
    {
        // When playing, it advances with crossfade switched on; when stopped, it starts playback
        // without changing the crossfade setting.
        if (ActivePlayer.IsPlaying)
        {
            ActivePlayer.EnableCrossfade = true;
            ActivePlayer.Next();
        }
        else
        {
            ActivePlayer.Play();
        }
        StateHasChanged();
    }

    private void MoveTrackUp(int index)
    {
        // Index 0 has no place above it, so it and out-of-range indexes are ignored.
        if (index <= 0 || index >= ActivePlayer.Playlist.Count) return;
        ActivePlayer.MoveTrack(index, index - 1);
        StateHasChanged();
    }

    private void MoveTrackDown(int index)
    {
        // The last track and out-of-range indexes are ignored because there is no place below
        // them.
        if (index < 0 || index >= ActivePlayer.Playlist.Count - 1) return;
        ActivePlayer.MoveTrack(index, index + 1);
        StateHasChanged();
    }

    private void OpenSavePlaylistDialog()
    {
        try
        {
            // The dialog opens in the saved-playlists folder under the user profile when that
            // folder exists, otherwise in the profile itself, with a timestamped default name.
            // After saving, the file becomes the selection and the saved list is reread.
            var profilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var elnotiaPath = Path.Combine(profilePath, ".elnotia", "playlists");
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save Playlist",
                InitialDirectory = Directory.Exists(elnotiaPath) ? elnotiaPath : profilePath,
                Filter = "M3U Playlist (*.m3u)|*.m3u|JSON Playlist (*.json)|*.json",
                DefaultExt = ".m3u",
                FileName = $"Playlist_{DateTime.Now:yyyyMMdd_HHmm}.m3u"
            };

            if (dialog.ShowDialog() == true)
            {
                ActivePlayer.SavePlaylist(dialog.FileName);
                _consoleSelectedPlaylist = Path.GetFileName(dialog.FileName);
                RefreshConsoleSavedPlaylists();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Dashboard] Error saving playlist: {ex.Message}");
        }
    }

    private void OpenLoadPlaylistDialog()
    {
        try
        {
            // Same starting folder as saving. The loaded file's name becomes the selection even
            // when it lies outside the saved-playlists folder.
            var profilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var elnotiaPath = Path.Combine(profilePath, ".elnotia", "playlists");
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Load Playlist",
                InitialDirectory = Directory.Exists(elnotiaPath) ? elnotiaPath : profilePath,
                Filter = "Playlists (*.m3u;*.m3u8;*.json)|*.m3u;*.m3u8;*.json|All Files (*.*)|*.*"
            };

            if (dialog.ShowDialog() == true)
            {
                ActivePlayer.LoadPlaylist(dialog.FileName);
                _consoleSelectedPlaylist = Path.GetFileName(dialog.FileName);
                RefreshConsoleSavedPlaylists();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Dashboard] Error loading playlist: {ex.Message}");
        }
    }

    private void OnLocalSeekChanged(ChangeEventArgs e)
    {
        // The slider value is read as seconds using the current culture; values that do not parse
        // are ignored.
        if (double.TryParse(e.Value?.ToString(), out double seconds))
        {
            ActivePlayer.Seek(TimeSpan.FromSeconds(seconds));
        }
    }

    private void ToggleRepeatMode()
    {
        // Cycles Off → All → One → Off; any other value goes to Off.
        ActivePlayer.RepeatMode = ActivePlayer.RepeatMode switch
        {
            LocalPlayerRepeatMode.Off => LocalPlayerRepeatMode.All,
            LocalPlayerRepeatMode.All => LocalPlayerRepeatMode.One,
            _ => LocalPlayerRepeatMode.Off
        };
    }

    private void SelectStation(string stationId)
    {
        // Handlers must leave the old player before SetActiveStation changes what ActivePlayer
        // returns, or the old player would keep updating the dashboard. Reselecting the same
        // station removes and re-adds the handlers, so it keeps a single subscription.
        if (string.IsNullOrWhiteSpace(stationId)) return;

        // Unhook current station's local player events
        var oldPlayer = ActivePlayer;
        var oldMixer = ActiveMixer;

        oldPlayer.TrackChanged -= OnLocalTrackChanged;
        oldPlayer.PlaybackStateChanged -= OnLocalPlaybackStateChanged;
        oldPlayer.PositionChanged -= OnLocalPositionChanged;
        oldPlayer.PlaylistUpdated -= OnLocalPlaylistUpdated;

        // Swap active station
        StationManager.SetActiveStation(stationId);

        // Hook new station's local player events
        var newPlayer = ActivePlayer;
        newPlayer.TrackChanged += OnLocalTrackChanged;
        newPlayer.PlaybackStateChanged += OnLocalPlaybackStateChanged;
        newPlayer.PositionChanged += OnLocalPositionChanged;
        newPlayer.PlaylistUpdated += OnLocalPlaylistUpdated;

        // Rehook chat events for the new station player
        HookChatService(ActiveChatService);

        // Stop the old mixer if active to make the selected station cleanly audible
        if (!IsLive)
        {
            // Only when not broadcasting live and the station really uses a different mixer is the
            // old mixer stopped and monitoring set up again for the selected process.
            var newMixer = ActiveMixer;
            if (oldMixer != newMixer)
            {
                oldMixer.StopMixing();
                EnsureAudioMonitoring(SelectedProcessId);
            }
        }

        StateHasChanged();
    }

    private void ToggleStationBroadcast(string stationId)
    {
        // Unknown ids do nothing. Otherwise the station flips between live and stopped, and a
        // start uses the shared microphone service and the station's own player.
        var station = StationManager.GetStationById(stationId);
        if (station == null) return;

        if (station.IsLive)
        {
            station.StopBroadcast();
        }
        else
        {
            station.StartBroadcast(MicService, station.Player);
        }
        StateHasChanged();
    }

    private void AddNewStationQuick()
    {
        // The name and mount point come from the station count plus one; with two stations, the
        // new one is Station 3 at mount station3. It is then selected.
        int nextNum = StationManager.GetAllStations().Count + 1;
        var cfg = new Elnotia.Configuration.StationConfig
        {
            Name = $"Station {nextNum}",
            MountPoint = $"station{nextNum}",
            StationName = $"STATION {nextNum}",
            GenreTag = "Variety",
            SourceType = Elnotia.Configuration.AudioSourceType.BuiltInPlayer,
            IsPrimary = false
        };
        var p = StationManager.AddStation(cfg);
        SelectStation(p.Config.Id);
    }

    private void SetSelectedAsRootStation(string stationId)
    {
        StationManager.SetPrimaryStation(stationId);
        StateHasChanged();
    }

    private void RemoveStation(string stationId)
    {
        if (string.IsNullOrWhiteSpace(stationId)) return;
        var station = StationManager.GetStationById(stationId);
        if (station == null) return;

        // A live broadcast is stopped before the station is removed.
        if (station.IsLive)
        {
            station.StopBroadcast();
        }

        // Read before removal, since ActiveStationConfig may point elsewhere afterwards. If the
        // removed station was active, the manager's new active station is selected so the player
        // handlers move to it.
        bool isActiveStation = ActiveStationConfig.Id == stationId;

        if (StationManager.RemoveStation(stationId))
        {
            if (isActiveStation)
            {
                // Switch to the station that is now active
                var fallback = StationManager.GetActiveStation();
                SelectStation(fallback.Config.Id);
            }
            StateHasChanged();
        }
    }

    private void OnStationsChanged()
    {
        _ = InvokeAsync(StateHasChanged);
    }

    private void OnStationSourceTypeChanged(ChangeEventArgs e)
    {
        // A value that does not parse leaves the source type unchanged; a valid one is applied and
        // saved at once.
        if (Enum.TryParse<Elnotia.Configuration.AudioSourceType>(e.Value?.ToString(), out var sourceType))
        {
            ActiveStationConfig.SourceType = sourceType;
            SaveStationSettings();
        }
    }

    private void SaveStationSettings()
    {
        // The running pipeline receives the config first, then the whole current profile is saved.
        ActiveStationPipeline.ApplyConfig(ActiveStationConfig);
        ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
        StateHasChanged();
    }

    private void CueTrackToDeck(LocalPlaylistTrack track, string deckId)
    {
        // Any deck id other than A cues deck B. Only the deck's fields are set, with the position
        // starting at zero.
        var deck = deckId == "A" ? DualDeck.DeckA : DualDeck.DeckB;
        deck.Title = track.Title;
        deck.Artist = track.Artist;
        deck.FilePath = track.FilePath;
        deck.Duration = track.Duration;
        deck.Position = TimeSpan.Zero;
        StateHasChanged();
    }
}
