namespace TelreLia.Core.Intercom;

/// <summary>
/// Decides whether a room's disconnect or state event is a real drop: events seen before
/// MarkConnected (during the handshake) are not.
/// </summary>
public sealed class LiveKitConnectDropLatch
{
    /// <summary>Arms the latch once the room has joined.</summary>
    public void MarkConnected()
        => throw new NotSupportedException("The LiveKit drop latch is not implemented yet (issue 11)");

    /// <summary>
    /// Whether the event counts as a drop; <paramref name="fromDisconnected"/> is true for hard
    /// disconnects and false for soft states such as reconnecting.
    /// </summary>
    public bool IsDrop(bool fromDisconnected)
        => throw new NotSupportedException("The LiveKit drop latch is not implemented yet (issue 11)");
}
