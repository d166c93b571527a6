/*
 * Runs a relay against a local HttpListener with three behaviours. /live streams a sine WAV in
 * paced parts and then ends, a POST records its body as the posted green-room message, and any
 * other GET returns two chat messages in JSON, but only with the right pin. The test adds an
 * enabled relay with a one-second fade-in and reads its PCM output to check the fade. It then
 * waits for the drop event when the source ends, and checks green-room polling and sending.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Elnotia.Audio;
using Elnotia.Server;
using Microsoft.Extensions.DependencyInjection;
using NAudio.Wave;

namespace Elnotia.Tests;

public class RelayTests
{
    [Fact]
    public async Task RelayFadesInTheRemoteStreamReportsItsDropAndTalksToItsGreenRoom()
    {
        int port = TestHome.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();

        byte[] wavBytes = TestHome.SineWav(3);
        string? posted = null;
        int polls = 0;
        _ = Task.Run(async () =>
        {
            // Each request runs on its own task, so a long /live response does not hold up
            // green-room polls.
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                _ = Task.Run(async () =>
                {
                    if (ctx.Request.Url!.AbsolutePath == "/live")
                        foreach (var part in wavBytes.Chunk(wavBytes.Length / 12 + 1)) // paced like a live source
                        {
                            await ctx.Response.OutputStream.WriteAsync(part);
                            await Task.Delay(300);
                        }
                    else if (ctx.Request.HttpMethod == "POST")
                        posted = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                    else if (ctx.Request.QueryString["pin"] != "pw")
                        ctx.Response.StatusCode = 403;
                    else
                    {
                        Interlocked.Increment(ref polls);
                        // The second message has no color or timestamp, and it must still be
                        // received.
                        await ctx.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(
                            """[{"id":"a","sender":"Guest","text":"hello","color":"#fff","isHost":true,"timestamp":"2025-01-01T00:00:00Z"},{"id":"b","sender":"Guest","text":"welcome","isHost":false}]"""));
                    }
                    ctx.Response.Close();
                });
            }
        });

        using var services = Program.AddElnotiaServices(new ServiceCollection()).BuildServiceProvider();
        var relay = services.GetRequiredService<StreamRelayService>();
        var dropped = new TaskCompletionSource<RelayStreamConfig>();
        var received = new List<string>();
        // TrySetResult keeps a second drop report from throwing.
        relay.ActiveRelayDisconnected += s => dropped.TrySetResult(s);
        relay.RemoteGreenRoomMessageReceived += (id, m) => received.Add(m.Text);
        var config = new RelayStreamConfig
        {
            StreamUrl = $"http://127.0.0.1:{port}/live", Name = "Guest DJ", FadeInSeconds = 1,
            RemoteGreenRoomPasscode = "pw", IsEnabled = true
        };
        relay.AddStream(config);

        var pcm = new List<byte>();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // Reads until 2 s of 44.1 kHz 16-bit stereo (44100 × 4 × 2 = 352800 bytes) have come,
        // within 20 s.
        while (pcm.Count < 44100 * 4 * 2)
            pcm.AddRange(await relay.RelayAudioStream.ReadAsync(timeout.Token));
        var samples = pcm.ToArray();
        // Frame f starts at sample index 2f, which is byte 4f. Peak takes the largest absolute
        // sample over both channels of the given frames.
        int Peak(int fromFrame, int frames) => Enumerable.Range(fromFrame * 2, frames * 2)
            .Max(i => Math.Abs((int)BitConverter.ToInt16(samples, i * 2)));
        Assert.InRange(Peak(0, 2205), 1, 1000);      // first 50 ms of the one-second fade
        // One second in (frame 44100), with the fade done, 100 ms of audio must peak between 15000
        // and 17000.
        Assert.InRange(Peak(44100, 4410), 15000, 17000);

        // The same config object is reported when the source ends, and it has been switched off.
        Assert.Same(config, await dropped.Task.WaitAsync(TimeSpan.FromSeconds(20)));
        Assert.False(config.IsEnabled);
        // At least two polls shows that the green room is polled repeatedly. Both messages arrive
        // in order.
        Assert.True(polls >= 2);
        Assert.Equal(new[] { "hello", "welcome" }, received);

        Assert.True(await relay.SendRemoteGreenRoomMessageAsync(config.Id, "Host (Studio)", "on in 5", "#a855f7"));
        // The POST body carries pin, sender, text and color as one JSON object, with these exact
        // names and this order.
        Assert.Equal("""{"pin":"pw","sender":"Host (Studio)","text":"on in 5","color":"#a855f7"}""", posted);
        listener.Stop();
    }
}
