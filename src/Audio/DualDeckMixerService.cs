/*
 * Holds two deck states whose property setters each signal a change, and the service forwards both
 * signals as a single StateChanged event with itself as sender.
 */
using System;

namespace Elnotia.Audio
{
    /// <summary>
    /// The two automation decks the console cues tracks onto; any change to a deck raises StateChanged.
    /// </summary>
    public class DualDeckMixerService
    {
        public DeckState DeckA { get; } = new();
        public DeckState DeckB { get; } = new();
        public event EventHandler? StateChanged;

        public DualDeckMixerService()
        {
            // Listeners cannot tell which deck changed and must read both.
            DeckA.Changed += () => StateChanged?.Invoke(this, EventArgs.Empty);
            DeckB.Changed += () => StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public class DeckState
    {
        private string _title = "", _filePath = "";
        private string? _artist;
        private TimeSpan _duration, _position;
        private bool _isPlaying;
        internal event Action? Changed;

        public string Title { get => _title; set => Set(ref _title, value); }
        public string? Artist { get => _artist; set => Set(ref _artist, value); }
        public string FilePath { get => _filePath; set => Set(ref _filePath, value); }
        public TimeSpan Duration { get => _duration; set => Set(ref _duration, value); }
        public TimeSpan Position { get => _position; set => Set(ref _position, value); }
        public bool IsPlaying { get => _isPlaying; set => Set(ref _isPlaying, value); }

        /// <summary>
        /// Raises Changed on every assignment, even when the value is unchanged, so setting
        /// Position repeatedly fires StateChanged each time.
        /// </summary>
        private void Set<T>(ref T field, T value)
        {
            field = value;
            Changed?.Invoke();
        }
    }
}
