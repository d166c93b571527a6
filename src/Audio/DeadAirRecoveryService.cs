using System;

namespace Elnotia.Audio
{
    /// <summary>
    /// Dead-air alarm and auto-recovery. The console feeds it the output level of the mix (its meter
    /// timer, every 50 ms). When the level stays under about -50 dBFS for longer than 10 s it raises
    /// the alarm (IsDeadAir, StateChanged) and recovers what the console itself silenced on the
    /// mixer: a muted music bus and a zero app volume. Sound coming back clears the alarm.
    /// </summary>
    public class DeadAirRecoveryService
    {
        private const float SilenceLevel = 0.003f;
        private static readonly TimeSpan SilenceLimit = TimeSpan.FromSeconds(10);
        private readonly AudioDuckingMixer _mixer;
        private DateTime _lastSound = DateTime.UtcNow;

        public event EventHandler? StateChanged;
        public bool IsDeadAir { get; private set; }

        public DeadAirRecoveryService(AudioDuckingMixer mixer)
        {
            _mixer = mixer;
        }

        public void UpdateCurrentLevel(float level)
        {
            if (level >= SilenceLevel)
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
                if (_mixer.AppVolume <= 0f) _mixer.AppVolume = 1.0f;
            }
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
