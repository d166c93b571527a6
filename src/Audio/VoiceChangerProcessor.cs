namespace Elnotia.Audio;

/// <summary>
/// Applies one built-in voice effect to 16-bit stereo PCM at 44.1 kHz, in place. Filter and delay
/// state carries over between buffers, so one instance serves one stream.
/// </summary>
public class VoiceChangerProcessor
{
    private const float SampleRate = 44100f;
    private const float Dt = 1f / SampleRate;
    // Telephone band: one-pole high-pass at 300 Hz, then one-pole low-pass at 3.4 kHz.
    private static readonly float HighPassA = Rc(300f) / (Rc(300f) + Dt);
    private static readonly float LowPassB = Dt / (Rc(3400f) + Dt);

    private double _robotPhase;
    private readonly float[] _hpIn = new float[2], _hpOut = new float[2], _lpOut = new float[2];
    private readonly float[] _echoLine = new float[(int)SampleRate / 4 * 2]; // 250 ms, interleaved
    private int _echoPos;

    private static float Rc(float cutoffHz) => 1f / (2f * MathF.PI * cutoffHz);

    public void Process(byte[] buffer, VoiceEffect effect)
    {
        if (effect == VoiceEffect.None) return;
        for (int i = 0; i + 1 < buffer.Length; i += 2)
        {
            int ch = (i / 2) & 1;
            float x = (short)(buffer[i] | (buffer[i + 1] << 8));
            float y;
            switch (effect)
            {
                case VoiceEffect.Robot:
                    // Ring modulation with a 50 Hz carrier.
                    if (ch == 0) _robotPhase = (_robotPhase + 2 * Math.PI * 50 / SampleRate) % (2 * Math.PI);
                    y = x * (float)Math.Sin(_robotPhase);
                    break;
                case VoiceEffect.Telephone:
                    _hpOut[ch] = HighPassA * (_hpOut[ch] + x - _hpIn[ch]);
                    _hpIn[ch] = x;
                    _lpOut[ch] += LowPassB * (_hpOut[ch] - _lpOut[ch]);
                    y = _lpOut[ch];
                    break;
                default: // Echo: the 250 ms delayed output fed back at half level.
                    y = x + 0.5f * _echoLine[_echoPos];
                    _echoLine[_echoPos] = y;
                    _echoPos = (_echoPos + 1) % _echoLine.Length;
                    break;
            }
            short s = (short)Math.Clamp((int)y, short.MinValue, short.MaxValue);
            buffer[i] = (byte)s;
            buffer[i + 1] = (byte)(s >> 8);
        }
    }
}
