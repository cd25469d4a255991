namespace TelreLia.Core.Intercom;

/// <summary>
/// Participant identities of this media node's contribute seats. Normalize must be idempotent: the
/// sink and the show-server session both normalize, and the graph compares identities ordinally.
/// </summary>
public static class ContributeIdentity
{
    /// <summary>Every canonical contribute identity starts with this prefix.</summary>
    public const string Prefix = "medianode-";

    /// <summary>A fresh identity for a contribute sink that was given none.</summary>
    public static string NewMediaNodeIdentity() => $"{Prefix}{Guid.NewGuid():N}"[..(Prefix.Length + 12)];

    /// <summary>The canonical form of <paramref name="identity"/> for the given media node.</summary>
    public static string Normalize(string? identity, string mediaNodeId)
    {
        var trimmed = identity?.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return NewMediaNodeIdentity();
        // Characters a room identity cannot carry become dashes, so a display-like identity still
        // names one participant.
        var clean = new string(trimmed.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or ':' ? c : '-').ToArray());
        // An identity that already carries the prefix is left as it is; this keeps Normalize
        // idempotent, so a second pass (the session after the sink) changes nothing.
        return clean.StartsWith(Prefix, StringComparison.Ordinal) ? clean : $"{Prefix}{mediaNodeId}-{clean}";
    }
}
