namespace TelreLia.Io.Media;

/// <summary>
/// Capture URLs of an interactive's displays on the show server, for the interactives listing.
/// </summary>
public static class InteractiveCaptureUrlBuilder
{
    /// <summary>One display of an interactive as the show server describes it.</summary>
    public sealed record InteractiveDisplayDto(
        string SystemId,
        string DisplayId,
        string? Key,
        bool KeyRequired,
        string? Url,
        string? Path);

    /// <summary>The absolute capture URL of <paramref name="dto"/> under <paramref name="baseUrl"/>.</summary>
    public static string FromDto(string baseUrl, InteractiveDisplayDto dto)
        => throw new NotSupportedException("Interactive capture URLs are not implemented yet (issue 11)");

    /// <summary>The server path of a display when the show server gives none.</summary>
    public static string DisplayPath(string systemId, string displayId)
        => throw new NotSupportedException("Interactive capture URLs are not implemented yet (issue 11)");
}
