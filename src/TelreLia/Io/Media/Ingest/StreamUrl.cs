namespace TelreLia.Io.Media.Ingest;

/// <summary>Rewrites stream URLs before they go to ffmpeg: SRT mode and credentials.</summary>
public static class StreamUrl
{
    /// <summary>The lower-case scheme before <c>://</c>, or "" for a path with none.</summary>
    public static string Scheme(string url)
    {
        var colon = url.IndexOf("://", StringComparison.Ordinal);
        return colon < 0 ? "" : url[..colon].Trim().ToLowerInvariant();
    }

    /// <summary>True for an <c>srt://</c> URL.</summary>
    public static bool IsSrt(string url) => url.TrimStart().StartsWith("srt://", StringComparison.OrdinalIgnoreCase);

    /// <summary>Sets the SRT <c>mode=</c> query ("listener" or "caller"), replacing any mode already there.</summary>
    public static string WithSrtMode(string url, string mode) => WithQuery(url, "mode", mode);

    /// <summary>
    /// Adds the credentials to the URL; unchanged when both are empty. SRT reads them from the
    /// query (password → passphrase, username → streamid); other schemes get escaped userinfo.
    /// </summary>
    public static string WithCredentials(string url, string? username, string? password)
    {
        if (string.IsNullOrEmpty(username) && string.IsNullOrEmpty(password))
            return url;
        if (IsSrt(url))
        {
            if (!string.IsNullOrEmpty(username))
                url = WithQuery(url, "streamid", username);
            if (!string.IsNullOrEmpty(password))
                url = WithQuery(url, "passphrase", password);
            return url;
        }
        var sep = url.IndexOf("://", StringComparison.Ordinal);
        if (sep < 0)
            return url;
        var hostStart = sep + 3;
        var rest = url[hostStart..];
        // Userinfo already in the URL wins over the definition's credentials.
        var authorityEnd = rest.IndexOfAny(['/', '?', '#']);
        if ((authorityEnd < 0 ? rest : rest[..authorityEnd]).Contains('@'))
            return url;
        var info = Uri.EscapeDataString(username ?? "");
        if (!string.IsNullOrEmpty(password))
            info += ":" + Uri.EscapeDataString(password);
        return url[..hostStart] + info + "@" + rest;
    }

    /// <summary>Sets one query parameter, replacing an existing one of the same name.</summary>
    private static string WithQuery(string url, string key, string value)
    {
        url = url.Trim();
        var fragment = "";
        var hash = url.IndexOf('#');
        if (hash >= 0)
        {
            fragment = url[hash..];
            url = url[..hash];
        }
        var q = url.IndexOf('?');
        var basePart = q < 0 ? url : url[..q];
        var parts = q < 0 ? [] : url[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries).ToList();
        parts.RemoveAll(p => p.Split('=', 2)[0].Equals(key, StringComparison.OrdinalIgnoreCase));
        parts.Add(key + "=" + Uri.EscapeDataString(value));
        return basePart + "?" + string.Join('&', parts) + fragment;
    }
}
