using System;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Elnotia.Audio
{
    /// <summary>
    /// Audio resampling engine.
    /// Converts captured audio of arbitrary format into 16-bit stereo PCM at the target sample rate (44.1kHz by default).
    /// </summary>
    public sealed class ContinuousAudioResampler : IDisposable
    {
        private readonly object _lock = new();
        private readonly bool _isDirectPassthrough;
        private readonly BufferedWaveProvider? _bufferedWave;
        private readonly ISampleProvider? _pipeline;
        private readonly float[]? _sampleBuffer;
        private readonly byte[]? _pcmBuffer;
        /// <summary>
        /// The chunk is always 441 frames, so it lasts 10 ms only when the target rate is 44.1 kHz.
        /// At 48 kHz it lasts about 9.2 ms.
        /// </summary>
        private const int TargetChunkFrames = 441; // 10ms at 44.1kHz
        private const int TargetChunkSamples = TargetChunkFrames * 2; // 2 Channels (Stereo)
        private const int TargetChunkBytes = TargetChunkSamples * 2; // 16-bit PCM (2 bytes per sample)

        public ContinuousAudioResampler(WaveFormat inFormat, int targetSampleRate = 44100)
        {
            ArgumentNullException.ThrowIfNull(inFormat);

            // Passthrough if source already matches the target format (target rate, 16-bit, Stereo)
            if (inFormat.SampleRate == targetSampleRate && inFormat.BitsPerSample == 16 && inFormat.Channels == 2)
            {
                // No buffers are allocated in this mode, so Process must return through the
                // passthrough branch before reaching the locked path.
                _isDirectPassthrough = true;
                return;
            }

            // Wrap native input stream
            _bufferedWave = new BufferedWaveProvider(inFormat, TimeSpan.FromSeconds(1.0))
            {
                DiscardOnBufferOverflow = true,
                ReadFully = false
            };

            // Samples become floats here, so the mixers and the resampler never handle raw bytes.
            ISampleProvider pipeline = _bufferedWave.ToSampleProvider();

            // 1. Handle Channel Layout Adaptation (Mono to Stereo; Surround to Stereo Downmix)
            if (pipeline.WaveFormat.Channels == 1)
            {
                // Channels are adapted before resampling, so the resampler only ever processes two
                // channels.
                pipeline = new MonoToStereoSampleProvider(pipeline);
            }
            else if (pipeline.WaveFormat.Channels > 2)
            {
                // Downmix surround audio into stereo
                pipeline = new MultiChannelToStereoSampleProvider(pipeline);
            }

            // 2. Handle Sample Rate Adaptation (WDL Audio Resampling Engine)
            if (pipeline.WaveFormat.SampleRate != targetSampleRate)
            {
                pipeline = new WdlResamplingSampleProvider(pipeline, targetSampleRate);
            }

            _pipeline = pipeline;

            // Pre-allocate chunk buffers
            _sampleBuffer = new float[TargetChunkSamples];
            _pcmBuffer = new byte[TargetChunkBytes];
        }

        /// <summary>
        /// Feed raw capture bytes and emit 16-bit Stereo PCM frames at the target sample rate.
        /// </summary>
        public void Process(byte[]? inBuffer, int bytesRecorded, Action<byte[]>? onPcmFrame)
        {
            if (inBuffer is null || bytesRecorded <= 0 || onPcmFrame is null) return;

            // Passthrough
            if (_isDirectPassthrough)
            {
                // Passthrough emits each capture block whole, not in 441-frame chunks. The copy
                // lets the callback keep the array after inBuffer is reused.
                byte[] copy = new byte[bytesRecorded];
                Buffer.BlockCopy(inBuffer, 0, copy, 0, bytesRecorded);
                onPcmFrame(copy);
                return;
            }

            lock (_lock)
            {
                if (_bufferedWave is null || _pipeline is null || _sampleBuffer is null || _pcmBuffer is null) return;

                // With a one-second buffer and overflow discarding, a single call carrying more
                // than one second of input loses the excess. ReadFully = false makes Read return
                // only what is buffered, so the loop below ends when the buffer is drained and
                // pads nothing with silence.
                _bufferedWave.AddSamples(inBuffer, 0, bytesRecorded);

                while (true)
                {
                    // Each read returns at most 882 samples, and the last chunk of a call may be
                    // shorter.
                    int readSamplesCount = _pipeline.Read(_sampleBuffer.AsSpan());
                    if (readSamplesCount <= 0)
                    {
                        break;
                    }

                    int pcmBytesCount = readSamplesCount * 2;

                    // Allocate a byte array sized to the samples read
                    byte[] frameToEmit = new byte[pcmBytesCount];

                    // Scaling uses 32767, so -1.0 becomes -32767. Mixed or resampled values beyond
                    // ±1.0 are clamped, and the int cast truncates toward zero.
                    for (int i = 0; i < readSamplesCount; i++)
                    {
                        // Clamp float sample [-1.0, 1.0] to signed 16-bit PCM [-32768, 32767]
                        short pcmSample = (short)Math.Clamp((int)(_sampleBuffer[i] * short.MaxValue), short.MinValue, short.MaxValue);
                        // Bytes are written little-endian, low byte first.
                        frameToEmit[i * 2] = (byte)(pcmSample & 0xFF);        // Low byte (LSB)
                        frameToEmit[(i * 2) + 1] = (byte)((pcmSample >> 8) & 0xFF); // High byte (MSB)
                    }

                    onPcmFrame(frameToEmit);
                }
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _bufferedWave?.ClearBuffer();
            }
            GC.SuppressFinalize(this);
        }

        // Custom 5.1 / 7.1 surround downmix provider implementation
        private sealed class MultiChannelToStereoSampleProvider : ISampleProvider
        {
            private readonly ISampleProvider _source;
            private readonly int _sourceChannels;
            private float[] _sourceBuffer = Array.Empty<float>();

            public MultiChannelToStereoSampleProvider(ISampleProvider source)
            {
                _source = source ?? throw new ArgumentNullException(nameof(source));
                _sourceChannels = source.WaveFormat.Channels;
                WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 2);
            }

            public WaveFormat WaveFormat { get; }

            public int Read(Span<float> buffer)
            {
                // Output is interleaved stereo. For example, 882 floats is 441 frames, which at 6
                // channels needs 2646 source samples.
                int sourceSamplesRequired = (buffer.Length / 2) * _sourceChannels;
                if (_sourceBuffer.Length < sourceSamplesRequired)
                {
                    _sourceBuffer = new float[sourceSamplesRequired];
                }

                int sourceSamplesRead = _source.Read(_sourceBuffer.AsSpan(0, sourceSamplesRequired));
                // Samples from an incomplete trailing frame are not emitted.
                int framesRead = sourceSamplesRead / _sourceChannels;

                for (int i = 0; i < framesRead; i++)
                {
                    int baseIdx = i * _sourceChannels;
                    float left = _sourceBuffer[baseIdx];
                    float right = _sourceChannels > 1 ? _sourceBuffer[baseIdx + 1] : left;

                    if (_sourceChannels >= 6)
                    {
                        // 5.1 Surround Downmix: Center(2) mixed at -3dB (0.707), Surround(4,5) mixed at -3dB (0.707)
                        float center = _sourceBuffer[baseIdx + 2] * 0.7071f;
                        // Channel 3 and any channels from 6 upward are not mixed in. Their sum can
                        // exceed 1.0 and relies on the clamp in Process.
                        float surroundL = _sourceBuffer[baseIdx + 4] * 0.7071f;
                        float surroundR = _sourceBuffer[baseIdx + 5] * 0.7071f;

                        left += center + surroundL;
                        right += center + surroundR;
                    }
                    else if (_sourceChannels > 2)
                    {
                        // Generic surround downmix: sum all supplementary channels with -6dB (0.5) attenuation
                        for (int c = 2; c < _sourceChannels; c++)
                        {
                            float sample = _sourceBuffer[baseIdx + c] * 0.5f;
                            left += sample;
                            right += sample;
                        }
                    }

                    int outIdx = i * 2;
                    buffer[outIdx] = left;
                    buffer[outIdx + 1] = right;
                }

                return framesRead * 2;
            }
        }
    }
}
