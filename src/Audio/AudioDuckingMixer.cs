using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Elnotia.Audio
{
    /// <summary>
    /// The station's live mixer. Every 20 ms tick it takes the PCM (16-bit stereo, 44.1 kHz) that has
    /// arrived from the captured app, the built-in player, the relay and the microphone, sums the
    /// music sources with their volumes, runs them through the DJ EQ, ducks them by 14 dB while the
    /// mic is live, adds the mic and any sound effect, then master stage and broadcast processor, and
    /// writes one chunk to MixedStream. It keeps its own clock, so music flows with capture and mic
    /// silent or absent.
    /// </summary>
    public class AudioDuckingMixer
    {
        private const int SampleRate = 44100;
        private const int TickMs = 20;
        private static readonly float DuckGain = MathF.Pow(10f, -14f / 20f);

        private readonly Channel<byte[]> _mixed = Channel.CreateBounded<byte[]>(
            new BoundedChannelOptions(25) { FullMode = BoundedChannelFullMode.DropOldest });
        private readonly Input _capture = new(), _music = new(), _relay = new(), _mic = new();
        private readonly ConcurrentQueue<byte[]> _newEffects = new();
        private readonly List<(byte[] Pcm, int Pos)> _effects = new();
        private CancellationTokenSource? _cts;
        private Task? _loop;
        private float _captureGain = 1f, _duck = 1f, _micGain;

        public ChannelReader<byte[]> MixedStream => _mixed.Reader;
        public ChannelReader<byte[]>? LocalMusicAudioStream { get => _music.Reader; set => _music.Reader = value; }
        public ChannelReader<byte[]>? RelayAudioStream { get => _relay.Reader; set => _relay.Reader = value; }

        /// <summary>Gain of the captured app audio (1.0 = unchanged).</summary>
        public float AppVolume { get; set; } = 1.0f;
        public float RelayVolume { get; set; } = 1.0f;
        /// <summary>While the built-in player delivers music, the captured app audio is silenced.</summary>
        public bool AutoTakeoverLocalPlayback { get; set; }

        public MicControlMode ControlMode { get; set; }
        public bool PushToTalkActive { get; set; }
        public bool PushToMuteActive { get; set; }
        public bool LatchActive { get; set; }
        public bool IsToggleMuted { get; set; }
        public bool IsMicLive => ControlMode == MicControlMode.PushToMute
            ? !IsToggleMuted && !PushToMuteActive
            : PushToTalkActive || LatchActive;

        public bool IsMixing => _loop is { IsCompleted: false };
        /// <summary>Peak of the last mixed chunk per channel, 0..1.</summary>
        public float LeftLevel { get; private set; }
        public float RightLevel { get; private set; }
        public DjEqProcessor DjEq { get; } = new();
        public BroadcastSoundProcessor Processor { get; } = new();

        /// <summary>
        /// Starts the mixing loop on these capture and mic streams; a running loop is stopped first,
        /// so a second call restarts it under the new token.
        /// </summary>
        public void StartMixing(ChannelReader<byte[]>? capture, ChannelReader<byte[]>? mic, CancellationToken token)
        {
            StopMixing();
            _capture.Reader = capture;
            _mic.Reader = mic;
            _cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            var ct = _cts.Token;
            _loop = Task.Run(() => MixLoop(ct));
            Console.WriteLine("[AudioDuckingMixer] Mixing started");
        }

        public void StopMixing()
        {
            _cts?.Cancel();
            _loop?.Wait(1000);
            _loop = null;
            LeftLevel = RightLevel = 0f;
        }

        /// <summary>Mixes the given PCM into the output once, starting at the next tick.</summary>
        public void PlaySoundEffect(byte[] pcm16Stereo44100)
        {
            _newEffects.Enqueue(pcm16Stereo44100);
        }

        private async Task MixLoop(CancellationToken token)
        {
            var clock = Stopwatch.StartNew();
            long done = 0;
            try
            {
                while (true)
                {
                    await Task.Delay(TickMs, token);
                    // Frames owed since the start; after a stall at most 200 ms are made up.
                    long due = (long)(clock.Elapsed.TotalSeconds * SampleRate);
                    int frames = (int)Math.Min(due - done, SampleRate / 5);
                    done = due;
                    if (frames > 0) _mixed.Writer.TryWrite(Mix(frames));
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Console.WriteLine($"[AudioDuckingMixer] Mixing stopped: {ex.Message}");
            }
        }

        private byte[] Mix(int frames)
        {
            int n = frames * 2;
            var music = new float[n];
            var capture = new float[n];
            var mic = new float[n];
            bool localPlaying = _music.AddTo(music, frames, 1f) > 0;
            _relay.AddTo(music, frames, RelayVolume);
            _capture.AddTo(capture, frames, 1f);
            _mic.AddTo(mic, frames, 1f);

            float captureFrom = _captureGain, duckFrom = _duck, micFrom = _micGain;
            _captureGain = AutoTakeoverLocalPlayback && localPlaying ? 0f : AppVolume;
            bool micLive = IsMicLive;
            _duck = micLive ? DuckGain : 1f;
            _micGain = micLive ? 1f : 0f;

            // Gain changes ramp across the tick so they do not click.
            for (int i = 0; i < n; i++)
                music[i] += capture[i] * Ramp(captureFrom, _captureGain, i, frames);
            DjEq.ProcessMusic(music, frames);
            DjEq.ProcessMic(mic, frames);
            for (int i = 0; i < n; i++)
                music[i] = music[i] * Ramp(duckFrom, _duck, i, frames) + mic[i] * Ramp(micFrom, _micGain, i, frames);

            while (_newEffects.TryDequeue(out var effect)) _effects.Add((effect, 0));
            for (int k = _effects.Count - 1; k >= 0; k--)
            {
                var (pcm, pos) = _effects[k];
                int take = Math.Min(n, (pcm.Length - pos) / 2);
                for (int i = 0; i < take; i++) music[i] += BitConverter.ToInt16(pcm, pos + i * 2) / 32768f;
                pos += take * 2;
                if (pcm.Length - pos < 2) _effects.RemoveAt(k);
                else _effects[k] = (pcm, pos);
            }

            DjEq.ProcessMaster(music, frames);
            var output = new byte[n * 2];
            float peakL = 0f, peakR = 0f;
            for (int i = 0; i < frames; i++)
            {
                var (l, r) = Processor.ProcessSample(music[2 * i], music[2 * i + 1]);
                l = Math.Clamp(l, -1f, 1f);
                r = Math.Clamp(r, -1f, 1f);
                peakL = MathF.Max(peakL, MathF.Abs(l));
                peakR = MathF.Max(peakR, MathF.Abs(r));
                BinaryPrimitives.WriteInt16LittleEndian(output.AsSpan(i * 4), (short)(l * 32767));
                BinaryPrimitives.WriteInt16LittleEndian(output.AsSpan(i * 4 + 2), (short)(r * 32767));
            }
            LeftLevel = peakL;
            RightLevel = peakR;
            return output;
        }

        private static float Ramp(float from, float to, int sample, int frames) =>
            from + (to - from) * (sample / 2 + 1f) / frames;

        /// <summary>
        /// One input's FIFO. It holds at most about 0.5 s read ahead (a faster producer waits in its
        /// own channel), and after running dry it waits for 60 ms of audio before playing again, so
        /// a producer that is a little late does not leave gaps on every tick.
        /// </summary>
        private sealed class Input
        {
            private const int MaxBytes = SampleRate * 4 / 2;
            private const int PrebufferBytes = SampleRate * 4 * 60 / 1000;
            private byte[] _buffer = new byte[MaxBytes];
            private int _count;
            private bool _primed;
            public ChannelReader<byte[]>? Reader;

            /// <summary>Adds up to `frames` frames times `gain` into dest; returns how many it added.</summary>
            public int AddTo(float[] dest, int frames, float gain)
            {
                var reader = Reader;
                while (reader != null && _count < MaxBytes && reader.TryRead(out var chunk))
                {
                    if (_count + chunk.Length > _buffer.Length) Array.Resize(ref _buffer, _count + chunk.Length);
                    Buffer.BlockCopy(chunk, 0, _buffer, _count, chunk.Length);
                    _count += chunk.Length;
                }
                if (!_primed && _count < PrebufferBytes) return 0;
                int take = Math.Min(frames, _count / 4);
                _primed = take == frames;
                for (int i = 0; i < take * 2; i++) dest[i] += BitConverter.ToInt16(_buffer, i * 2) / 32768f * gain;
                _count -= take * 4;
                Buffer.BlockCopy(_buffer, take * 4, _buffer, 0, _count);
                return take;
            }
        }
    }
}
