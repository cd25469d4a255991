namespace TelreLia.MediaNode.ShowServer;

/// <summary>
/// Single backoff + watchdog contract for every reconnect lifecycle.
/// Pure logic: no I/O, no clocks.
/// </summary>
public static class ShowServerReconnect
{
    /// <summary>
    /// Reconnect backoff ladder in milliseconds. Capped at 30s.
    /// </summary>
    /// <remarks>
    /// 1 / 2 / 5 / 10 / 15 / 30 = six buckets covering a transient blip (1–2s) up to a
    /// long restart (15–30s). Anything beyond stays at 30s.
    /// </remarks>
    public static readonly int[] DelayMsSteps =
    {
        1000,
        2000,
        5000,
        10000,
        15000,
        30000,
    };

    /// <summary>
    /// Watchdog cadence.
    /// </summary>
    public static readonly TimeSpan WatchdogPeriod = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Banner copy shown while a reconnect is actively retrying.
    /// </summary>
    public const string ReconnectingMessage = "Reconnecting…";

    /// <summary>
    /// Banner copy shown once the connection is lost and not being recovered.
    /// </summary>
    public const string NotConnectedMessage = "ShowServer is not connected";

    /// <summary>
    /// Banner copy emitted when the LiveKit publisher disconnects.
    /// </summary>
    public const string LiveKitDroppedMessage = "LiveKit publisher disconnected — reconnecting…";

    /// <summary>
    /// Banner shown while FFmpeg is reconnecting.
    /// </summary>
    public const string FfmpegReconnectingMessage = "FFmpeg reconnecting…";

    /// <summary>
    /// Banner the WebRTC subscribe path surfaces while LiveKit is being
    /// retried.
    /// </summary>
    public const string WebRtcSubscribeReconnectingMessage = "WebRTC reconnecting…";

    /// <summary>
    /// Delay for the retry after a failed attempt. <c>attemptZeroBased = 0</c> is
    /// the delay <em>before</em> the first retry, and the value clamps to the last
    /// bucket once the ladder is exhausted.
    /// </summary>
    public static int DelayMs(int attemptZeroBased)
    {
        // A negative attempt count is treated as the first retry, so DelayMs(-3) returns 1000
        // rather than throwing on a negative index.
        if (attemptZeroBased < 0)
        {
            attemptZeroBased = 0;
        }

        if (attemptZeroBased < DelayMsSteps.Length)
        {
            return DelayMsSteps[attemptZeroBased];
        }

        // Past the ladder every attempt waits the cap: attempt 6 or 100 both give 30000 ms.
        // DelayMsSteps is a public mutable array, so the last element is read at call time, not
        // assumed to be 30000.
        return DelayMsSteps[^1];
    }

    /// <inheritdoc cref="DelayMs(int)" />
    public static TimeSpan Delay(int attemptZeroBased)
        => TimeSpan.FromMilliseconds(DelayMs(attemptZeroBased));

    /// <summary>
    /// Matches reconnect copy: any message containing <c>"reconnect"</c>, case-insensitive,
    /// is a reconnect marker.
    /// </summary>
    public static bool IsReconnectCopy(string? error)
    {
        // Null, empty and whitespace-only text never counts as a marker, which also keeps Contains
        // off a null string.
        if (string.IsNullOrWhiteSpace(error))
        {
            return false;
        }

        return error.Contains("reconnect", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches reconnecting, not-connected, login-expired and 401 / 403 copy.
    /// </summary>
    public static bool IsDisconnectMessage(string? error)
    {
        if (string.IsNullOrWhiteSpace(error))
        {
            return false;
        }

        // Trimming lets padded copy equal the banner constants exactly; the Contains checks below
        // would match either way.
        var trimmed = error.Trim();

        if (trimmed.Equals(ReconnectingMessage, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (trimmed.Equals(LiveKitDroppedMessage, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Already covers ReconnectingMessage, LiveKitDroppedMessage and the FFmpeg and WebRTC
        // banners, since each contains "reconnect"; the exact matches above only answer earlier.
        if (IsReconnectCopy(trimmed))
        {
            return true;
        }

        // Substring match, so wrapped text such as "Error: ShowServer is not connected (retry
        // later)" still counts as disconnected.
        if (trimmed.Contains(NotConnectedMessage, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (trimmed.Contains("login expired", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Only the phrasing "returned 401" or "returned 403" counts; a bare "401" or "HTTP 403"
        // returns false.
        if (trimmed.Contains("returned 401", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Contains("returned 403", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }
}
