using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TelreLia.Io.Media.Senders;

/// <summary>
/// Locates the OMT runtime (the managed libomtnet assembly) that the OMT sender loads at run time.
/// It is not a compile-time reference: no registry serves it, so it is installed beside the app or
/// under the data directory.
/// </summary>
public sealed class OmtBinaryProvider
{
    private const string FileName = "libomtnet.dll";

    private readonly string _dataDir;
    private readonly ILogger _logger;

    /// <summary>Only stores its arguments: the graph builds one per sink, so this must not fail.</summary>
    public OmtBinaryProvider(string dataDir, ILogger? logger = null)
    {
        _dataDir = dataDir;
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>
    /// Path of libomtnet.dll, or null when it is not found. <c>&lt;data-dir&gt;/omt</c> comes first so
    /// an operator's copy wins over a bundled one.
    /// </summary>
    public string? ResolveLibOmtNetPath()
    {
        foreach (var dir in CandidateDirectories())
        {
            var path = Path.Combine(dir, FileName);
            if (File.Exists(path))
            {
                _logger.LogDebug("OMT runtime found at {Path}", path);
                return path;
            }
        }
        return null;
    }

    private IEnumerable<string> CandidateDirectories()
    {
        if (!string.IsNullOrWhiteSpace(_dataDir))
            yield return Path.Combine(_dataDir, "omt");
        var app = AppContext.BaseDirectory;
        yield return app;
        yield return Path.Combine(app, "omt");
        yield return Path.Combine(app, "runtimes", RuntimeInformation.RuntimeIdentifier, "native");
    }
}
