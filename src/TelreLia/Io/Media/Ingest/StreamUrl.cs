namespace TelreLia.Io.Media.Ingest;

/// <summary>
/// Rewrites stream URLs before they go to ffmpeg: SRT mode and credentials.
/// Compile-only for now: completed by issue 4.
/// </summary>
public static class StreamUrl
{
    private const string Pending = "StreamUrl is not written yet (issue 4)";

    /// <summary>True for an <c>srt://</c> URL.</summary>
    public static bool IsSrt(string url) => throw new NotSupportedException(Pending);

    /// <summary>Sets the SRT <c>mode=</c> query ("listener" or "caller"), replacing any mode already there.</summary>
    public static string WithSrtMode(string url, string mode) => throw new NotSupportedException(Pending);

    /// <summary>Adds the credentials to the URL; unchanged when both are empty.</summary>
    public static string WithCredentials(string url, string? username, string? password) =>
        throw new NotSupportedException(Pending);
}
