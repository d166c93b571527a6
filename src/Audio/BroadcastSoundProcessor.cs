using System;

namespace Elnotia.Audio
{
    /// <summary>
    /// Multiband Broadcast Sound Processor.
    /// Operates sample-by-sample at 44.1kHz stereo:
    /// [Input] -> [AGC] -> [Drive] -> [3-Band Crossover (Low/Mid/High)] -> [Independent Multiband Dynamic Limiters] -> [Stereo Enhancer] -> [Peak Limiter] -> [Soft Clip / Output]
    /// </summary>
    public class BroadcastSoundProcessor
    {
        public const int SampleRate = 44100;

        // --- Settings & Configuration ---
        public bool IsEnabled { get; set; } = false;
        public BroadcastProcessorPreset Preset { get; private set; } = BroadcastProcessorPreset.WarmFmRadio;
        public float DriveDb { get; set; } = 2.0f;        // 0 to 12 dB pre-gain
        public float TargetLufs { get; set; } = -14.0f;   // Target loudness (-18 to -10 dB LUFS)
        public float CeilingDb { get; set; } = -0.5f;     // Peak ceiling (-2.0 to 0.0 dBFS)
        public float StereoEnhancer { get; set; } = 1.15f; // Stereo width multiplier (0.0 mono, 1.0 normal, 2.0 wide)

        // --- Telemetry & Gain Telemetry ---
        public float GainReductionDb { get; private set; } = 0.0f;
        public float AgcGainDb { get; private set; } = 0.0f;
        public float LowBandGrDb { get; private set; } = 0.0f;
        public float MidBandGrDb { get; private set; } = 0.0f;
        public float HighBandGrDb { get; private set; } = 0.0f;

        // --- Internal State & Envelopes ---
        private float _currentAgcGain = 1.0f;
        private readonly float _agcAttack = MathF.Exp(-1.0f / (1.500f * SampleRate));  // 1.5s attack at 44.1kHz (applied as exp)
        private readonly float _agcRelease = MathF.Exp(-1.0f / (2.500f * SampleRate)); // 2.5s release at 44.1kHz

        private float _envLow = 0.001f;
        private float _envMid = 0.001f;
        private float _envHigh = 0.001f;

        private readonly float _limiterAttack = MathF.Exp(-1.0f / (0.0015f * SampleRate));  // 1.5ms attack at 44.1kHz
        private readonly float _limiterRelease = MathF.Exp(-1.0f / (0.060f * SampleRate)); // 60ms release at 44.1kHz

        // 3-Band Crossover Filters (Low-Pass at 200Hz, High-Pass at 3500Hz)
        private float _lp1L, _lp1R;
        private float _hp1L, _hp1R;
        /// <summary>
        /// Fixed literals, unlike the envelope coefficients, so they do not follow SampleRate.
        /// </summary>
        private readonly float _crossLowCoef = 0.03134469f; // Cutoff 200Hz @ 44.1kHz
        private readonly float _crossHighCoef = 0.3926594f;  // Cutoff 3.5kHz @ 44.1kHz

        // Multiband target curve gain corrections (dB)
        private float _presetBassBoost = 1.8f;
        private float _presetMidPresence = 0.5f;
        private float _presetHighAir = 1.2f;

        private float _peakLimiterEnv = 0.0f;

        public BroadcastSoundProcessor()
        {
            // This overwrites the field initializers, so a new instance starts with the
            // WarmFmRadio values, such as DriveDb 2.5.
            ApplyPreset(BroadcastProcessorPreset.WarmFmRadio);
        }

        public void ApplyPreset(BroadcastProcessorPreset preset)
        {
            Preset = preset;
            // A value with no case still updates Preset but leaves every setting as it was.
            switch (preset)
            {
                case BroadcastProcessorPreset.WarmFmRadio:
                    DriveDb = 2.5f;
                    TargetLufs = -14.0f;
                    CeilingDb = -0.5f;
                    StereoEnhancer = 1.15f;
                    _presetBassBoost = 2.0f;
                    _presetMidPresence = 0.8f;
                    _presetHighAir = 1.5f;
                    break;
                case BroadcastProcessorPreset.ClubPunchBass:
                    DriveDb = 4.0f;
                    TargetLufs = -12.0f;
                    CeilingDb = -0.2f;
                    StereoEnhancer = 1.25f;
                    _presetBassBoost = 3.5f;
                    _presetMidPresence = 0.2f;
                    _presetHighAir = 2.0f;
                    break;
                case BroadcastProcessorPreset.CrispTalkRadio:
                    DriveDb = 3.0f;
                    TargetLufs = -15.0f;
                    CeilingDb = -1.0f;
                    StereoEnhancer = 1.0f;
                    _presetBassBoost = -0.5f;
                    _presetMidPresence = 3.0f;
                    _presetHighAir = 1.0f;
                    break;
                case BroadcastProcessorPreset.LateNightSmooth:
                    DriveDb = 1.0f;
                    TargetLufs = -16.0f;
                    CeilingDb = -1.0f;
                    StereoEnhancer = 1.2f;
                    _presetBassBoost = 1.5f;
                    _presetMidPresence = -0.5f;
                    _presetHighAir = 0.5f;
                    break;
                case BroadcastProcessorPreset.PristineDigital:
                    DriveDb = 0.0f;
                    TargetLufs = -14.0f;
                    CeilingDb = -0.1f;
                    StereoEnhancer = 1.0f;
                    _presetBassBoost = 0.0f;
                    _presetMidPresence = 0.0f;
                    _presetHighAir = 0.0f;
                    break;
            }
        }

        /// <summary>
        /// Process a single stereo pair of audio samples.
        /// </summary>
        /// <param name="inL">Incoming Left channel sample</param>
        /// <param name="inR">Incoming Right channel sample</param>
        /// <returns>Processed stereo sample tuple (left, right)</returns>
        public (float outL, float outR) ProcessSample(float inL, float inR)
        {
            // Bypass zeroes only these two readings; band readings, envelopes and filter state
            // keep their last values and resume from there.
            if (!IsEnabled)
            {
                GainReductionDb = 0f;
                AgcGainDb = 0f;
                return (inL, inR);
            }

            // 1. Initial Input Pre-Gain (Drive)
            float driveLinear = MathF.Pow(10f, DriveDb / 20f);
            float driveL = inL * driveLinear;
            float driveR = inR * driveLinear;

            // 2. Stereo AGC / Post-Drive Peak Levelling
            float maxPeak = MathF.Max(MathF.Abs(driveL), MathF.Abs(driveR));
            float targetGainLinear = MathF.Pow(10f, TargetLufs / 20f);
            float desiredAgcGain = 1.0f;

            // Below 0.001 (-60 dBFS) the desired gain stays 1.0, so silence drifts the AGC back to
            // unity rather than up to full boost.
            if (maxPeak > 0.001f)
            {
                // The target is applied as a linear peak level, and the gain is held within 0.25
                // to 4.0 (about ±12 dB). Example: target -14 gives 0.1995, so a peak of 0.5 wants
                // 0.399.
                desiredAgcGain = Math.Clamp(targetGainLinear / maxPeak, 0.25f, 4.0f);
            }

            // A current gain above the desired gain means the signal got louder, so the 1.5 s
            // coefficient pulls gain down; otherwise the 2.5 s one lets it recover.
            if (_currentAgcGain > desiredAgcGain)
            {
                _currentAgcGain = _agcAttack * _currentAgcGain + (1f - _agcAttack) * desiredAgcGain;
            }
            else
            {
                _currentAgcGain = _agcRelease * _currentAgcGain + (1f - _agcRelease) * desiredAgcGain;
            }

            driveL *= _currentAgcGain;
            driveR *= _currentAgcGain;
            AgcGainDb = 20f * MathF.Log10(MathF.Max(0.0001f, _currentAgcGain));

            // 3. Multiband 3-Way Crossover (Low / Mid / High bands)
            // Low-Pass Filter (LP @ 200Hz)
            _lp1L += _crossLowCoef * (driveL - _lp1L);
            _lp1R += _crossLowCoef * (driveR - _lp1R);
            float lowL = _lp1L;
            float lowR = _lp1R;

            // High-Pass Filter (HP @ 3500Hz)
            _hp1L += _crossHighCoef * (driveL - _hp1L);
            _hp1R += _crossHighCoef * (driveR - _hp1R);
            // _hp1 is itself a low-pass, so subtracting it from the input leaves the part above
            // about 3.5 kHz.
            float highL = driveL - _hp1L;
            float highR = driveR - _hp1R;

            // Mid-Pass Filter (Remaining signal: Drive - Low - High)
            float midL = driveL - lowL - highL;
            float midR = driveR - lowR - highR;

            // 4. Apply tonal curves & Independent Multiband Compressors/Limiters
            float bassBoostLinear = MathF.Pow(10f, _presetBassBoost / 20f);
            float midPresenceLinear = MathF.Pow(10f, _presetMidPresence / 20f);
            float highAirLinear = MathF.Pow(10f, _presetHighAir / 20f);

            // Low Band (< 200Hz): Punch bass compressor
            float lowPeak = MathF.Max(MathF.Abs(lowL), MathF.Abs(lowR)) * bassBoostLinear;
            // Peak hold that decays by 0.1% per sample, a time constant of about 1000 samples
            // (roughly 23 ms); the high band's 0.998 halves that.
            _envLow = MathF.Max(lowPeak, _envLow * 0.999f);
            // Gain only falls once the envelope passes 0.5. Example: envelope 1.0 gives 1/(1 +
            // 0.5·1.5) ≈ 0.571, about -4.9 dB.
            float lowGr = _envLow > 0.50f ? 1.0f / (1f + (_envLow - 0.50f) * 1.5f) : 1.0f;
            lowL *= bassBoostLinear * lowGr;
            lowR *= bassBoostLinear * lowGr;
            LowBandGrDb = 20f * MathF.Log10(lowGr);

            // Mid Band (200Hz - 3500Hz): Clarity & Vocal Presence
            float midPeak = MathF.Max(MathF.Abs(midL), MathF.Abs(midR)) * midPresenceLinear;
            _envMid = MathF.Max(midPeak, _envMid * 0.999f);
            float midGr = _envMid > 0.45f ? 1.0f / (1f + (_envMid - 0.45f) * 1.8f) : 1.0f;
            midL *= midPresenceLinear * midGr;
            midR *= midPresenceLinear * midGr;
            MidBandGrDb = 20f * MathF.Log10(midGr);

            // High Band (> 3.5kHz): Air, smooth brightness, and de-esser
            float highPeak = MathF.Max(MathF.Abs(highL), MathF.Abs(highR)) * highAirLinear;
            _envHigh = MathF.Max(highPeak, _envHigh * 0.998f);
            float highGr = _envHigh > 0.35f ? 1.0f / (1f + (_envHigh - 0.35f) * 2.2f) : 1.0f;
            highL *= highAirLinear * highGr;
            highR *= highAirLinear * highGr;
            HighBandGrDb = 20f * MathF.Log10(highGr);

            // 5. Recombine Bands
            float workL = lowL + midL + highL;
            float workR = lowR + midR + highR;

            // 6. Stereo Mid-Side Width Enhancement
            if (MathF.Abs(StereoEnhancer - 1.0f) > 0.01f)
            {
                float mid = (workL + workR) * 0.5f;
                float side = (workL - workR) * 0.5f * StereoEnhancer;
                workL = mid + side;
                workR = mid - side;
            }

            // 7. Peak Limiter (Ceiling protection)
            float peakCeiling = MathF.Pow(10f, CeilingDb / 20f);
            float maxOut = MathF.Max(MathF.Abs(workL), MathF.Abs(workR));

            // The envelope rises over about 1.5 ms, so a sudden peak passes partly above the
            // ceiling; SoftClip bounds what is left.
            if (maxOut > _peakLimiterEnv)
            {
                _peakLimiterEnv = _limiterAttack * _peakLimiterEnv + (1f - _limiterAttack) * maxOut;
            }
            else
            {
                _peakLimiterEnv = _limiterRelease * _peakLimiterEnv + (1f - _limiterRelease) * maxOut;
            }

            float limiterGain = 1.0f;
            if (_peakLimiterEnv > peakCeiling)
            {
                // Example: ceiling -0.5 dB is 0.944, so an envelope of 1.0 gives a gain of 0.944.
                limiterGain = peakCeiling / _peakLimiterEnv;
            }
            // The clamp keeps the log finite and floors the meter at -40 dB.
            GainReductionDb = 20f * MathF.Log10(Math.Clamp(limiterGain, 0.01f, 1.0f));

            workL *= limiterGain;
            workR *= limiterGain;

            // 8. Final Analog Saturation / Soft-Clip Array
            workL = SoftClip(workL, peakCeiling);
            workR = SoftClip(workR, peakCeiling);

            return (workL, workR);
        }

        /// <summary>
        /// Soft saturation curve (odd-order harmonics generation).
        /// </summary>
        private static float SoftClip(float x, float maxPeak)
        {
            float absX = MathF.Abs(x);
            if (absX <= maxPeak * 0.9f)
            {
                return x;
            }

            float sign = x < 0 ? -1.0f : 1.0f;
            float excess = absX - (maxPeak * 0.9f);
            float range = maxPeak * 0.1f;

            // Tanh-based saturation curve
            return sign * ((maxPeak * 0.9f) + (range * MathF.Tanh(excess / range)));
        }

        /// <summary>
        /// Decays gain telemetry envelopes slowly towards 0 when processing pauses or for diagnostic runs.
        /// </summary>
        public void DecayTelemetry()
        {
            // Each call shrinks the reading by 12% and snaps it to zero below 0.1 dB; the AGC and
            // band readings are left untouched.
            GainReductionDb *= 0.88f;
            if (MathF.Abs(GainReductionDb) < 0.1f)
            {
                GainReductionDb = 0f;
            }
        }
    }
}
