using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TelreLia.Io.Media.Senders;

/// <summary>
/// Locates the OMT runtime (the libomtnet assembly) that the OMT sender loads at run time.
/// Compile-only for now: completed by issue 6.
/// </summary>
public sealed class OmtBinaryProvider
{
    private const string Pending = "OmtBinaryProvider is not written yet (issue 6)";

    private readonly string _dataDir;
    private readonly ILogger _logger;

    public OmtBinaryProvider(string dataDir, ILogger? logger = null)
    {
        _dataDir = dataDir;
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>Path of libomtnet.dll, or null when it is not found.</summary>
    public string? ResolveLibOmtNetPath() => throw new NotSupportedException(Pending);
}
