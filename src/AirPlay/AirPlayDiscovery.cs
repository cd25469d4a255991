namespace TelreLia.MediaNode.AirPlay;
using System.Net.Sockets;
using System.Text;
using Makaretu.Dns;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

/// <summary>
/// Browses the local network with mDNS/DNS-SD for RAOP and AirPlay receivers and parses
/// user-supplied receiver names and addresses against the results.
/// </summary>
public static class AirPlayDiscovery
{
    /// <summary>
    /// Listens for the whole timeout (2 s when zero or negative) and returns whatever answered,
    /// sorted by name. A discovery failure yields a partial or empty list rather than an exception,
    /// and cancellation ends the wait early without throwing.
    /// </summary>
    public static async Task<IReadOnlyList<AirPlayDevice>> BrowseAsync(
        TimeSpan timeout,
        ILogger? logger = null,
        CancellationToken ct = default)
    {
        
        var log = logger ?? NullLogger.Instance;
        // The handler can run on library threads while the delay is pending, so the map must
        // tolerate concurrent writers.
        var found = new System.Collections.Concurrent.ConcurrentDictionary<string, AirPlayDevice>(
            StringComparer.OrdinalIgnoreCase);

        using var mdns = new MulticastService();
        using var sd = new ServiceDiscovery(mdns);
        sd.ServiceInstanceDiscovered += (_, e) =>
        {
            try
            {
                var instance = e.ServiceInstanceName.ToString();
                // Instances of any other service type are ignored.
                var service = Classify(instance);
                if (service is null)
                    return;
                
                var records = e.Message.Answers
                    .Concat(e.Message.AdditionalRecords).ToArray();
                // Only IPv4 A records count, so a receiver that answers with AAAA only is skipped.
                var address = records.OfType<ARecord>()
                    .Select(r => r.Address)
                    .FirstOrDefault(b => b.AddressFamily == AddressFamily.InterNetwork);
                if (address is null)
                    return; // need IPv4 endpoint
                
                var srv = records.OfType<SRVRecord>().FirstOrDefault();
                int port = srv?.Port ?? 0;
                // fall back on the well-known ports
                if (port <= 0) port = service == "airplay" ? 7000 : 5000;
                
                var name = FriendlyName(instance);
                // The key is the friendly name, so the RAOP and AirPlay answers of one receiver
                // ("MAC@Apple TV" and "Apple TV") merge into one entry. Two distinct receivers
                // sharing a name also collapse into one.
                var device = new AirPlayDevice(name, address.ToString(), port, service, 
                    true, service == "airplay", instance);
                // Duplicate answers are resolved by Prefer instead of last-write-wins.
                found.AddOrUpdate(name, device, (_, existing) => Prefer(existing, device));
                
            }
            catch (Exception ex)
            {
                // One malformed answer must not stop the browse, so it is logged and skipped.
                log.LogDebug(ex, "AirPlay mDNS record ignored");
            }
        };

        try
        {
            // Handlers are attached before Start so answers to the first queries are not missed.
            mdns.Start();
            // Query both — AirPlay-2 devices answer the _airplay tuple; RAOP-only
            // devices answer _raop.
            sd.QueryServiceInstances("_raop._tcp");
            sd.QueryServiceInstances("_airplay._tcp");
            
            // The queries are fire-and-forget. Results arrive only while this delay runs, so the
            // timeout is the whole collection window.
            await Task.Delay(timeout <= TimeSpan.Zero ? TimeSpan.FromSeconds(2) : timeout, ct)
                    .ConfigureAwait(false);
            
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Multicast can be unavailable (VPN, interface churn); a failed
            // browse is simply an empty catalogue, never a crash.
            log.LogWarning(ex, "AirPlay mDNS discovery failed (multicast may be unavailable)");
        }
        finally
        {
            // Stop can throw if Start never succeeded. Results are still returned.
            try { mdns.Stop(); }
            catch { }
        }

        return found.Values.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Resolve a user-supplied <paramref name="query"/> (bare name, `host:port`, or IPv4)
    /// against a discovered catalogue. Matching is case-insensitive and tolerant of the
    /// DNS-SD escaping (a space is `\032` inside an instance name).
    /// </summary>
    public static AirPlayDevice? Find(IReadOnlyList<AirPlayDevice> devices, string query)
    {
        
        // Returns the first device matching, in priority order: exact name, instance name or
        // label, then "host:port" or bare host, then a name containing the query. Returns null
        // when nothing matches.
        if (string.IsNullOrWhiteSpace(query) || devices.Count == 0)
            return null;
        query = query.Trim();

        // Lets a pasted escaped instance name such as "Apple\032TV._airplay._tcp.local" match the
        // friendly "Apple TV".
        var pretty = UnescapeDnsSdName(InstanceLabel(query));
        var byName = devices.FirstOrDefault(d => NameMatches(d, query)
                                               || NameMatches(d, pretty)
                                               || $"{d.Host}:{d.Port}".Equals(query, StringComparison.OrdinalIgnoreCase)
                                               || d.Host.Equals(query, StringComparison.OrdinalIgnoreCase));
        if (byName is not null)
            return byName;

        // Substring fallback: "tv" can match "Apple TV". The first device in list order wins when
        // several contain it.
        return devices.FirstOrDefault(d => d.Name.Contains(pretty, StringComparison.OrdinalIgnoreCase));
    }
    
    /// <summary>
    /// Human name from a DNS-SD service-instance DNS name:
    ///   "9702CA2718C7@Apple-TV._raop._tcp.local"  ->  "Apple-TV"
    ///   "Apple\032TV._airplay._tcp.local"          ->  "Apple TV"
    /// </summary>
    internal static string FriendlyName(string instanceName)
        => UnescapeDnsSdName(InstanceLabel(instanceName));
    
    /// <summary>
    /// Strip the first DNS label and the RAOP "hexmac@" prefix, leaving the raw
    /// escaped instance label (still containing any `\DDD` escapes).
    /// </summary>
    internal static string InstanceLabel(string instanceName)
    {
        if (string.IsNullOrEmpty(instanceName))
            return instanceName;
        // Only the first label is kept; the service and domain labels are dropped. A dot escaped
        // as "\." inside the instance label would be split here too.
        var label = instanceName.Split('.', 2)[0];
        var at = label.IndexOf('@');
        // A trailing "@" (nothing after it) keeps the whole label rather than returning empty.
        return at >= 0 && at < label.Length - 1 ? label[(at + 1)..] : label;
    }

    /// <summary>
    /// Unescape RFC 6763 &amp; RFC 1035 master-file decimal escapes.
    /// <code>\\&lt;decimal&gt;</code> means either the 3-digit byte value or, when that
    /// would exceed 255, a 4-digit Unicode code point.
    /// </summary>
    internal static string UnescapeDnsSdName(string value)
    {
        // Fast path: with no backslash there is nothing to unescape.
        if (string.IsNullOrEmpty(value) || value.IndexOf('\\') < 0)
            return value;

        var text = new StringBuilder(value.Length);
        // ASCII and escaped bytes are collected here so multi-byte UTF-8 sequences written as
        // several \DDD escapes decode together. They must be flushed before any directly appended
        // char to keep order.
        var bytes = new List<byte>(value.Length);

        void FlushBytes()
        {
            if (bytes.Count == 0)
                return;
            text.Append(Encoding.UTF8.GetString(bytes.ToArray()));
            bytes.Clear();
        }

        // Only ASCII joins the byte run. Higher code points are appended as text after a flush, so
        // they do not interleave wrongly with pending bytes.
        void AppendCodePoint(int codePoint)
        {
            if (codePoint <= 0x7F)
            {
                bytes.Add((byte)codePoint);
                return;
            }
            FlushBytes();
            text.Append(char.ConvertFromUtf32(codePoint));
        }

        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            if (c != '\\')
            {
                if (c <= 0x7F)
                    bytes.Add((byte)c);
                else
                {
                    FlushBytes();
                    text.Append(c);
                }
                continue;
            }

            // RFC 6763 §4.3.2 / RFC 1035 — 3-digit is a raw byte 000–255.
            if (i + 3 < value.Length &&
                IsDecimalDigit(value[i + 1]) &&
                IsDecimalDigit(value[i + 2]) &&
                IsDecimalDigit(value[i + 3]))
            {
                var b = (value[i + 1] - '0') * 100 +
                        (value[i + 2] - '0') * 10 +
                        (value[i + 3] - '0');
                // Digits over 255, e.g. "\300", are not a byte, so the 4-digit form is tried next.
                if (b <= 255)
                {
                    bytes.Add((byte)b);
                    i += 3;
                    continue;
                }
            }

            // 4-digit is a Unicode code point in decimal (e.g. \9835 → ♫).
            // Reject surrogates and values > U+10FFFF so unknown escapes keep
            // their literal-strip behaviour.
            if (i + 4 < value.Length &&
                IsDecimalDigit(value[i + 1]) &&
                IsDecimalDigit(value[i + 2]) &&
                IsDecimalDigit(value[i + 3]) &&
                IsDecimalDigit(value[i + 4]))
            {
                int cp = (value[i + 1] - '0') * 1000 +
                         (value[i + 2] - '0') * 100 +
                         (value[i + 3] - '0') * 10 +
                         (value[i + 4] - '0');
                // Zero is excluded as well as surrogates. A 4-digit value is at most 9999, so the
                // upper bound never trims anything.
                if (cp is > 0 and <= 0x10FFFF && (cp < 0xD800 || cp > 0xDFFF))
                {
                    AppendCodePoint(cp);
                    i += 4;
                    continue;
                }
            }

            // Unknown escape — drop the backslash and treat the next char as its
            // own rune.
            if (i + 1 < value.Length)
            {
                var next = value[i + 1];
                if (next <= 0x7F)
                    bytes.Add((byte)next);
                else
                {
                    FlushBytes();
                    text.Append(next);
                }
                i++;
            }
            else
            {
                // Trailing lone backslash — keep it literal.
                bytes.Add((byte)'\\');
            }
        }

        FlushBytes();
        return text.ToString();
    }

    private static bool NameMatches(AirPlayDevice device, string query)
        => device.Name.Equals(query, StringComparison.OrdinalIgnoreCase) ||
           device.InstanceName.Equals(query, StringComparison.OrdinalIgnoreCase) ||
           InstanceLabel(device.InstanceName).Equals(query, StringComparison.OrdinalIgnoreCase);

    private static bool IsDecimalDigit(char c) => c is >= '0' and <= '9';

    /// <summary>
    /// Matching is by substring of the full instance name, and RAOP is checked first.
    /// </summary>
    private static string? Classify(string instanceName)
    {
        if (instanceName.Contains("_raop._tcp", StringComparison.OrdinalIgnoreCase))
            return "raop";
        if (instanceName.Contains("_airplay._tcp", StringComparison.OrdinalIgnoreCase))
            return "airplay";
        return null;
    }

    /// <summary>
    /// When both services are answered for one receiver, keep the RAOP record;
    /// otherwise take the newer record unless it carries no port.
    /// </summary>
    private static AirPlayDevice Prefer(AirPlayDevice existing, AirPlayDevice newer)
    {
        // RAOP wins over AirPlay for the same name regardless of arrival order. Between records of
        // the same service the later one wins unless its port is zero.
        if (existing.Service == "raop" && newer.Service != "raop")
            return existing;
        if (newer.Service == "raop" && existing.Service != "raop")
            return newer;
        
        return newer.Port > 0 ? newer : existing;
    }
}
