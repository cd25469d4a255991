namespace TelreLia.Core.Intercom;

/// <summary>
/// Decides whether a room's disconnect or state event is a real drop: events seen before
/// MarkConnected (during the handshake) are not.
/// </summary>
public sealed class LiveKitConnectDropLatch
{
    private int _armed;

    /// <summary>Arms the latch once the room has joined.</summary>
    public void MarkConnected() => Interlocked.Exchange(ref _armed, 1);

    /// <summary>
    /// Whether the event counts as a drop; <paramref name="fromDisconnected"/> is true for hard
    /// disconnects and false for soft states such as reconnecting.
    /// </summary>
    public bool IsDrop(bool fromDisconnected)
    {
        // Soft states never disarm, so a later hard disconnect still counts; a drop disarms the
        // latch, so the Disconnected and ConnDisconnected pair of one drop reports it once.
        if (!fromDisconnected)
            return false;
        return Interlocked.Exchange(ref _armed, 0) == 1;
    }
}
