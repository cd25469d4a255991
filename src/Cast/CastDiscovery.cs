/*
 * Finds Cast receivers on the local network by mDNS and resolves a user-supplied name, host or id
 * against the results. BrowseAsync hooks a handler onto service-instance announcements, sends one
 * query, then waits out the timeout while the handler turns each reply's A, SRV and TXT records
 * into a CastDevice held in a shared concurrent map. TXT pairs are read by ReadTxt, and
 * audio/video support comes from ParseCapabilities and LooksLikeDisplay. Find matches exactly
 * across several device fields before falling back to a substring match, and ReceiverTxt builds
 * the TXT set a receiver would advertise, in the same "ca" format that ParseCapabilities reads.
 */
using System.Collections.Concurrent;
using System.Net;
using Makaretu.Dns;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TelreLia.MediaNode.Cast;

/// <summary>One Cast-capable receiver found via mDNS (<c>_googlecast._tcp.local</c>).</summary>
public sealed record CastDevice(
    string Name,
    string Host,
    int Port,
    string Id,
    string Model,
    bool Audio,
    bool Video,
    string InstanceName = "");

/// <summary>
/// Discovers Google Cast receivers on the local network — the same
/// <c>_googlecast._tcp.local</c> query browsers and Chromecasts use. Like
/// <see cref="AirPlay.AirPlayDiscovery"/>, this is a LAN-multicast tool that needs no running
/// server.
/// </summary>
public static class CastDiscovery
{
    public const string ServiceType = "_googlecast._tcp";
    public const int DefaultPort = 8009;

    public static async Task<IReadOnlyList<CastDevice>> BrowseAsync(
        TimeSpan timeout, ILogger? logger = null, CancellationToken ct = default)
    {
        var log = logger ?? NullLogger.Instance;
        // Keyed case-insensitively by device id, or by a name/address key when the id is missing,
        // so repeated announcements from one receiver collapse to one entry; the concurrent map
        // keeps callbacks that may overlap from corrupting it.
        var found = new ConcurrentDictionary<string, CastDevice>(StringComparer.OrdinalIgnoreCase);

        using var mdns = new MulticastService();
        using var sd = new ServiceDiscovery(mdns);
        // The handler is attached before Start so replies to the query below are not missed; any
        // exception inside it only skips that one record.
        sd.ServiceInstanceDiscovered += (_, e) =>
        {
            try
            {
                string name = e.ServiceInstanceName.ToString();
                if (!name.Contains(ServiceType, StringComparison.OrdinalIgnoreCase)) return;

                var msg = e.Message;
                var records = msg.Answers.Concat(msg.AdditionalRecords).ToArray();

                // Only the first IPv4 address is used; an announcement that carries only IPv6
                // addresses is dropped.
                IPAddress? address = records.OfType<ARecord>().Select(r => r.Address)
                    .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                if (address == null) return;

                // An SRV record with a positive port wins; otherwise the standard Cast port is
                // assumed.
                int port = records.OfType<SRVRecord>().FirstOrDefault() is { Port: > 0 } srv
                    ? srv.Port : DefaultPort;

                // TXT: id=<device id> md=<model> fn=<friendly name> ca=<caps>
                var txt = ReadTxt(records);
                string id = Txt(txt, "id");
                string model = Txt(txt, "md");
                string friendlyName = Txt(txt, "fn");
                // The display name falls back from the TXT "fn" value to the unescaped instance
                // label, then to the IP address.
                string display = string.IsNullOrWhiteSpace(friendlyName)
                    ? AirPlay.AirPlayDiscovery.UnescapeDnsSdName(AirPlay.AirPlayDiscovery.InstanceLabel(name))
                    : AirPlay.AirPlayDiscovery.UnescapeDnsSdName(friendlyName);
                if (string.IsNullOrWhiteSpace(display)) display = address.ToString();

                var caps = ParseCapabilities(Txt(txt, "ca"));
                // Video is set if the capability bits say so or the model does not look
                // audio-only, so an empty model counts as video.
                bool video = caps.video || LooksLikeDisplay(model);

                var device = new CastDevice(
                    Name: display,
                    Host: address.ToString(),
                    Port: port,
                    Id: id,
                    Model: model,
                    Audio: true,          // every Cast receiver accepts an audio stream
                    Video: video,
                    InstanceName: name);

                string key = string.IsNullOrWhiteSpace(id)
                    ? $"{display}|{address}:{port}"
                    : id;

                // A later announcement for the same key replaces the stored device, since its port
                // is always positive here.
                found.AddOrUpdate(key, device,
                    (_, existing) => device.Port > 0 ? device : existing);
            }
            catch (Exception ex)
            {
                log.LogDebug(ex, "Cast mDNS record ignored");
            }
        };

        try
        {
            mdns.Start();
            sd.QueryServiceInstances(ServiceType);

            // A non-positive timeout becomes two seconds; results keep arriving through the
            // handler until this delay ends.
            await Task.Delay(timeout <= TimeSpan.Zero ? TimeSpan.FromSeconds(2) : timeout, ct)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // normal
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Cast mDNS discovery failed (multicast may be unavailable)");
        }
        finally
        {
            // Stopping in finally ends listening before the result is built, whether the wait
            // finished, was cancelled or failed.
            try { mdns.Stop(); } catch { /* ignore */ }
        }

        return found.Values.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// <paramref name="query"/> matches a discovered receiver's advertised name or its host:port.
    /// </summary>
    public static CastDevice? Find(IReadOnlyList<CastDevice> devices, string query)
    {
        if (string.IsNullOrWhiteSpace(query) || devices.Count == 0) return null;
        query = query.Trim();
        // Also tries the unescaped instance label, so a full mDNS instance name in the query can
        // match the display name.
        string pretty = AirPlay.AirPlayDiscovery.UnescapeDnsSdName(AirPlay.AirPlayDiscovery.InstanceLabel(query));

        return devices.FirstOrDefault(d =>
                   NameMatches(d, query) || NameMatches(d, pretty)
                   || $"{d.Host}:{d.Port}".Equals(query, StringComparison.OrdinalIgnoreCase)
                   || d.Host.Equals(query, StringComparison.OrdinalIgnoreCase)
                   || d.Id.Equals(query, StringComparison.OrdinalIgnoreCase))
               ?? devices.FirstOrDefault(d => d.Name.Contains(pretty, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>TXT values a Cast receiver advertises for itself.</summary>
    public static Dictionary<string, string> ReceiverTxt(string friendlyName, string deviceId, bool video = true)
    {
        // Under ParseCapabilities, 4101 has bits 1 and 4 set and reads as audio plus video, while
        // 4 reads as audio only.
        string caps = video ? "4101" : "4";
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["id"] = deviceId,
            ["ve"] = "05",
            ["md"] = video ? "Chromecast" : "Chromecast Audio",
            ["ic"] = "/setup/icon.png",
            ["fn"] = friendlyName,
            ["ca"] = caps,
            ["st"] = "0",
            ["bs"] = deviceId.Length >= 8 ? deviceId[..8] : "00000000",
            ["rs"] = "",
        };
    }

    private static bool NameMatches(CastDevice device, string query) =>
        device.Name.Equals(query, StringComparison.OrdinalIgnoreCase)
        || device.InstanceName.Equals(query, StringComparison.OrdinalIgnoreCase)
        || AirPlay.AirPlayDiscovery.InstanceLabel(device.InstanceName)
            .Equals(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Merges the TXT records from all given records into one case-insensitive map; a repeated key
    /// keeps the last value seen.
    /// </summary>
    private static Dictionary<string, string> ReadTxt(IEnumerable<ResourceRecord> records)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (TXTRecord txt in records.OfType<TXTRecord>())
        {
            IEnumerable<string> strings;
            try { strings = txt.Strings ?? new List<string>(); }
            catch { continue; }

            foreach (string s in strings)
            {
                if (string.IsNullOrEmpty(s)) continue;
                int eq = s.IndexOf('=');
                // Splits on the first '=', so values may contain '='; entries without a key before
                // '=' are skipped.
                if (eq <= 0) continue;
                map[s[..eq]] = s[(eq + 1)..];
            }
        }

        return map;
    }

    private static string Txt(Dictionary<string, string> map, string key) =>
        map.TryGetValue(key, out string? v) ? v : "";

    /// <summary>
    /// <c>ca</c> is a capability bitmask: 1=video_out, 4=audio_out.
    /// A value that cannot be parsed means a standard video receiver.
    /// </summary>
    private static (bool audio, bool video) ParseCapabilities(string ca)
    {
        // Example: "5" gives audio and video, "1" video only, "0" audio only, and "abc" both.
        if (!int.TryParse(ca, out int caps)) return (true, true);
        bool video = (caps & 1) != 0;
        bool audio = (caps & 4) != 0 || caps == 0;
        return (audio, video);
    }

    private static bool LooksLikeDisplay(string model)
    {
        if (string.IsNullOrWhiteSpace(model)) return true;
        // Nest/Google Home speakers are audio-only; everything else (Chromecast, Google TV, Android TV
        // box) in this ecosystem is treated as a video receiver.
        if (model.Contains("Audio", StringComparison.OrdinalIgnoreCase)) return false;
        // Example: model "Home Mini" is treated as audio-only and returns false.
        if (model.Contains("Mini", StringComparison.OrdinalIgnoreCase) &&
            model.Contains("Home", StringComparison.OrdinalIgnoreCase)) return false;
        if (model.Contains("Nest Mini", StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }
}
