/*
 * Turns an exception from starting a WebRTC output into short operator text, or into null when the
 * caller itself cancelled. The checks run in order: cancellation, timeout, empty message, the
 * not-connected case, room-join markers, then length. So a long message that contains rtcUrl still
 * gets the room-join text.
 */
namespace TelreLia.MediaNode.Rtc;

/// Maps internal exceptions to operator-facing toast text (machine messages stay in logs).
public static class OperatorFault
{
    /// <summary>
    /// Also matches exceptions whose text reports a canceled operation in either spelling, even
    /// when they are not OperationCanceledException.
    /// </summary>
    public static bool IsCanceled(Exception ex) =>
        ex is OperationCanceledException
        || (ex.Message?.Contains("operation was canceled", StringComparison.OrdinalIgnoreCase) ?? false)
        || (ex.Message?.Contains("operation was cancelled", StringComparison.OrdinalIgnoreCase) ?? false);

    public static string? From(Exception ex, bool canceledByCaller)
    {
        if (IsCanceled(ex))
            return canceledByCaller ? null : "WebRTC start was interrupted.";
        if (ex is TimeoutException)
            return "Could not reach LiveKit in time.";
        var m = (ex.Message ?? "").Trim();
        if (m.Length == 0)
            return "WebRTC output failed to start.";
        if (m.Contains("ShowServer is not connected", StringComparison.OrdinalIgnoreCase))
            return "ShowServer is not connected.";
        if (m.Contains("LiveKit", StringComparison.OrdinalIgnoreCase)
            || m.Contains("rtcUrl", StringComparison.OrdinalIgnoreCase)
            || m.Contains("rtcToken", StringComparison.OrdinalIgnoreCase))
            return "Could not join the ShowServer WebRTC room.";
        // Messages longer than 160 characters get the generic text; shorter ones are shown as they
        // are.
        if (m.Length > 160)
            return "WebRTC output failed to start.";
        return m;
    }
}
