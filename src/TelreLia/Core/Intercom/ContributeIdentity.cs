namespace TelreLia.Core.Intercom;

/// <summary>
/// Participant identities of this media node's contribute seats. Normalize must be idempotent: the
/// sink and the show-server session both normalize, and the graph compares identities ordinally.
/// </summary>
public static class ContributeIdentity
{
    /// <summary>A fresh identity for a contribute sink that was given none.</summary>
    public static string NewMediaNodeIdentity()
        => throw new NotSupportedException("Contribute identities are not implemented yet (issue 11)");

    /// <summary>The canonical form of <paramref name="identity"/> for the given media node.</summary>
    public static string Normalize(string? identity, string mediaNodeId)
        => throw new NotSupportedException("Contribute identities are not implemented yet (issue 11)");
}
