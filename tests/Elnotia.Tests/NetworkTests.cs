/*
 * Checks network discovery. The primary local address must be a non-loopback address of one of
 * this machine's interfaces and forms the share URL. The public IP comes from the URL in
 * ELNOTIA_PUBLIC_IP_URL, here a local HttpListener that returns prepared answers.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Elnotia.Server;
using Microsoft.Extensions.DependencyInjection;

namespace Elnotia.Tests;

public class NetworkTests
{
    [Fact]
    public async Task ShareUrlCarriesThisMachinesAddressAndPublicIpComesFromTheLookup()
    {
        using var services = Program.AddElnotiaServices(new ServiceCollection()).BuildServiceProvider();
        var network = services.GetRequiredService<INetworkDiscoveryService>();
        var own = NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address.ToString());
        Assert.NotEqual("127.0.0.1", network.PrimaryLocalIp);
        Assert.Contains(network.PrimaryLocalIp, own);
        Assert.Equal($"http://{network.PrimaryLocalIp}:8000", network.GetLocalShareUrl(8000));

        int port = TestHome.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The answers come in this order. First an address with a trailing newline, which must be
        // accepted. Next a non-address page, which gives Unavailable. Last the address again,
        // showing recovery.
        var answers = new Queue<string>(new[] { "198.51.100.23\n", "<html>rate limited</html>", "198.51.100.23" });
        // Serves one queued answer per request until the listener stops.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                await ctx.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(answers.Dequeue()));
                ctx.Response.Close();
            }
        });
        Environment.SetEnvironmentVariable("ELNOTIA_PUBLIC_IP_URL", $"http://127.0.0.1:{port}/ip");
        try
        {
            Assert.Equal("Discovering...", network.PublicIp);
            await network.RefreshPublicIpAsync();
            Assert.Equal("198.51.100.23", network.PublicIp);
            await network.RefreshPublicIpAsync(); // an answer that is not an address
            Assert.Equal("Unavailable", network.PublicIp);
            await network.RefreshPublicIpAsync();
            Assert.Equal("198.51.100.23", network.PublicIp);
            listener.Stop();
            await network.RefreshPublicIpAsync(); // the lookup cannot be reached
            Assert.Equal("Unavailable", network.PublicIp);
        }
        finally
        {
            // Cleared in finally because the variable is process-wide.
            Environment.SetEnvironmentVariable("ELNOTIA_PUBLIC_IP_URL", null);
        }
    }
}
