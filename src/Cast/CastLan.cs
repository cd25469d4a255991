/*
 * Picks the host address to advertise to LAN clients. An environment override wins if set;
 * otherwise it takes the first IPv4 address on an up, non-loopback interface that is not
 * link-local, and falls back to 127.0.0.1.
 */
namespace TelreLia.MediaNode.Cast;

public static class CastLan
{
    public static string? FirstUnicastIpv4()
    {
        // Interfaces are checked in the order the OS reports them, so that order decides which
        // address counts as first.
        foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
            foreach (var ua in nic.GetIPProperties().UnicastAddresses)
            {
                if (ua.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                if (System.Net.IPAddress.IsLoopback(ua.Address)) continue;
                var bytes = ua.Address.GetAddressBytes();
                // 169.254.x.x is the self-assigned link-local range, so it is skipped.
                if (bytes.Length == 4 && bytes[0] == 169 && bytes[1] == 254) continue;
                return ua.Address.ToString();
            }
        }
        return null;
    }

    /// <summary>Names the address to advertise instead of the first LAN address, e.g. 127.0.0.1 for tests.</summary>
    public const string HostEnv = "EVLAVEL_CAST_HOST";

    public static string AdvertisedHost()
    {
        if (Environment.GetEnvironmentVariable(HostEnv) is { Length: > 0 } configured)
            return configured.Trim();
        return FirstUnicastIpv4() ?? System.Net.IPAddress.Loopback.ToString();
    }
}
