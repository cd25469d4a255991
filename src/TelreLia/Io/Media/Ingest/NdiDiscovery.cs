using Microsoft.Extensions.Logging;
using TelreLia.Io.Media.Senders;

namespace TelreLia.Io.Media.Ingest;

/// <summary>
/// Finds the NDI sources on the network through the NDI runtime; also used by receivers to resolve
/// a short source name. Compile-only for now: completed by issue 5.
/// </summary>
public sealed class NdiDiscovery : IDisposable
{
    private const string Pending = "NdiDiscovery is not written yet (issue 5)";

    private readonly NdiBinaryProvider _provider;
    private readonly ILogger _logger;

    /// <summary>
    /// Only stores its arguments: the graph creates it while creating an ndi source, so it must not
    /// throw when NDI is missing.
    /// </summary>
    public NdiDiscovery(NdiBinaryProvider provider, ILogger logger)
    {
        _provider = provider;
        _logger = logger;
    }

    public bool IsAvailable => throw new NotSupportedException(Pending);

    /// <summary>Why discovery is unavailable; null when available.</summary>
    public string? UnavailableReason => throw new NotSupportedException(Pending);

    /// <summary>The sources seen after waiting up to <paramref name="wait"/>.</summary>
    public IReadOnlyList<NdiSourceInfo> ListSources(TimeSpan wait) => throw new NotSupportedException(Pending);

    /// <summary>Nothing is held until issue 5; the graph disposes discovery on shutdown.</summary>
    public void Dispose()
    {
    }
}
