namespace TelreLia.Core.Intercom;

/// <summary>
/// Identities of participants that only loop this node's own media back into a room, which a
/// subscriber must not demand.
/// </summary>
public static class IntercomSourceShare
{
    /// <summary>Whether <paramref name="identity"/> is such a loop participant.</summary>
    public static bool IsLoopIdentity(string? identity)
        => throw new NotSupportedException("Intercom loop identities are not implemented yet (issue 11)");
}
