/*
 * Turns a target string typed by the user into a CastDevice without any network lookup, accepting
 * either "host:port" or a bare host on the default Cast port. Both forms must pass LooksLikeHost,
 * which accepts IP literals or dotted names of letters, digits and hyphens.
 */
namespace TelreLia.MediaNode.Cast;

public static class CastTargetParser
{
    /// <summary>Parse <c>Host:Port</c> or a bare hostname (Chromecast default 8009).</summary>
    public static bool TryParse(string? spec, out CastDevice target)
    {
        // On failure the caller still gets this placeholder device, never null.
        target = new CastDevice("", "", CastDiscovery.DefaultPort, "", "", true, true);

        if (string.IsNullOrWhiteSpace(spec)) return false;
        spec = spec.Trim();

        int colon = spec.LastIndexOf(':');
        if (colon > 0 && colon < spec.Length - 1 &&
            int.TryParse(spec[(colon + 1)..], out int port) &&
            port is > 0 and < 65536 &&
            spec[..colon].IndexOf(':') < 0) // not an IPv6 literal
        {
            string host = spec[..colon];
            if (LooksLikeHost(host))
            {
                target = new CastDevice(
                    Name: spec,
                    Host: host,
                    Port: port,
                    Id: "",
                    Model: "",
                    Audio: true,
                    Video: true);
                return true;
            }
        }

        // Example: "tv.local" becomes host "tv.local" on port 8009, while "living room" fails; a
        // bare IPv6 literal also lands here.
        if (LooksLikeHost(spec) && spec.IndexOf(' ') < 0)
        {
            target = new CastDevice(
                Name: spec,
                Host: spec,
                Port: CastDiscovery.DefaultPort,
                Id: "",
                Model: "",
                Audio: true,
                Video: true);
            return true;
        }

        return false;
    }

    private static bool LooksLikeHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        if (System.Net.IPAddress.TryParse(host, out _)) return true;
        // A single-label name without a dot, such as "chromecast", is rejected.
        return host.Contains('.') && host.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '.');
    }
}
