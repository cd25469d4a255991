namespace TelreLia.MediaNode.Host;

/// <summary>
/// Recognises a control-plane bind that failed because another process holds the address, and
/// words the message shown for it. Compile-only for now: completed by issue 3.
/// </summary>
public static class ListenConflict
{
    /// <summary>True when <paramref name="ex"/> or an exception inside it is an address-in-use failure.</summary>
    public static bool IsAddressInUse(Exception ex) =>
        throw new NotSupportedException("ListenConflict.IsAddressInUse is completed by issue 3 (control planes).");

    /// <summary>User-facing text for an HTTP listen address that is already taken.</summary>
    public static string HttpMessage(string url) =>
        throw new NotSupportedException("ListenConflict.HttpMessage is completed by issue 3 (control planes).");
}
