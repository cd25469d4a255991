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
    {
        ArgumentNullException.ThrowIfNull(dto);
        // The display's own URL wins, then its path, then the server's default display path.
        var target = !string.IsNullOrWhiteSpace(dto.Url) ? dto.Url!.Trim()
            : !string.IsNullOrWhiteSpace(dto.Path) ? dto.Path!.Trim()
            : DisplayPath(dto.SystemId, dto.DisplayId);
        var url = Uri.TryCreate(target, UriKind.Absolute, out var abs) && (abs.Scheme == Uri.UriSchemeHttp || abs.Scheme == Uri.UriSchemeHttps)
            ? target
            : (baseUrl ?? "").TrimEnd('/') + "/" + target.TrimStart('/');
        // A key is only appended when the interactive asks for one and the URL does not carry it.
        if (dto.KeyRequired && !string.IsNullOrWhiteSpace(dto.Key) && !url.Contains("key=", StringComparison.Ordinal))
            url += (url.Contains('?') ? "&" : "?") + "key=" + Uri.EscapeDataString(dto.Key!);
        return url;
    }

    /// <summary>The server path of a display when the show server gives none.</summary>
    public static string DisplayPath(string systemId, string displayId)
        => $"/interactives/{Uri.EscapeDataString(systemId ?? "")}/displays/{Uri.EscapeDataString(displayId ?? "")}";
}
