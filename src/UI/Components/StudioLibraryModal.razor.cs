using Elnotia.Audio;
using Elnotia.Config;
using Elnotia.Data;
using Elnotia.ViewModels;
using H.NotifyIcon;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using NAudio.Wave;
using System;
using System.Timers;

namespace Elnotia.UI.Components
{
    public partial class StudioLibraryModal : ComponentBase, IDisposable
    {
        private bool _showCrossfadeDialog = false;

        private bool SortDescending = false;

        /// <summary>
        /// Starts true so the playlist list shows as loading before the first load finishes.
        /// </summary>
        private bool _isLoadingPlaylists = true;

        private string? _selectedSubfolderPath = null;

        private int _sqliteTrackCount = 0;

        private System.Timers.Timer? _toastTimer;

        /// <summary>
        /// Audition output, reader, timer and track id belong to one preview of a track on the
        /// sound device; this component owns them and disposes them through IDisposable.
        /// </summary>
        private NAudio.Wave.WasapiOut? _auditionOut;
        private NAudio.Wave.WaveStream? _auditionReader;
        private System.Timers.Timer? _auditionTimer;
        private string? _auditionTrackId;
        private bool _isAuditionPlaying = false;

        private Elnotia.Audio.LocalPlaylistTrack? _editingTrack = null;
        private bool _showJingleDialog = false;

        private bool _showTargetTimeDialog = false;
        /// <summary>
        /// Null means no target show length has been set.
        /// </summary>
        private TimeSpan? _targetShowDuration = null;

        private string? _renamingPlaylistOriginal = null;
    }
}
