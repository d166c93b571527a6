/*
 * Renders the cards that deal with playback: the media transport, the console player with its
 * playlist and request search, the library manager, a simple track list, the song request queue
 * and the soundboard. AddPlayerCardBodies stores each body under its card key. Every body reads
 * player, station and profile state on each render and sends user actions to dashboard handlers.
 * The console player keeps its tab, filter text and page number in dashboard fields, and these
 * decide what the next render shows.
 */
using Elnotia.Audio;
using Elnotia.UI.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Elnotia.UI.Pages;

public partial class Dashboard
{
    private const string PlayerMuted = "color: #94a3b8; font-size: 11px;";
    private const string PlayerPanel = "background: #0d1117; border-radius: 8px; padding: 6px 8px;";

    private void AddPlayerCardBodies(Dictionary<string, Action<RenderTreeBuilder>> bodies)
    {
        bodies["card-media-player"] = MediaPlayerCardBody;
        bodies["card-console-player"] = ConsolePlayerCardBody;
        bodies["card-playlist-manager"] = PlaylistManagerCardBody;
        bodies["card-playlist"] = LegacyPlaylistCardBody;
        bodies["card-queue"] = QueueCardBody;
        bodies["card-soundboard"] = SoundboardCardBody;
    }

    private void MediaPlayerCardBody(RenderTreeBuilder b)
    {
        // The title and artist go to the TrackInfoCard component. Album art is drawn only when the
        // base64 string is non-empty.
        b.OpenComponent<TrackInfoCard>(0);
        b.AddComponentParameter(1, "Title", CurrentTrackTitle);
        b.AddComponentParameter(2, "Artist", CurrentTrackArtist);
        b.CloseComponent();
        if (!string.IsNullOrEmpty(CurrentTrackAlbumArtBase64))
        {
            b.OpenElement(3, "img");
            b.AddAttribute(4, "src", CurrentTrackAlbumArtBase64);
            b.AddAttribute(5, "style", "width: 64px; height: 64px; border-radius: 6px; object-fit: cover;");
            b.CloseElement();
        }
        UiText(b, CurrentTrackExtra, PlayerMuted);
        // OnProgressClick divides the click offset by a 260-pixel bar.
        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "media-progress");
        b.AddAttribute(8, "style", "width: 260px; height: 6px; background: #1f2637; border-radius: 3px; cursor: pointer;");
        // The click handler is bound to the outer bar. The inner fill sets pointer-events: none,
        // so a click on the fill also reaches the bar.
        b.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnProgressClick));
        b.OpenElement(10, "div");
        // The invariant culture keeps a dot decimal in the CSS width, giving 42.5% and never
        // 42,5%; "0.#" keeps at most one decimal.
        b.AddAttribute(11, "style", $"width: {GetProgressPercentage().ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}%; height: 100%; background: #00d2ff; border-radius: 3px; pointer-events: none;");
        b.CloseElement();
        b.CloseElement();
        UiText(b, GetTimeDisplay(), PlayerMuted);
        UiRow(b, r =>
        {
            UiButton(r, "⏮ Prev", SkipPrevMedia);
            UiButton(r, IsPlayingMedia ? "⏸ Pause" : "▶ Play", ToggleMediaPlayback);
            UiButton(r, "Next ⏭", SkipNextMedia);
        });
    }

    private void ConsolePlayerCardBody(RenderTreeBuilder b)
    {
        // Local copies keep the whole render on the same player, playlist and current track.
        var player = ActivePlayer;
        var playlist = player.Playlist;
        var current = player.CurrentTrack;
        UiText(b, current == null ? "No track playing" : $"{current.Title} — {current.Artist}", "font-weight: 600;");
        if (current != null)
        {
            UiRow(b, r =>
            {
                // Math.Max(1, …) keeps the slider's maximum positive when a track reports zero
                // duration; seeks go through OnLocalSeekChanged.
                UiRange(r, player.Position.TotalSeconds, 0, Math.Max(1, current.Duration.TotalSeconds), 1, v => OnLocalSeekChanged(new ChangeEventArgs { Value = v }));
                // Whole minutes come from TotalMinutes and the seconds are padded to two digits,
                // so 125 seconds shows as 2:05.
                UiText(r, $"{(int)player.Position.TotalMinutes}:{player.Position.Seconds:D2} / {current.FormattedDuration}", PlayerMuted);
            });
        }
        UiRow(b, r =>
        {
            // One handler serves both states: while playing the button fades to the next track,
            // and otherwise it is labelled Play.
            UiButton(r, player.IsPlaying ? "⏭ Fade Next" : "▶ Play", FadeNextTrack);
            UiButton(r, "■ Stop", () => player.Stop(), disabled: !player.IsPlaying);
            UiButton(r, $"🔁 Repeat: {player.RepeatMode}", ToggleRepeatMode);
            UiButton(r, $"⚡ X-Fade {(player.EnableCrossfade ? "On" : "Off")}", () => _showConsoleCrossfadeSettings = !_showConsoleCrossfadeSettings);
        });
        // Crossfade runs from 0.5 to 12 s and each fade from 0 to 10 s, all in steps of 0.5 s,
        // written straight to the player.
        if (_showConsoleCrossfadeSettings)
        {
            UiRow(b, r =>
            {
                UiCheck(r, "Crossfade", player.EnableCrossfade, v => player.EnableCrossfade = v);
                UiRange(r, player.CrossfadeDurationSeconds, 0.5, 12, 0.5, v => player.CrossfadeDurationSeconds = v);
                UiText(r, $"{player.CrossfadeDurationSeconds:0.#} s", PlayerMuted);
                UiCheck(r, "Fade in/out", player.EnableFadeInOut, v => player.EnableFadeInOut = v);
                UiRange(r, player.FadeInDurationSeconds, 0, 10, 0.5, v => player.FadeInDurationSeconds = v);
                UiRange(r, player.FadeOutDurationSeconds, 0, 10, 0.5, v => player.FadeOutDurationSeconds = v);
                UiText(r, $"in {player.FadeInDurationSeconds:0.#} s / out {player.FadeOutDurationSeconds:0.#} s", PlayerMuted);
            }, PlayerPanel);
        }
        UiRow(b, r =>
        {
            UiButton(r, "+ Files", OpenAddAudioFilesDialog);
            UiButton(r, "+ Folder", OpenAddAudioFolderDialog);
            UiButton(r, "💾 Save", OpenSavePlaylistDialog);
            UiButton(r, "📂 Load", OpenLoadPlaylistDialog);
            // A blank first entry acts as the prompt, and each saved name is both the value and
            // the label.
            UiSelect(r, _consoleSelectedPlaylist, _savedPlaylistsList.Select(n => (n, n)).Prepend(("", "— Saved playlists —")), OnConsolePlaylistSelected);
        });
        UiRow(b, r =>
        {
            UiButton(r, "Queue", () => _consolePlayerTab = "queue", _consolePlayerTab == "queue" ? "border-color: #00d2ff;" : "");
            UiButton(r, "Request", () => _consolePlayerTab = "requests", _consolePlayerTab == "requests" ? "border-color: #00d2ff;" : "");
            UiText(r, $"{playlist.Count} tracks", PlayerMuted);
        });

        // The Request tab returns early, so the playlist list, its filter and the pager below are
        // not drawn.
        if (_consolePlayerTab == "requests")
        {
            UiInput(b, _consoleRequestSearch, v => _consoleRequestSearch = v, "Search the playlist to queue as a request...");
            if (!string.IsNullOrWhiteSpace(_consoleRequestSearch))
            {
                // Matches title or artist without regard to case and shows at most 20 results.
                foreach (var track in playlist.Where(t => t.Title.Contains(_consoleRequestSearch, StringComparison.OrdinalIgnoreCase)
                    || t.Artist.Contains(_consoleRequestSearch, StringComparison.OrdinalIgnoreCase)).Take(20))
                {
                    b.OpenRegion(0);
                    UiRow(b, r =>
                    {
                        UiText(r, $"{track.Title} — {track.Artist}", "flex: 1;");
                        UiButton(r, "Queue next", () => QueueTrackAsRequest(track));
                    }, PlayerPanel);
                    b.CloseRegion();
                }
            }
            return;
        }

        // Changing the filter resets to page 1, because the old page may not exist in the narrower
        // list.
        UiInput(b, PlaylistFilterQuery, v => { PlaylistFilterQuery = v; CurrentPlaylistPage = 1; }, "Filter...");
        // Each row keeps its index in the full playlist, so play and move actions target the real
        // position, not the filtered one.
        var rows = playlist.Select((t, i) => (Track: t, Index: i))
            .Where(x => string.IsNullOrWhiteSpace(PlaylistFilterQuery)
                || x.Track.Title.Contains(PlaylistFilterQuery, StringComparison.OrdinalIgnoreCase)
                || x.Track.Artist.Contains(PlaylistFilterQuery, StringComparison.OrdinalIgnoreCase)).ToList();
        // Ceiling division with a floor of one page: 45 rows at 20 per page gives (45 + 19) / 20 =
        // 3 pages, and no rows still gives 1.
        int maxPages = Math.Max(1, (rows.Count + PlaylistPageSize - 1) / PlaylistPageSize);
        int currentIndex = player.CurrentIndex;
        // The page is clamped to maxPages before skipping, so a page past the end of a shrunken
        // list shows the last page instead of nothing.
        foreach (var (track, index) in rows.Skip((Math.Min(CurrentPlaylistPage, maxPages) - 1) * PlaylistPageSize).Take(PlaylistPageSize))
        {
            b.OpenRegion(1);
            UiRow(b, r =>
            {
                // Requested tracks are marked with a star, and the row at the player's
                // CurrentIndex is highlighted.
                UiText(r, $"{index + 1}. {track.Title} — {track.Artist}{(_requestedTrackIds.Contains(track.Id) ? " ★ request" : "")}",
                    "flex: 1;" + (index == currentIndex ? " color: #00d2ff; font-weight: 600;" : ""));
                UiText(r, track.FormattedDuration, PlayerMuted);
                UiButton(r, "▶", () => FadeToTrack(index));
                // Up is disabled on playlist index 0 and Down on the last playlist index. These
                // are positions in the full playlist, so the last filtered row may still move
                // down.
                UiButton(r, "↑", () => MoveTrackUp(index), disabled: index == 0);
                UiButton(r, "↓", () => MoveTrackDown(index), disabled: index == playlist.Count - 1);
            }, PlayerPanel);
            b.CloseRegion();
        }
        if (maxPages > 1)
        {
            UiRow(b, r =>
            {
                UiButton(r, "‹", PrevPlaylistPage);
                UiText(r, $"Page {CurrentPlaylistPage} / {maxPages}", PlayerMuted);
                UiButton(r, "›", () => NextPlaylistPage(maxPages));
            });
        }
    }

    private void PlaylistManagerCardBody(RenderTreeBuilder b)
    {
        UiRow(b, r =>
        {
            UiButton(r, "📚 Open Music Library", () => ShowStudioLibraryModal = true);
            // The folder button stays disabled while the dashboard's own scan runs, so a second
            // add cannot start over it.
            UiButton(r, "+ Add Music Folder", OpenAddAudioFolderDialogAsync, disabled: IsScanningLibrary);
        });
        UiText(b, $"{ActivePlayer.Playlist.Count} tracks in {ActiveStationConfig.Name}'s playlist", PlayerMuted);
        // There are two separate progress rows: this one for the dashboard's folder add, and the
        // next for LibraryScanner's indexing. Both can show at once.
        if (IsScanningLibrary)
        {
            UiRow(b, r =>
            {
                UiText(r, $"Adding {ScanScannedCount} / {ScanTotalCount}: {ScanCurrentFile}", "flex: 1;");
                UiButton(r, "Cancel", CancelLibraryScan);
            }, PlayerPanel);
        }
        if (LibraryScanner.IsScanning)
        {
            UiRow(b, r =>
            {
                UiText(r, $"Indexing {LibraryScanner.CurrentFolderPath}: {LibraryScanner.ScannedCount} / {LibraryScanner.TotalCount} ({LibraryScanner.CurrentFile})", "flex: 1;");
                UiButton(r, "Cancel", () => LibraryScanner.CancelScan());
            }, PlayerPanel);
        }
    }

    private void LegacyPlaylistCardBody(RenderTreeBuilder b)
    {
        foreach (var item in PlaylistTracks)
        {
            b.OpenRegion(0);
            UiRow(b, r =>
            {
                UiText(r, $"{item.Number}. {item.Title} — {item.Artist}", "flex: 1;" + (item.IsPlaying ? " color: #00d2ff; font-weight: 600;" : ""));
                UiText(r, item.Duration, PlayerMuted);
                UiButton(r, "▶", () => PlayTrack(item));
                UiButton(r, "✕", () => RemovePlaylistTrack(item));
            }, PlayerPanel);
            b.CloseRegion();
        }
        UiRow(b, r =>
        {
            UiInput(r, NewTrackTitle, v => NewTrackTitle = v, "Title");
            UiInput(r, NewTrackArtist, v => NewTrackArtist = v, "Artist");
            UiInput(r, NewTrackDuration, v => NewTrackDuration = v, "mm:ss");
            UiButton(r, "+ Add", AddPlaylistTrack);
        });
    }

    private void QueueCardBody(RenderTreeBuilder b)
    {
        // The QueueCard component is drawn first with no parameters, then the request controls and
        // the live queue.
        b.OpenComponent<QueueCard>(0);
        b.CloseComponent();
        UiRow(b, r =>
        {
            UiCheck(r, "Requests open", ActiveStationConfig.EnableSongRequests, _ => ToggleSongRequestsEnabled());
            UiButton(r, "Clear queue", ClearSongRequests);
        });
        var queue = ActiveRequestController.GetLiveQueue();
        for (int i = 0; i < queue.Count; i++)
        {
            var request = queue[i];
            // The loop counter is copied into position because the lambdas run later. A capture of
            // i would see its final value, so every button would act as if on the last row.
            int position = i;
            b.OpenRegion(1);
            UiRow(b, r =>
            {
                UiText(r, $"{position + 1}. {request.Query}", "flex: 1;");
                // Moves and removals go by request Id, not by position, and the arrows are
                // disabled at the ends of the queue.
                UiButton(r, "↑", () => MoveSongRequestUp(request.Id), disabled: position == 0);
                UiButton(r, "↓", () => MoveSongRequestDown(request.Id), disabled: position == queue.Count - 1);
                UiButton(r, "✕", () => RemoveSongRequest(request.Id));
            });
            b.CloseRegion();
        }
    }

    private void SoundboardCardBody(RenderTreeBuilder b)
    {
        UiRow(b, r =>
        {
            // Each built-in effect pairs the name passed to PlaySoundEffect with its button label.
            foreach (var (name, label) in new[] { ("airhorn", "📯 Airhorn"), ("applause", "👏 Applause"), ("rimshot", "🥁 Rimshot"), ("bleep", "🔇 Bleep"), ("laser", "🔫 Laser"), ("vinyl", "💿 Scratch") })
            {
                UiButton(r, label, () => PlaySoundEffect(name));
            }
        });
        // Custom sounds come from the profile, each in its own region so the repeated rows keep
        // distinct sequence numbers.
        foreach (var sound in ProfileManager.CurrentProfile.CustomSounds)
        {
            b.OpenRegion(0);
            UiRow(b, r =>
            {
                UiButton(r, "🔊 " + sound.Name, () => PlayCustomSound(sound));
                UiText(r, sound.FilePath, PlayerMuted + " flex: 1;");
                UiButton(r, "✕", () => RemoveCustomSound(sound));
            });
            b.CloseRegion();
        }
        UiRow(b, r =>
        {
            UiInput(r, NewCustomSoundName, v => NewCustomSoundName = v, "Name");
            UiInput(r, NewCustomSoundPath, v => NewCustomSoundPath = v, "Path to a .wav file");
            UiButton(r, "+ Add Sound", AddCustomSound);
        });
    }
}
