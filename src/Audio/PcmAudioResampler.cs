using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Elnotia.Audio
{
    /// <summary>
    /// Receives the PCM audio stream from the Audio Engine and forwards each chunk
    /// to a bounded output channel that drops the oldest chunks when full.
    /// </summary>
    public class PcmAudioResampler
    {
        private readonly Channel<byte[]> _outputChannel;
        public ChannelReader<byte[]> ResampledStream => _outputChannel.Reader;

        public PcmAudioResampler()
        {
            // Holds at most 100 chunks. When the reader falls behind, the oldest chunk is
            // discarded, so TryWrite succeeds and the producer never waits.
            _outputChannel = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(100)
            {
                FullMode = BoundedChannelFullMode.DropOldest
            });
        }

        public void StartResampling(ChannelReader<byte[]> inputStream, CancellationToken token)
        {
            // Nothing awaits this task; cancelling the token ends the read loop.
            _ = Task.Run(async () =>
            {
                await foreach (var chunk in inputStream.ReadAllAsync(token))
                {
                    // Forward to output channel
                    _outputChannel.Writer.TryWrite(chunk);
                }
            }, token);
        }
    }
}
