/*
 * Tests the ducking mixer and its processing with 16-bit stereo sines at 44100 Hz, measured on the
 * mixer's float output. A sound effect plays once at full level, and music ducks by about 14 dB
 * under the mic latch. The EQ low kill removes a 60 Hz tone, the broadcast processor limits 5 kHz
 * only in its high band, and push-to-mute decides when the mic is live.
 */
using System.Threading.Channels;
using Elnotia.Audio;
using Microsoft.Extensions.DependencyInjection;

namespace Elnotia.Tests;

public class MixerTests
{
    [Fact]
    public async Task MusicFlowsWithLevelsDucksUnderTheMicAndAnEffectPlaysOnce()
    {
        var mixer = NewMixer();
        mixer.StartMixing(null, null, CancellationToken.None);
        var effect = Sine(1000, 0.2);
        mixer.PlaySoundEffect(effect);
        // Compares the energy of 0.6 s of output with the 0.2 s effect alone. A ratio near 1 means
        // the effect played exactly once with its level unchanged.
        Assert.InRange(Energy(await Collect(mixer, 0.6)) / Energy(Samples(effect)), 0.9, 1.1);

        mixer.LocalMusicAudioStream = Music(440);
        // The first 0.2 s are dropped so the level has settled before measuring.
        await Collect(mixer, 0.2);
        double open = Rms(await Collect(mixer, 0.3));
        Assert.True(mixer.LeftLevel > 0.3f && mixer.RightLevel > 0.3f);
        mixer.LatchActive = true;
        await Collect(mixer, 0.1);
        // Ducking by 14 dB scales amplitude by 10^(-14/20) ≈ 0.20, hence the 0.17 to 0.23 window
        // on the RMS ratio.
        Assert.InRange(Rms(await Collect(mixer, 0.3)) / open, 0.17, 0.23); // -14 dB
        mixer.StopMixing();
    }

    [Fact]
    public async Task LowKillRemovesALowTone()
    {
        var mixer = NewMixer();
        mixer.LocalMusicAudioStream = Music(60);
        mixer.StartMixing(null, null, CancellationToken.None);
        await Collect(mixer, 0.2);
        double before = Rms(await Collect(mixer, 0.3));
        Assert.InRange(mixer.DjEq.CalculateResponseCurve(48)[0], -0.5f, 0.5f);

        mixer.DjEq.LowKill = true;
        mixer.DjEq.RecalculateFilters();
        await Collect(mixer, 0.1);
        // Less than 2% of the earlier RMS is about -34 dB.
        Assert.True(Rms(await Collect(mixer, 0.3)) < before * 0.02);
        Assert.True(mixer.DjEq.CalculateResponseCurve(48)[0] < -40f);
        mixer.StopMixing();
    }

    [Fact]
    public void SoundProcessorLimitsA5KHzToneInTheHighBandNotTheMid()
    {
        var processor = new BroadcastSoundProcessor { IsEnabled = true };
        // 2205 samples are 50 ms at 44100 Hz.
        for (int i = 0; i < 2205; i++)
        {
            float s = 0.5f * MathF.Sin(2 * MathF.PI * 5000 * i / 44100);
            processor.ProcessSample(s, s);
        }
        Assert.Equal(0f, processor.MidBandGrDb);
        Assert.True(processor.HighBandGrDb < 0f);
    }

    [Fact]
    public void PushToMuteMicIsLiveUntilHeldOrToggledOff()
    {
        var mixer = NewMixer();
        Assert.False(mixer.IsMicLive);
        mixer.ControlMode = MicControlMode.PushToMute;
        Assert.True(mixer.IsMicLive);
        mixer.PushToMuteActive = true;
        Assert.False(mixer.IsMicLive);
        mixer.PushToMuteActive = false;
        mixer.IsToggleMuted = true;
        Assert.False(mixer.IsMicLive);
    }

    private static AudioDuckingMixer NewMixer() =>
        Program.AddElnotiaServices(new ServiceCollection()).BuildServiceProvider().GetRequiredService<AudioDuckingMixer>();

    private static byte[] Sine(double hz, double seconds)
    {
        // There are seconds × 44100 frames of 4 bytes each, holding equal left and right samples
        // at half of full scale. For example, 0.2 s gives 8820 frames and 35280 bytes.
        var pcm = new byte[(int)(seconds * 44100) * 4];
        for (int i = 0; i < pcm.Length / 4; i++)
        {
            short s = (short)(0.5 * 32767 * Math.Sin(2 * Math.PI * hz * i / 44100));
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 4), s);
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 4 + 2), s);
        }
        return pcm;
    }

    private static ChannelReader<byte[]> Music(double hz)
    {
        var channel = Channel.CreateUnbounded<byte[]>();
        // Writes three seconds of tone and never completes the writer.
        channel.Writer.TryWrite(Sine(hz, 3));
        return channel.Reader;
    }

    private static float[] Samples(byte[] pcm) =>
        Enumerable.Range(0, pcm.Length / 2).Select(i => BitConverter.ToInt16(pcm, i * 2) / 32768f).ToArray();

    private static async Task<float[]> Collect(AudioDuckingMixer mixer, double seconds)
    {
        var samples = new List<float>();
        // Stereo needs seconds × 44100 × 2 samples. The last chunk can carry the total past that
        // count, and each read gives up after 5 s.
        while (samples.Count < seconds * 44100 * 2)
            samples.AddRange(Samples(await mixer.MixedStream.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5))));
        return samples.ToArray();
    }

    private static double Energy(float[] s) => s.Sum(x => (double)x * x);
    private static double Rms(float[] s) => Math.Sqrt(Energy(s) / s.Length);
}
