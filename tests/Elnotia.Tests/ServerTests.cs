/*
 * Starts the HTTP stream server from a fresh service provider on a free port and exercises it over
 * real HTTP. The tests cover the audio path from player to encoded /stream, the listener page's
 * API routes for chat, requests, reactions, polls, history and branding, branding output,
 * network-access limits, and the passcode-checked green room. StartServer returns the provider,
 * the server and a client aimed at 127.0.0.1. Each test disposes the provider and stops the server
 * itself.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using Elnotia.Audio;
using Elnotia.Configuration;
using Elnotia.Encoding;
using Elnotia.Metadata;
using Elnotia.Server;
using Microsoft.Extensions.DependencyInjection;

namespace Elnotia.Tests;

public class ServerTests
{
    /// <summary>Reads until at least this many bytes came, within 20 seconds.</summary>
    internal static async Task<byte[]> ReadAtLeast(Stream stream, int count)
    {
        var buffer = new byte[count];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // ReadExactlyAsync throws if the stream ends early or the 20 s token fires, so a stall
        // fails the test.
        await stream.ReadExactlyAsync(buffer, timeout.Token);
        return buffer;
    }

    /// <summary>
    /// The provider is returned for the caller to dispose, and the client's base address carries
    /// the chosen port.
    /// </summary>
    private static (ServiceProvider, HttpStreamServer, HttpClient) StartServer()
    {
        var provider = Program.AddElnotiaServices(new ServiceCollection()).BuildServiceProvider();
        var server = provider.GetRequiredService<HttpStreamServer>();
        int port = TestHome.FreePort();
        server.Start(port);
        return (provider, server, new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") });
    }

    [Fact]
    public async Task StationGoesLiveFromThePlayerAndListenersHearTheChosenFormat()
    {
        using var home = new TestHome();
        // The third argument here is seconds, so each track lasts 2 s.
        PlayerTests.WriteWav(Path.Combine(home.Path, "A - One.wav"), 4000, 2);
        PlayerTests.WriteWav(Path.Combine(home.Path, "B - Two.wav"), 8000, 2);
        var (provider, server, http) = StartServer();
        using var _ = provider;
        var station = provider.GetRequiredService<IMultiStationManager>().GetActiveStation();
        var hub = provider.GetRequiredService<BroadcastHub>();
        Assert.Same(hub, station.Hub);
        station.Config.Bitrate = 192;
        // Before broadcasting starts, /stream answers 503 and an unknown mount answers 404.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await http.GetAsync("/stream")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/nosuchmount")).StatusCode);

        // Dashboard.StartBroadcast's calls.
        server.Start(http.BaseAddress!.Port);
        var capture = provider.GetRequiredService<ProcessLoopbackCapture>();
        var mic = provider.GetRequiredService<MicrophoneCaptureService>();
        var mixer = provider.GetRequiredService<AudioDuckingMixer>();
        var transcoder = provider.GetRequiredService<MultiFormatTranscoder>();
        var player = provider.GetRequiredService<LocalMusicPlayerService>();
        player.AddTracks(Directory.GetFiles(home.Path, "*.wav").Order());
        player.Play();
        capture.StartCapture(0, null);
        mic.StartCapture(null);
        using var cts = new CancellationTokenSource();
        // The music input is set before StartMixing, and each stage's output stream feeds the next
        // one started after it.
        mixer.LocalMusicAudioStream = player.MusicStream;
        mixer.StartMixing(capture.AudioStream, mic.MicrophoneStream, cts.Token);
        // The format is the station's AudioFormat string parsed to the enum, with the 192 kbit/s
        // set above.
        transcoder.SetFormat(Enum.Parse<AudioFormat>(station.Config.AudioFormat), station.Config.Bitrate);
        transcoder.StartTranscoding(mixer.MixedStream);
        hub.StartBroadcasting(transcoder.OutputStream);

        // ResponseHeadersRead returns once the headers arrive, so the body can be read while the
        // server keeps streaming.
        using var response = await http.GetAsync("/stream", HttpCompletionOption.ResponseHeadersRead);
        Assert.Equal("audio/mpeg", response.Content.Headers.ContentType!.MediaType);
        var body = await response.Content.ReadAsStreamAsync();
        // 30000 bytes is about 1.25 s of 192 kbit/s MP3 (24000 bytes a second), enough for ffprobe
        // to read.
        var audio = await ReadAtLeast(body, 30000);
        Assert.Equal(1, hub.ActiveClientCount);
        string file = Path.Combine(home.Path, "heard.mp3");
        File.WriteAllBytes(file, audio);
        // ffprobe must be on the PATH. With csv=p=0 it prints only "codec,bit_rate", here
        // "mp3,192000".
        var probe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -show_entries stream=codec_name,bit_rate -of csv=p=0 {file}") { RedirectStandardOutput = true })!;
        Assert.Equal("mp3,192000", probe.StandardOutput.ReadToEnd().Trim());

        // Stopping the hub must end the open response, so draining the body finishes within 10 s
        // and the client count falls to 0.
        cts.Cancel();
        hub.StopBroadcasting();
        transcoder.StopTranscoding();
        mixer.StopMixing();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await body.CopyToAsync(Stream.Null, timeout.Token);
        Assert.Equal(0, hub.ActiveClientCount);
        server.Stop();
        Assert.False(server.IsListening);
    }

    [Fact]
    public async Task ListenerPageReachesTheConsoleServices()
    {
        using var home = new TestHome();
        var (provider, server, http) = StartServer();
        using var _ = provider;
        var station = provider.GetRequiredService<IMultiStationManager>().GetActiveStation();
        var chat = provider.GetRequiredService<ILiveChatService>();
        var requests = provider.GetRequiredService<SongRequestController>();
        var reactions = provider.GetRequiredService<ISongReactionService>();
        // The listener page is HTML with an audio element.
        Assert.Contains("<audio", await http.GetStringAsync("/"));

        Assert.True((await http.PostAsJsonAsync("/api/chat", new { sender = "Ann", text = "hello", userId = "u1" })).IsSuccessStatusCode);
        Assert.Equal("hello", Assert.Single(chat.GetRecentMessages()).Text);
        Assert.True((await http.PostAsJsonAsync("/api/request", new { query = "Daft Punk - One More Time" })).IsSuccessStatusCode);
        Assert.Equal("Daft Punk - One More Time", Assert.Single(requests.GetLiveQueue()).Query);
        Assert.True((await http.PostAsJsonAsync("/api/reaction", new { reaction = "🔥" })).IsSuccessStatusCode);
        // The reaction is counted under whatever song key is current.
        Assert.Equal(1, reactions.GetAllCounts()[reactions.CurrentSongKey].Counts["🔥"]);
        PollState? seen = null;
        server.PollChanged += (_, poll) => seen = poll;
        server.CreatePoll("Best?", new List<string> { "A", "B" });
        Assert.True((await http.PostAsJsonAsync("/api/poll", new { userId = "u1", option = 1 })).IsSuccessStatusCode);
        // A vote for option 1 gives votes [0, 1], seen through PollChanged.
        Assert.Equal(new[] { 0, 1 }, seen!.Votes);

        // Refusals: a second vote, a banned user, requests switched off, history hidden.
        Assert.Equal(HttpStatusCode.Conflict, (await http.PostAsJsonAsync("/api/poll", new { userId = "u1", option = 0 })).StatusCode);
        chat.BanUser("u2", "Bob");
        Assert.Equal(HttpStatusCode.Forbidden, (await http.PostAsJsonAsync("/api/chat", new { sender = "Bob", text = "spam", userId = "u2" })).StatusCode);
        // Both the controller flag and the station config are switched off. The refused requests
        // below leave chat and queue unchanged.
        requests.IsEnabled = station.Config.EnableSongRequests = false;
        Assert.Equal(HttpStatusCode.Forbidden, (await http.PostAsJsonAsync("/api/request", new { query = "x" })).StatusCode);
        Assert.Single(chat.GetRecentMessages());
        Assert.Single(requests.GetLiveQueue());
        provider.GetRequiredService<IProfileManager>().CurrentProfile.EnableSongHistory = false;
        // History is refused with 403 once the profile's EnableSongHistory is off, with no
        // restart.
        Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync("/api/history")).StatusCode);

        async Task<JsonElement> Get(string path) => JsonDocument.Parse(await http.GetStringAsync(path)).RootElement;
        // brandingVersion rises by one per BroadcastBrandingUpdate, and /api/branding then reports
        // the new station name.
        int version = (await Get("/api/state")).GetProperty("brandingVersion").GetInt32();
        station.Config.StationName = "Night FM";
        server.BroadcastBrandingUpdate();
        Assert.Equal(version + 1, (await Get("/api/state")).GetProperty("brandingVersion").GetInt32());
        Assert.Equal("Night FM", (await Get("/api/branding")).GetProperty("stationName").GetString());
        server.Stop();
    }

    [Fact]
    public async Task BrandingCarriesTheEnabledReactorsTheDefaultAndTheBackdrop()
    {
        using var home = new TestHome();
        var (provider, server, http) = StartServer();
        using var _ = provider;
        var p = provider.GetRequiredService<IProfileManager>().CurrentProfile;
        p.VisualizerReactors.Add(new VisualizerReactorConfig { Id = "waves", Label = "Waves", Emoji = "🌊" });
        p.VisualizerReactors.Add(new VisualizerReactorConfig { Id = "fire", Label = "Fire", Emoji = "🔥", IsEnabled = false });
        p.DefaultVisualizerMode = "waves";
        p.EnableDynamicBackdrop = true;
        var b = JsonDocument.Parse(await http.GetStringAsync("/api/branding")).RootElement;
        // Only enabled reactors are listed, after the "Bars" entry, so the disabled Fire is left
        // out.
        Assert.Equal(new[] { "Bars", "Waves" }, b.GetProperty("reactors").EnumerateArray().Select(r => r.GetProperty("label").GetString()));
        Assert.Equal("waves", b.GetProperty("defaultVisualizer").GetString());
        Assert.True(b.GetProperty("dynamicBackdrop").GetBoolean());
        server.Stop();
    }

    [Fact]
    public async Task WithoutNetworkAccessOnlyThisMachineIsServed()
    {
        // Picks an IPv4 address of an interface that is up and not loopback, so requests arrive as
        // if from the network.
        var own = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
        if (own == null) return; // no network interface to come from
        using var home = new TestHome();
        var (provider, server, http) = StartServer();
        using var _ = provider;
        var fromNetwork = new HttpClient { BaseAddress = new Uri($"http://{own}:{http.BaseAddress!.Port}") };
        Assert.Equal(HttpStatusCode.OK, (await fromNetwork.GetAsync("/")).StatusCode);
        provider.GetRequiredService<IProfileManager>().CurrentProfile.EnableNetworkAccess = false;
        Assert.Equal(HttpStatusCode.Forbidden, (await fromNetwork.GetAsync("/")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/")).StatusCode);
        server.Stop();
    }

    [Fact]
    public async Task GreenRoomTakesHostAndGuestsWithThePasscode()
    {
        using var home = new TestHome();
        var (provider, server, http) = StartServer();
        using var _ = provider;
        var posted = new List<ChatMessage>();
        server.GreenRoomMessagePosted += posted.Add;
        // A host message posted by the server raises GreenRoomMessagePosted and is flagged isHost.
        server.PostGreenRoomMessage("DJ (Host)", "Welcome", true, "#a855f7");

        // The pin in the query must match the green room's passcode for messages to be returned.
        var messages = JsonDocument.Parse(await http.GetStringAsync("/api/greenroom?pin=party4242")).RootElement;
        Assert.Equal("Welcome", messages[0].GetProperty("text").GetString());
        Assert.True(messages[0].GetProperty("isHost").GetBoolean());
        var reply = new { pin = "party4242", sender = "Guest", text = "Hi!", color = "#22c55e" };
        // A guest POST with the right pin is stored after the host's message and is not flagged as
        // host.
        Assert.Equal(HttpStatusCode.OK, (await http.PostAsJsonAsync("/api/greenroom", reply)).StatusCode);
        Assert.Equal(new[] { "Welcome", "Hi!" }, posted.Select(m => m.Text));
        Assert.False(server.GetGreenRoomMessages()[1].IsHost);

        // A wrong pin is refused with 403 for both reading and posting, and the message count
        // stays 2.
        Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync("/api/greenroom?pin=wrong")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await http.PostAsJsonAsync("/api/greenroom", reply with { pin = "wrong" })).StatusCode);
        Assert.Equal(2, server.GetGreenRoomMessages().Count);
        server.Stop();
    }
}
