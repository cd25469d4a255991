namespace TelreLia.MediaNode.AirPlay;

using System.Globalization;
using System.Net;

/// <summary>Parse an AirPlay target spec (`host:port`, `[IPv6]:port` or an IP literal). Bare names are not resolved here.</summary>
public static class AirPlayTargetParser
{
    /// <summary>
    /// Returns false for empty input, a bracket spec with an invalid IPv6, an empty host, or
    /// anything else unparseable. Bracketed and bare IP forms default to port 5000.
    /// </summary>
    public static bool TryParse(string spec, out AirPlayTarget target)
    {
        target = default;
        if (string.IsNullOrWhiteSpace(spec))
            return false;
        spec = spec.Trim();

        // [IPv6]:port
        if (spec.StartsWith('[') && spec.Contains(']'))
        {
            var close = spec.IndexOf(']');
            var v6 = spec[1..close];
            // An invalid or out-of-range port after "]:" silently keeps 5000 instead of failing.
            var port = 5000;
            if (close + 1 < spec.Length && spec[close + 1] == ':')
            {
                var portText = spec[(close + 2)..];
                if (int.TryParse(portText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) && p is > 0 and < 65536)
                    port = p;
            }

            // target is assigned even when false is returned, so callers must check the result.
            target = new AirPlayTarget(v6, port, spec);
            return IPAddress.TryParse(v6, out _);
        }

        // host:port (exactly one colon, so bare IPv6 literals fall through)
        var colon = spec.LastIndexOf(':');
        // Requiring one colon keeps a bare IPv6 literal such as "::1" from being split as
        // host:port. The host part is not validated and may be any name.
        if (colon > 0 && int.TryParse(spec[(colon + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var hostPort) &&
            hostPort > 0 && hostPort < 65536 && spec.IndexOf(':') == colon)
        {
            var hostPart = spec[..colon].Trim();
            if (hostPart.Length == 0)
                return false;
            target = new AirPlayTarget(hostPart, hostPort, spec);
            return true;
        }

        if (IPAddress.TryParse(spec, out _))
        {
            target = new AirPlayTarget(spec, 5000, spec);
            return true;
        }

        return false;
    }
}

/// <param name="Host">Host name or IP literal.</param>
/// <param name="Port">RTSP port of the receiver.</param>
/// <param name="DisplayName">The spec as given.</param>
public readonly record struct AirPlayTarget(string Host, int Port, string DisplayName);
