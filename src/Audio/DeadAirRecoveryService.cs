using System;

namespace Elnotia.Audio
{
    /// <summary>
    /// Dead-air alarm and auto-recovery. The console feeds it the output level of the mix (its meter
    /// timer, every 50 ms). When the level stays under about -50 dBFS for longer than 10 s on air it raises
    /// the alarm (IsDeadAir, StateChanged) and recovers: it unmutes the music bus and starts the
    /// built-in player (the next track, or the playlist from the top). Sound coming back clears the
    /// alarm.
    /// </summary>
    public class DeadAirRecoveryService
    {
        private const float SilenceLevel = 0.003f;
        private static readonly TimeSpan SilenceLimit = TimeSpan.FromSeconds(10);
        private readonly AudioDuckingMixer _mixer;
        private readonly LocalMusicPlayerService _player;
        private readonly Elnotia.Server.BroadcastHub _hub;
        private DateTime _lastSound = DateTime.UtcNow;

        public event EventHandler? StateChanged;
        public bool IsDeadAir { get; private set; }

        public DeadAirRecoveryService(AudioDuckingMixer mixer, LocalMusicPlayerService player, Elnotia.Server.BroadcastHub hub)
        {
            _hub = hub;
            _mixer = mixer;
            _player = player;
        }

        public void UpdateCurrentLevel(float level)
        {
            if (level >= SilenceLevel || !_hub.IsBroadcasting)
            {
                _lastSound = DateTime.UtcNow;
                if (!IsDeadAir) return;
                IsDeadAir = false;
                Console.WriteLine("[DeadAirRecoveryService] Audio is back on air");
            }
            else
            {
                if (IsDeadAir || DateTime.UtcNow - _lastSound < SilenceLimit) return;
                IsDeadAir = true;
                Console.WriteLine($"[DeadAirRecoveryService] Dead air for {SilenceLimit.TotalSeconds:F0} s, recovering the mix");
                _mixer.DjEq.MusicMuted = false;
                if (_player.IsPlaying) _player.Next(); else _player.Play();
            }
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
