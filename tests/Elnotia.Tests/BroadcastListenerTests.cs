/*
 * Checks what listeners receive from the HTTP stream server and how the UI reflects it. The stream
 * output is decoded with ffprobe, which must be on PATH. One test joins late and checks that each
 * codec's header is still sent. Another watches the listener inspector rows appear, tick and
 * vanish. A third feeds PCM into the process loopback capture and expects MP3 on /stream until
 * Stop Stream.
 */
using System.Diagnostics;
using System.Reflection;
using System.Threading.Channels;
using Bunit;
using Elnotia.Audio;
using Elnotia.Configuration;
using Elnotia.Server;
using Elnotia.UI.Components;
using Microsoft.Extensions.DependencyInjection;

namespace Elnotia.Tests;

public class BroadcastListenerTests
{
    /// <summary>
    /// ffprobe prints just the stream codec name, one per line with no header, so the output
    /// compares directly with "opus" or "flac".
    /// </summary>
    private static string Codec(string file)
    {
        var probe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -show_entries stream=codec_name -of csv=p=0 {file}") { RedirectStandardOutput = true })!;
        return probe.StandardOutput.ReadToEnd().Trim();
    }

    [Fact]
    public async Task ListenerWhoJoinsLateGetsTheHeaderOfEachStart()
    {
        using var home = new TestHome();
        string wav = Path.Combine(home.Path, "Tone.wav");
        File.WriteAllBytes(wav, TestHome.SineWav(20));
        using var provider = Program.AddElnotiaServices(new ServiceCollection()).BuildServiceProvider();
        var server = provider.GetRequiredService<HttpStreamServer>();
        int port = TestHome.FreePort();
        server.Start(port);
        var station = provider.GetRequiredService<IMultiStationManager>().GetActiveStation();
        station.Player.AddTracks(new[] { wav });
        station.Player.Play();
        using var http = new HttpClient();
        // Each codec gets its own broadcast start. The client connects 3 s in, after the start of
        // the stream has gone out, so the file decodes only if the server resends that codec's
        // header.
        foreach (var codec in new[] { "opus", "flac" })
        {
            station.Config.AudioFormat = codec;
            station.StartBroadcast(null, station.Player);
            await Task.Delay(3000);
            using (var response = await http.GetAsync($"http://127.0.0.1:{port}/stream", HttpCompletionOption.ResponseHeadersRead))
            {
                string file = Path.Combine(home.Path, "late." + codec);
                // ServerTests.ReadAtLeast gathers at least 20000 bytes from the stream before
                // ffprobe reads the file.
                File.WriteAllBytes(file, await ServerTests.ReadAtLeast(await response.Content.ReadAsStreamAsync(), 20000));
                Assert.Equal(codec, Codec(file));
            }
            station.StopBroadcast();
        }
        server.Stop();
    }

    [Fact]
    public async Task InspectorListsEachLiveConnectionWithItsAddressAndTime()
    {
        int port = TestHome.FreePort();
        // The listener inspector card is put at the top of the first column, and the server uses
        // the chosen port.
        using var console = new ConsoleRender(p => { p.Port = port; p.MultiColumnCards[0].Insert(0, "card-listener-inspector"); });
        var ui = console.Console;
        var station = console.Service<IMultiStationManager>().GetActiveStation();
        station.StartBroadcast(null, station.Player);
        using var http = new HttpClient();
        var first = await http.GetAsync($"http://127.0.0.1:{port}/stream", HttpCompletionOption.ResponseHeadersRead);
        using var second = await http.GetAsync($"http://127.0.0.1:{port}/stream", HttpCompletionOption.ResponseHeadersRead);
        // Each row: the address, then how long it has been connected.
        string[] Rows() => ui.FindAll("div").Where(d => d.TextContent == "127.0.0.1").Select(d => d.NextElementSibling!.TextContent).ToArray();
        ui.WaitForAssertion(() => Assert.Equal(2, Rows().Length), TimeSpan.FromSeconds(10));
        var times = Rows();
        // The connected times must change without any action, so the rows refresh on their own.
        ui.WaitForAssertion(() => Assert.NotEqual(times, Rows()), TimeSpan.FromSeconds(10));

        // Disposing the first response closes its connection, and its row must go away.
        first.Dispose();
        ui.WaitForAssertion(() => Assert.Single(Rows()), TimeSpan.FromSeconds(10));
        station.StopBroadcast();
    }

    [Fact]
    public async Task EncodingCardsTranscoderIsServedOnTheStreamUntilStop()
    {
        using var home = new TestHome();
        using var context = new BunitContext();
        Program.AddElnotiaServices(context.Services);
        int port = TestHome.FreePort();
        context.Services.GetRequiredService<IProfileManager>().CurrentProfile.Port = port;
        var card = context.Render<StreamControlCard>();
        card.Find("select").Change("4242"); // no application can be listed on this machine
        card.FindAll("button").Single(b => b.TextContent == "Start Stream").Click();

        using var http = new HttpClient();
        using var response = await http.GetAsync($"http://127.0.0.1:{port}/stream", HttpCompletionOption.ResponseHeadersRead);
        // What process loopback would capture here: a tone.
        var capture = context.Services.GetRequiredService<ProcessLoopbackCapture>();
        // Reflection reaches the capture's private _channel, so PCM can be written as if it had
        // been captured.
        var device = (Channel<byte[]>)typeof(ProcessLoopbackCapture).GetField("_channel", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(capture)!;
        // Skipping the 44-byte WAV header leaves raw PCM. Chunks of 17640 bytes are 0.1 s at 44100
        // × 4 bytes per second.
        foreach (var chunk in TestHome.SineWav(2)[44..].Chunk(17640)) device.Writer.TryWrite(chunk);
        string file = Path.Combine(home.Path, "heard.mp3");
        File.WriteAllBytes(file, await ServerTests.ReadAtLeast(await response.Content.ReadAsStreamAsync(), 12000));
        // The transcoder output served on /stream must decode as MP3.
        Assert.Equal("mp3", Codec(file));

        card.FindAll("button").Single(b => b.TextContent == "Stop Stream").Click();
        // Stop Stream must end the broadcast on the shared BroadcastHub.
        Assert.False(context.Services.GetRequiredService<BroadcastHub>().IsBroadcasting);
    }
}
