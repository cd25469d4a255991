using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TelreLia.Io.Media.Ingest;

/// <summary>
/// Locates the ffmpeg executable that the FFmpeg, Cast and AirPlay ingests and publishers run as a
/// child process. Compile-only for now: the lookup is completed by issue 4.
/// </summary>
public sealed class FfmpegBinaryProvider
{
    private const string Pending = "FfmpegBinaryProvider is not written yet (issue 4)";

    private readonly string _dataDir;
    private readonly ILogger _logger;

    /// <summary>Only stores its arguments: the graph builds one at construction, so this must not fail.</summary>
    public FfmpegBinaryProvider(string dataDir, ILogger? logger = null)
    {
        _dataDir = dataDir;
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>Absolute path of an ffmpeg executable, or null when none is found.</summary>
    public string? ResolvePath() => throw new NotSupportedException(Pending);

    /// <summary>The error shown on catalog entries and slots when ffmpeg is missing.</summary>
    public static string MissingMessage() => throw new NotSupportedException(Pending);
}
