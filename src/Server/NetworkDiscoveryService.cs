using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Elnotia.Server;

public interface INetworkDiscoveryService
{
    string PrimaryLocalIp { get; }
    string PublicIp { get; }
    bool IsUpnpMapped { get; }
    string GetLocalShareUrl(int port);
    Task RefreshPublicIpAsync();
    bool TryMapUpnpPort(int port);
    bool TryUnmapUpnpPort(int port);
}

/// <summary>
/// Finds the addresses listeners reach the station on. The public address comes from a
/// what's-my-IP service that answers with the address as plain text; the environment variable
/// ELNOTIA_PUBLIC_IP_URL names another one. UPnP needs a router, which this host has no client
/// for, so no port is ever mapped.
/// </summary>
public class NetworkDiscoveryService : INetworkDiscoveryService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    private static string PublicIpLookupUrl =>
        Environment.GetEnvironmentVariable("ELNOTIA_PUBLIC_IP_URL") is { Length: > 0 } url ? url : "https://api.ipify.org";

    public string PublicIp { get; private set; } = "Discovering...";

    public bool IsUpnpMapped => false;

    public string PrimaryLocalIp =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
            ?.ToString() ?? "127.0.0.1";

    public string GetLocalShareUrl(int port) => $"http://{PrimaryLocalIp}:{port}";

    public async Task RefreshPublicIpAsync()
    {
        try
        {
            string text = (await Http.GetStringAsync(PublicIpLookupUrl)).Trim();
            PublicIp = IPAddress.TryParse(text, out _) ? text : "Unavailable";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException)
        {
            Console.WriteLine($"[NetworkDiscoveryService] Public IP lookup failed: {ex.Message}");
            PublicIp = "Unavailable";
        }
    }

    public bool TryMapUpnpPort(int port)
    {
        Console.WriteLine($"[NetworkDiscoveryService] No UPnP gateway; port {port} not mapped");
        return false;
    }

    public bool TryUnmapUpnpPort(int port) => false;
}
