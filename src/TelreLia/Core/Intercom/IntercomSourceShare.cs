namespace TelreLia.Core.Intercom;

/// <summary>
/// Identities of participants that only loop this node's own media back into a room, which a
/// subscriber must not demand.
/// </summary>
public static class IntercomSourceShare
{
    /// <summary>Identity prefix of an intercom participant that shares a source back into a room.</summary>
    public const string LoopPrefix = "intercom-share:";

    /// <summary>Whether <paramref name="identity"/> is such a loop participant.</summary>
    public static bool IsLoopIdentity(string? identity)
        => identity is not null && identity.TrimStart().StartsWith(LoopPrefix, StringComparison.OrdinalIgnoreCase);
}
