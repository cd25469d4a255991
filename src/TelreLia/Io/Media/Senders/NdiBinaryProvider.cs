using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TelreLia.Io.Media.Senders;

/// <summary>
/// Locates the NDI runtime shared library that the NDI senders, receivers and discovery load.
/// Compile-only for now: completed by issue 5.
/// </summary>
public sealed class NdiBinaryProvider
{
    private const string Pending = "NdiBinaryProvider is not written yet (issue 5)";

    private readonly string _dataDir;
    private readonly ILogger _logger;

    /// <summary>Only stores its arguments: the graph builds one at construction, so this must not fail.</summary>
    public NdiBinaryProvider(string dataDir, ILogger? logger = null)
    {
        _dataDir = dataDir;
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>Path of the NDI runtime library, or null when it is not found.</summary>
    public string? ResolveLibraryPath() => throw new NotSupportedException(Pending);

    /// <summary>The error shown on catalog entries and slots when the runtime is missing.</summary>
    public static string MissingMessage() => throw new NotSupportedException(Pending);
}
