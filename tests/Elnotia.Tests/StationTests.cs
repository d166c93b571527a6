/*
 * Builds the full service set, starts the stream server on a free port and adds a second station
 * that streams Opus on its own mount while the main station stays off air. It then switches the
 * active station to the second one and removes it, checking which removals are refused and that
 * its mount goes away. Finally it switches profiles and checks that the same main station object
 * now carries the new profile's first station config.
 */
using System.Net;
using Elnotia.Audio;
using Elnotia.Configuration;
using Elnotia.Server;
using Microsoft.Extensions.DependencyInjection;

namespace Elnotia.Tests;

public class StationTests
{
    [Fact]
    public async Task SecondStationGoesOnAirOnItsOwnMountAndIsSwitchedToAndRemoved()
    {
        using var home = new TestHome();
        string wav = Path.Combine(home.Path, "C - Three.wav");
        // A short WAV gives the second station's player a track to stream.
        PlayerTests.WriteWav(wav, 6000, 3);
        using var provider = Program.AddElnotiaServices(new ServiceCollection()).BuildServiceProvider();
        var profiles = provider.GetRequiredService<IProfileManager>();
        var stations = provider.GetRequiredService<IMultiStationManager>();
        var server = provider.GetRequiredService<HttpStreamServer>();
        int port = TestHome.FreePort();
        server.Start(port);
        var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        var main = stations.GetActiveStation();
        // The main station uses the container's own LocalMusicPlayerService rather than a player
        // of its own.
        Assert.Same(provider.GetRequiredService<LocalMusicPlayerService>(), main.Player);

        var second = stations.AddStation(new StationConfig { Name = "Station 2", MountPoint = "station2", AudioFormat = "Opus" });
        Assert.NotSame(main.Hub, second.Hub);
        second.Player.AddTracks(new[] { wav });
        second.Player.Play();
        second.StartBroadcast(provider.GetRequiredService<MicrophoneCaptureService>(), second.Player);
        Assert.True(second.IsLive);
        Assert.False(main.IsLive);
        using (var response = await http.GetAsync("/station2", HttpCompletionOption.ResponseHeadersRead))
        {
            // The Opus format is served as audio/ogg, and the first four bytes are the Ogg page
            // marker "OggS".
            Assert.Equal("audio/ogg", response.Content.Headers.ContentType!.MediaType);
            var audio = await ServerTests.ReadAtLeast(await response.Content.ReadAsStreamAsync(), 4);
            Assert.Equal("OggS", System.Text.Encoding.ASCII.GetString(audio));
        }
        // The main station is not live, so its /stream mount answers 503.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await http.GetAsync("/stream")).StatusCode);
        second.StopBroadcast();

        stations.SetActiveStation(second.Config.Id);
        // Switching stations is stored as the current profile's active station id.
        Assert.Equal(second.Config.Id, profiles.CurrentProfile.ActiveStationId);
        Assert.Same(second, stations.GetActiveStation());
        // Removing the main station is refused with false; removing the second station succeeds,
        // and the active station falls back to main.
        Assert.False(stations.RemoveStation(main.Config.Id));
        Assert.True(stations.RemoveStation(second.Config.Id));
        Assert.Same(main, Assert.Single(stations.GetAllStations()));
        Assert.Same(main, stations.GetActiveStation());
        // The removed mount no longer exists, so it returns 404 rather than 503.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/station2")).StatusCode);

        // A profile switch: the console's own services follow the new profile's primary station.
        Assert.True(profiles.DuplicateProfile("Default", "Evening"));
        profiles.LoadProfile("Evening");
        // The station object stays the same, but its config is now the very object at the head of
        // the Evening profile's station list.
        Assert.Same(profiles.CurrentProfile.Stations[0], stations.GetActiveStation().Config);
        Assert.Same(main, stations.GetActiveStation());
        server.Stop();
    }
}
