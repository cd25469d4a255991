using System.Collections.Concurrent;

namespace TelreLia.MediaNode.AirPlay;

/// <summary>One AirPlay receiver seen on the LAN via mDNS.</summary>
/// <param name="InstanceName">
/// mDNS SRV instance label (e.g. the screen name on UxPlay). Used by the
/// picker when the <c>fn</c> TXT is missing so auto-select can still match.
/// </param>
public sealed record AirPlayDevice(
    string Name,
    string Host,
    int Port,
    string Service,
    bool Audio,
    bool VideoAdvertised,
    string InstanceName = "");
