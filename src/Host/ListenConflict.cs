using System.Net.Sockets;
using Microsoft.AspNetCore.Connections;

namespace TelreLia.MediaNode.Host;

/// <summary>
/// Recognises a control-plane bind that failed because another process holds the address, and
/// words the message shown for it.
/// </summary>
public static class ListenConflict
{
    /// <summary>True when <paramref name="ex"/> or an exception inside it is an address-in-use failure.</summary>
    public static bool IsAddressInUse(Exception ex)
    {
        // The host wraps the last bind failure, so the inner chain and aggregates are walked.
        switch (ex)
        {
            case AddressInUseException:
                return true;
            case SocketException { SocketErrorCode: SocketError.AddressAlreadyInUse }:
                return true;
            case IOException io when io.Message.Contains("address already in use", StringComparison.OrdinalIgnoreCase):
                return true;
            case AggregateException agg when agg.InnerExceptions.Any(IsAddressInUse):
                return true;
        }
        return ex.InnerException is { } inner && IsAddressInUse(inner);
    }

    /// <summary>User-facing text for an HTTP listen address that is already taken.</summary>
    public static string HttpMessage(string url) =>
        $"HTTP listen address {url} is already in use. Another medianode-engine may already be running; " +
        "stop it or start this one with a different --listen URL.";
}
