/*
 * Uses bUnit to click the dashboard's on-air badge and checks the result on the shared services.
 * One test checks the broadcast state and the stream URL that the network card shows. Another
 * checks that a broadcast keeps running after the console page is disposed and that a newly
 * rendered page can stop it. A third checks the case where the chosen port is already taken. Each
 * test picks its own port so that the HTTP server binds where the test expects.
 */
using System.Net;
using System.Net.Sockets;
using Bunit;
using Elnotia.Server;
using Elnotia.UI.Pages;

namespace Elnotia.Tests;

public class StationCardTests
{
    [Fact]
    public void TopBarGoesLiveAndTheNetworkCardSharesThisMachinesStreamUrl()
    {
        int port = TestHome.FreePort();
        Environment.SetEnvironmentVariable("ELNOTIA_PUBLIC_IP_URL", "http://127.0.0.1:9/ip"); // no public address
        try
        {
            // The lambda sets the port and a layout whose first column holds only the network
            // card.
            using var console = new ConsoleRender(p => { p.Port = port; p.MultiColumnCards = new() { new() { "card-network-access" }, new() }; });
            var hub = console.Service<BroadcastHub>();

            // The click is dispatched without being awaited; the next line polls for up to 10
            // seconds until the hub reports broadcasting.
            console.Console.InvokeAsync(() => console.Console.Find(".on-air-badge").Click());
            console.Console.WaitForAssertion(() => Assert.True(hub.IsBroadcasting), TimeSpan.FromSeconds(10));
            console.Console.WaitForAssertion(() => Assert.Contains("ON AIR", console.Console.Find(".on-air-badge").TextContent), TimeSpan.FromSeconds(5));
            var ip = console.Service<INetworkDiscoveryService>().PrimaryLocalIp;
            Assert.Contains($"http://{ip}:{port}/stream", console.Console.Find("#card-network-access").TextContent);

            console.Console.InvokeAsync(() => console.Console.Find(".on-air-badge").Click());
            console.Console.WaitForAssertion(() => Assert.False(hub.IsBroadcasting), TimeSpan.FromSeconds(10));
            console.Service<HttpStreamServer>().Stop();
        }
        finally
        {
            // The variable is process-wide, so it is cleared even when an assertion fails.
            Environment.SetEnvironmentVariable("ELNOTIA_PUBLIC_IP_URL", null);
        }
    }

    [Fact]
    public async Task BroadcastOutlivesTheConsolePageAndALaterPageStopsIt()
    {
        int port = TestHome.FreePort();
        using var console = new ConsoleRender(p => p.Port = port);
        var hub = console.Service<BroadcastHub>();
        await console.Console.InvokeAsync(() => console.Console.Find(".on-air-badge").Click());
        console.Console.WaitForAssertion(() => Assert.True(hub.IsBroadcasting), TimeSpan.FromSeconds(10));

        // Disposing every rendered component removes the console page while the services, and so
        // the broadcast, stay alive.
        await console.Context.DisposeComponentsAsync();
        var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}"), Timeout = TimeSpan.FromSeconds(20) };
        // Reading 30000 bytes of /stream proves audio still flows with no page rendered.
        using (var response = await http.GetAsync("/stream", HttpCompletionOption.ResponseHeadersRead))
            await ServerTests.ReadAtLeast(await response.Content.ReadAsStreamAsync(), 30000);

        // A new Dashboard in the same context reads the live state from the shared services, so it
        // shows ON AIR at once.
        var later = console.Context.Render<Dashboard>();
        Assert.Contains("ON AIR", later.Find(".on-air-badge").TextContent);
        await later.InvokeAsync(() => later.Find(".on-air-badge").Click());
        // Once the later page goes off air, /stream answers 503.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await http.GetAsync("/stream")).StatusCode);
        console.Service<HttpStreamServer>().Stop();
    }

    [Fact]
    public async Task GoingLiveOnATakenPortStaysOffAirAndCancelsTheBroadcastsToken()
    {
        // Port 0 lets the OS pick a free port, and this listener keeps it bound so the console's
        // attempt to go live cannot bind it.
        var taken = new TcpListener(IPAddress.Any, 0);
        taken.Start();
        try
        {
            using var console = new ConsoleRender(p => p.Port = ((IPEndPoint)taken.LocalEndpoint).Port);
            await console.Console.InvokeAsync(() => console.Console.Find(".on-air-badge").Click());
            Assert.DoesNotContain("ON AIR", console.Console.Find(".on-air-badge").TextContent);
            // The failed start leaves the active station's broadcast token cancelled.
            Assert.True(console.Service<IMultiStationManager>().GetActiveStation().BroadcastCts!.IsCancellationRequested);
        }
        finally
        {
            taken.Stop();
        }
    }
}
