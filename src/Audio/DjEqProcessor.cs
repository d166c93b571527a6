/*
 * Shapes the mixer's float buses in place, all as interleaved stereo at 44.1 kHz: ProcessMusic and
 * ProcessMic run on each tick's music and mic buffers, and ProcessMaster runs on their sum after
 * sound effects are added. Most settings are plain properties read at the start of each call, but
 * Bands10Db and ColorFilterKnob only take effect through RecalculateFilters, which the constructor
 * calls once. Every Biquad carries left and right state between calls, so one instance serves one
 * continuous stream. CalculateResponseCurve evaluates the same coefficients for display without
 * touching that state.
 */
using System;
using System.Linq;
using System.Numerics;

namespace Elnotia.Audio
{
    /// <summary>
    /// DJ strip of the mixer: music trim, stereo width, pan and mute; a 3-band isolator with kills
    /// (Linkwitz-Riley crossovers at 250 Hz and 2.5 kHz) or a 10-band graphic EQ; a colour filter
    /// (knob below 0 sweeps a low-pass down, above 0 a high-pass up); mic gain, low cut and pan;
    /// master gain, balance and a soft limiter.
    /// </summary>
    public class DjEqProcessor
    {
        /// <summary>
        /// All filter coefficients are designed for this rate, so audio at any other rate would
        /// shift every corner frequency.
        /// </summary>
        private const int SampleRate = 44100;
        private const double ButterworthQ = 0.7071;
        /// <summary>
        /// Centre frequencies of the 10-band EQ, roughly an octave apart; index i pairs with
        /// Bands10Db[i].
        /// </summary>
        private static readonly double[] BandHz = { 31, 62, 125, 250, 500, 1000, 2000, 4000, 8000, 16000 };

        public float MusicTrimDb { get; set; }
        public float MusicPan { get; set; }
        /// <summary>
        /// A width of 1 keeps the stereo image, 0 folds it to mono, and values above 1 widen it by
        /// scaling only the side signal.
        /// </summary>
        public float MusicStereoWidth { get; set; } = 1.0f;
        public bool MusicMuted { get; set; }
        public float MicGainDb { get; set; }
        public float MicPan { get; set; }
        public bool MicLowCut { get; set; }
        public float LowGainDb { get; set; }
        public float MidGainDb { get; set; }
        public float HighGainDb { get; set; }
        public bool LowKill { get; set; }
        public bool MidKill { get; set; }
        public bool HighKill { get; set; }
        /// <summary>
        /// Clamped to -1..1 and read only by RecalculateFilters.
        /// </summary>
        public float ColorFilterKnob { get; set; }
        public bool Is10BandMode { get; set; }
        /// <summary>
        /// Changing these gains does nothing audible until RecalculateFilters rebuilds _bands.
        /// </summary>
        public float[] Bands10Db { get; } = new float[10];
        public float MasterGainDb { get; set; }
        public float MasterBalance { get; set; }
        public bool SoftLimiterEnabled { get; set; } = true;
        public bool EqBypass { get; set; }

        // Two cascaded Butterworth sections make each Linkwitz-Riley filter: [0,1] low-pass and
        // [2,3] high-pass at 250 Hz, then [4,5] low-pass and [6,7] high-pass at 2.5 kHz.
        private readonly Biquad[] _iso =
        {
            Biquad.LowPass(250, ButterworthQ), Biquad.LowPass(250, ButterworthQ),
            Biquad.HighPass(250, ButterworthQ), Biquad.HighPass(250, ButterworthQ),
            Biquad.LowPass(2500, ButterworthQ), Biquad.LowPass(2500, ButterworthQ),
            Biquad.HighPass(2500, ButterworthQ), Biquad.HighPass(2500, ButterworthQ)
        };
        private readonly Biquad _micLowCut = Biquad.HighPass(100, ButterworthQ);
        private Biquad[] _bands;
        private Biquad? _color;

        public DjEqProcessor()
        {
            RecalculateFilters();
        }

        /// <summary>
        /// Rebuilds the 10-band and colour filters from the settings; the isolator reads its gains
        /// and kills as it runs.
        /// </summary>
        public void RecalculateFilters()
        {
            // With a 0 dB band, Peaking's a is 1, so its numerator equals its denominator and the
            // band passes audio unchanged. Rebuilt filters start from zero state.
            _bands = BandHz.Select((f, i) => Biquad.Peaking(f, 1.41, Bands10Db[i])).ToArray();
            // A knob of -0.5 gives 20000 × 0.01^0.5 = 2000 Hz low-pass, and +0.5 gives 20 ×
            // 250^0.5 ≈ 316 Hz high-pass. The ±0.01 dead zone leaves _color null.
            float k = Math.Clamp(ColorFilterKnob, -1f, 1f);
            // Knob -1 puts the low-pass at 200 Hz, +1 the high-pass at 5 kHz; near 0 no filter.
            _color = k < -0.01f ? Biquad.LowPass(20000 * Math.Pow(0.01, -k), ButterworthQ)
                   : k > 0.01f ? Biquad.HighPass(20 * Math.Pow(250, k), ButterworthQ)
                   : null;
        }

        /// <summary>
        /// Gain in dB of the EQ (and colour filter) at `points` frequencies spaced evenly on a log
        /// scale from 20 Hz to 20 kHz. All zeros when bypassed.
        /// </summary>
        public float[] CalculateResponseCurve(int points)
        {
            var curve = new float[points];
            if (EqBypass) return curve;
            var (gl, gm, gh) = IsolatorGains();
            var bands = _bands;
            var color = _color;
            for (int i = 0; i < points; i++)
            {
                // Frequencies are spaced logarithmically: with 3 points, i = 0, 1, 2 give 20 Hz,
                // about 632 Hz and 20 kHz. Math.Max keeps a single point from dividing by zero, so
                // one point yields just 20 Hz.
                double f = 20 * Math.Pow(1000, (double)i / Math.Max(1, points - 1));
                Complex h = 1;
                if (Is10BandMode)
                {
                    foreach (var b in bands) h *= b.Response(f);
                }
                else
                {
                    // Mirrors the isolator in ProcessMusic: the 250 Hz high-pass feeds both the
                    // mid and high branches, and the three weighted branches are summed.
                    Complex rest = _iso[2].Response(f) * _iso[3].Response(f);
                    h = gl * _iso[0].Response(f) * _iso[1].Response(f)
                      + gm * rest * _iso[4].Response(f) * _iso[5].Response(f)
                      + gh * rest * _iso[6].Response(f) * _iso[7].Response(f);
                }
                if (color != null) h *= color.Response(f);
                // The 1e-6 floor limits a killed band's depth to -120 dB instead of taking the log
                // of zero.
                curve[i] = (float)(20 * Math.Log10(Math.Max(h.Magnitude, 1e-6)));
            }
            return curve;
        }

        /// <summary>
        /// Music bus (interleaved stereo floats): mute, trim, width, pan, then the EQ unless bypassed.
        /// </summary>
        internal void ProcessMusic(float[] buf, int frames)
        {
            // Muting clears the buffer and skips every filter, so the filter state stays frozen
            // until the bus is unmuted.
            if (MusicMuted)
            {
                Array.Clear(buf, 0, frames * 2);
                return;
            }
            float trim = Db(MusicTrimDb), width = MusicStereoWidth;
            var (panL, panR) = Balance(MusicPan);
            var (gl, gm, gh) = IsolatorGains();
            // Reading _bands and _color once keeps the whole buffer on one filter set, even if
            // RecalculateFilters replaces them meanwhile.
            var bands = _bands;
            var color = _color;
            bool eq = !EqBypass, tenBand = Is10BandMode;
            for (int i = 0; i < frames; i++)
            {
                float l = buf[2 * i] * trim, r = buf[2 * i + 1] * trim;
                // Width scales only the side part: l = 1, r = 0 at width 0 becomes 0.5 on both
                // channels.
                float mid = (l + r) * 0.5f, side = (l - r) * 0.5f * width;
                buf[2 * i] = (mid + side) * panL;
                buf[2 * i + 1] = (mid - side) * panR;
                if (!eq) continue;
                for (int c = 0; c < 2; c++)
                {
                    float x = buf[2 * i + c];
                    if (tenBand)
                    {
                        foreach (var b in bands) x = b.Process(x, c);
                    }
                    else
                    {
                        float low = _iso[1].Process(_iso[0].Process(x, c), c);
                        float rest = _iso[3].Process(_iso[2].Process(x, c), c);
                        float midBand = _iso[5].Process(_iso[4].Process(rest, c), c);
                        float high = _iso[7].Process(_iso[6].Process(rest, c), c);
                        // A killed band has a gain of 0, so it drops out of this sum.
                        x = low * gl + midBand * gm + high * gh;
                    }
                    buf[2 * i + c] = color != null ? color.Process(x, c) : x;
                }
            }
        }

        internal void ProcessMic(float[] buf, int frames)
        {
            float gain = Db(MicGainDb);
            var (panL, panR) = Balance(MicPan);
            bool lowCut = MicLowCut;
            for (int i = 0; i < frames * 2; i++)
            {
                float x = buf[i] * gain;
                // i % 2 selects the left (0) or right (1) state of the low-cut filter.
                if (lowCut) x = _micLowCut.Process(x, i % 2);
                buf[i] = x * (i % 2 == 0 ? panL : panR);
            }
        }

        internal void ProcessMaster(float[] buf, int frames)
        {
            float gain = Db(MasterGainDb);
            var (balL, balR) = Balance(MasterBalance);
            bool limit = SoftLimiterEnabled;
            for (int i = 0; i < frames * 2; i++)
            {
                float x = buf[i] * gain * (i % 2 == 0 ? balL : balR);
                // Above 0.8 the peak bends smoothly towards 1.0 instead of clipping.
                if (limit && MathF.Abs(x) > 0.8f)
                    x = MathF.Sign(x) * (0.8f + 0.2f * MathF.Tanh((MathF.Abs(x) - 0.8f) / 0.2f));
                // For example, x = 1.0 becomes 0.8 + 0.2 × tanh(1) ≈ 0.952, and no input can pass
                // ±1.
                buf[i] = x;
            }
        }

        /// <summary>
        /// A kill forces the band's gain to 0, whatever its dB setting.
        /// </summary>
        private (float Low, float Mid, float High) IsolatorGains() =>
            (LowKill ? 0f : Db(LowGainDb), MidKill ? 0f : Db(MidGainDb), HighKill ? 0f : Db(HighGainDb));

        /// <summary>
        /// For example, -6 dB gives about 0.501 and +6 dB about 1.995.
        /// </summary>
        private static float Db(float db) => MathF.Pow(10f, db / 20f);

        private static (float Left, float Right) Balance(float pan)
        {
            pan = Math.Clamp(pan, -1f, 1f);
            // Only the far side is cut, linearly: pan 0.5 gives (0.5, 1), pan -0.25 gives (1,
            // 0.75), and centre leaves both at 1.
            return (pan > 0 ? 1 - pan : 1, pan < 0 ? 1 + pan : 1);
        }

        /// <summary>
        /// RBJ cookbook biquad with its own state for the left and right channel.
        /// </summary>
        private sealed class Biquad
        {
            private readonly double _b0, _b1, _b2, _a1, _a2;
            /// <summary>
            /// Two delay slots per channel, [0,1] for left and [2,3] for right, so channel must be
            /// 0 or 1.
            /// </summary>
            private readonly double[] _z = new double[4];

            private Biquad(double b0, double b1, double b2, double a0, double a1, double a2)
            {
                // Dividing by a0 lets Process and Response treat the leading denominator
                // coefficient as 1.
                _b0 = b0 / a0; _b1 = b1 / a0; _b2 = b2 / a0; _a1 = a1 / a0; _a2 = a2 / a0;
            }

            public static Biquad LowPass(double f, double q)
            {
                var (cos, alpha) = Prepare(f, q);
                return new Biquad((1 - cos) / 2, 1 - cos, (1 - cos) / 2, 1 + alpha, -2 * cos, 1 - alpha);
            }

            public static Biquad HighPass(double f, double q)
            {
                var (cos, alpha) = Prepare(f, q);
                return new Biquad((1 + cos) / 2, -(1 + cos), (1 + cos) / 2, 1 + alpha, -2 * cos, 1 - alpha);
            }

            public static Biquad Peaking(double f, double q, double db)
            {
                var (cos, alpha) = Prepare(f, q);
                // a is the square root of the linear peak gain, so a +6 dB band reaches about
                // 1.995 at f.
                double a = Math.Pow(10, db / 40);
                return new Biquad(1 + alpha * a, -2 * cos, 1 - alpha * a, 1 + alpha / a, -2 * cos, 1 - alpha / a);
            }

            private static (double Cos, double Alpha) Prepare(double f, double q)
            {
                double w = 2 * Math.PI * f / SampleRate;
                // w is the corner frequency in radians per sample; for example, 1 kHz gives about
                // 0.1425.
                return (Math.Cos(w), Math.Sin(w) / (2 * q));
            }

            public float Process(float x, int channel)
            {
                int k = channel * 2;
                // Transposed direct form II: the output needs only the current input plus stored
                // state, and then both state slots for this channel are updated.
                double y = _b0 * x + _z[k];
                _z[k] = _b1 * x - _a1 * y + _z[k + 1];
                _z[k + 1] = _b2 * x - _a2 * y;
                return (float)y;
            }

            public Complex Response(double f)
            {
                // z is e^(-jw), so the two polynomials give the transfer function on the unit
                // circle. This reads only the coefficients and leaves _z unchanged.
                var z = Complex.FromPolarCoordinates(1, -2 * Math.PI * f / SampleRate);
                return (_b0 + _b1 * z + _b2 * z * z) / (1 + _a1 * z + _a2 * z * z);
            }
        }
    }
}
