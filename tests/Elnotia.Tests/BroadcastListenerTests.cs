using System.Diagnostics;
using Elnotia.Server;
using Microsoft.Extensions.DependencyInjection;

namespace Elnotia.Tests;

public class BroadcastListenerTests
{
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
        foreach (var codec in new[] { "opus", "flac" })
        {
            station.Config.AudioFormat = codec;
            station.StartBroadcast(null, station.Player);
            await Task.Delay(3000);
            using (var response = await http.GetAsync($"http://127.0.0.1:{port}/stream", HttpCompletionOption.ResponseHeadersRead))
            {
                string file = Path.Combine(home.Path, "late." + codec);
                File.WriteAllBytes(file, await ServerTests.ReadAtLeast(await response.Content.ReadAsStreamAsync(), 20000));
                Assert.Equal(codec, Codec(file));
            }
            station.StopBroadcast();
        }
        server.Stop();
    }
}
