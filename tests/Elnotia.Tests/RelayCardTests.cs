/*
 * Adds a stream relay through the console's relay card and checks that it goes live in the mixer.
 * A local HttpListener serves a generated sine WAV in timed parts. The test fills in the URL and
 * name fields, clicks add, and enables the relay with its checkbox. It then waits for the card to
 * show Live and for the mixer's left level to rise.
 */
using System.Net;
using System.Net.Sockets;
using Bunit;
using Elnotia.Audio;
using Elnotia.Server;
using NAudio.Wave;

namespace Elnotia.Tests;

public class RelayCardTests
{
    [Fact]
    public async Task RelayAddedOnTheCardGoesLiveIntoTheMix()
    {
        int port = TestHome.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var wav = TestHome.SineWav(4);
        _ = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            // Writing 44100 bytes and then pausing 250 ms keeps the source from arriving all at
            // once.
            foreach (var part in wav.Chunk(44100)) // paced like a live source
            {
                await ctx.Response.OutputStream.WriteAsync(part);
                await Task.Delay(250);
            }
            ctx.Response.Close();
        });

        // Putting the relay card first in the first column shows it while leaving the other cards
        // in place.
        using var console = new ConsoleRender(p => p.MultiColumnCards[0].Insert(0, "card-stream-relay"));
        var ui = console.Console;
        await ui.InvokeAsync(() => ui.Find("#relayUrlInput").Change($"http://127.0.0.1:{port}/live"));
        await ui.InvokeAsync(() => ui.Find("#relayNameInput").Change("Guest DJ"));
        await ui.InvokeAsync(() => ui.Find("#addRelayBtn").Click());
        var relay = Assert.Single(console.Service<StreamRelayService>().Streams);
        // A relay added from the card starts disabled.
        Assert.Equal(("Guest DJ", $"http://127.0.0.1:{port}/live", false), (relay.Name, relay.StreamUrl, relay.IsEnabled));

        // Ticking the checkbox turns it on at once.
        await ui.InvokeAsync(() => ui.Find("#relayStreams input[type=checkbox]").Change(true));
        Assert.True(relay.IsEnabled);
        var mixer = console.Service<AudioDuckingMixer>();
        // Both checks are retried for up to 15 s, since connecting, buffering and fading in take
        // time.
        ui.WaitForAssertion(() =>
        {
            Assert.Contains("Live", ui.Find("#relayStreams").TextContent);
            Assert.True(mixer.LeftLevel > 0.1f);
        }, TimeSpan.FromSeconds(15));
    }
}
