/*
 * Holds the lifecycle side of the studio library modal: adding music folders, closing, cleanup,
 * the injected services and the view state fields. Adding a folder shows a folder picker and
 * records the chosen path in the configured folder list, unless it is already there ignoring case.
 * The list is saved and a background scan of that folder is started. Closing and disposing both
 * stop any audition playback first. Disposing also releases the timers and detaches the scanner
 * progress and completion handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Elnotia.Audio;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Elnotia.Configuration;

namespace Elnotia.UI.Components
{
    public partial class StudioLibraryModal : ComponentBase, IDisposable
    {
        /// <summary>
        /// Whole hours come from TotalHours, so spans longer than a day keep counting up: 1 day 1h
        /// 3m 7s gives "25h 03m 07s", while 4m 5s gives "04m 05s".
        /// </summary>
        private static string FormatTotalDuration(TimeSpan span)
        {
            if (span.TotalHours >= 1.0) return $"{(int)span.TotalHours:D2}h {span.Minutes:D2}m {span.Seconds:D2}s";
            return $"{span.Minutes:D2}m {span.Seconds:D2}s";
        }

        private async Task AddMusicFolderAsync()
        {
            try
            {
                var dlg = new Microsoft.Win32.OpenFolderDialog();
                dlg.Title = "Select Music Folder from Local or Cloud Drive";
                var result = dlg.ShowDialog();

                // ShowDialog returns a nullable bool, so only an explicit confirm continues;
                // cancelling or closing the picker leaves the folder list unchanged.
                if (result == true && !string.IsNullOrWhiteSpace(dlg.FolderName))
                {
                    var folder = dlg.FolderName;

                    // Add folder to the configured folder collection automatically
                    if (!_configuredFolders.Contains(folder, StringComparer.OrdinalIgnoreCase))
                    {
                        _configuredFolders.Add(folder);
                        SaveConfiguredFolders(_configuredFolders);
                    }

                    // The scan starts even when the folder was already configured, so picking a
                    // known folder again rescans it.
                    StartBackgroundScan(folder);
                }
            }
            catch (Exception ex)
            {
                // Failures from the dialog, the save or the scan start are written to the console
                // and swallowed, so callers never see an exception.
                Console.WriteLine($"[StudioLibrary] Error adding folder: {ex.Message}");
            }
        }

        private async Task Close()
        {
            // Audition playback is stopped before the modal reports itself closed, so playback
            // does not continue after closing.
            StopAudition();
            IsOpen = false;
            // The local flag is cleared first, then the parent is told through the bound callback
            // so its copy of IsOpen matches.
            await IsOpenChanged.InvokeAsync(false);
        }

        public void Dispose()
        {
            StopAudition();
            _auditionTimer?.Dispose();
            _toastTimer?.Dispose();
            _toastTimer = null; // a scan that completes after this shows no toast
            // Detaching both handlers stops the scanner from calling back into this component
            // after disposal.
            LibraryScanner.ProgressChanged -= OnScannerProgressChanged;
            LibraryScanner.ScanCompleted -= OnScannerCompleted;
        }

        [Inject] private ILibraryIndexService LibraryScanner { get; set; } = default!;
        [Inject] private ILibraryDatabaseService LibraryDb { get; set; } = default!;
        [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
        [Inject] private IThemeService ThemeService { get; set; } = default!;
        [Inject] private LocalMusicPlayerService LocalPlayer { get; set; } = default!;
        [Inject] private IProfileManager ProfileManager { get; set; } = default!;
        [Inject] private Elnotia.Server.IMultiStationManager StationManager { get; set; } = default!;

        private string SelectedStationId = "";

        private string SearchQuery = "";
        private string FormatFilter = "ALL";
        private string SourceFilter = "ALL";
        private string SortColumn = "Title";
        private int CurrentPage = 1;
        private int PageSize = 50;
        private string _windowSize = "standard";

        private HashSet<string> SelectedTrackIds = new();
        private HashSet<string> _missingTrackIds = new();
        private List<string> _configuredFolders = new();
        private bool ScanSubfolders = true;
        private List<string> _savedPlaylists = new();
        private string _libraryViewMode = "ALL";
        private bool _includeNestedSubfolders = true;
        /// <summary>
        /// Folder paths are matched ignoring case, the same way the configured folder list is
        /// checked.
        /// </summary>
        private HashSet<string> _expandedFolders = new(StringComparer.OrdinalIgnoreCase);
        private List<SubfolderNode> _folderTree = new();
        private string _toolStatusMessage = "";
        private float _auditionVolume = 0.8f;
        private TimeSpan _auditionPosition = TimeSpan.Zero;
        private TimeSpan _auditionDuration = TimeSpan.Zero;
        private bool ShowAlbumArt = true;
        private string _editTitle = "";
        private string _editArtist = "";
        private string _editAlbum = "";
        private string _jingleFilePath = "";
        private int _jingleInterval = 4;
        private int _targetMinutesInput = 60;
        private string _renamingPlaylistNewName = "";
    }
}
