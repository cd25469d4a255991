using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TelreLia.Io.Media.Ingest;

/// <summary>
/// Locates the ffmpeg executable that the FFmpeg, Cast and AirPlay ingests and publishers run as a
/// child process, the way the Cast and AirPlay providers find their sidecars.
/// </summary>
public sealed class FfmpegBinaryProvider
{
    /// <summary>A folder that, when set, is the only place searched (a pinned or empty install).</summary>
    public const string FfmpegDirEnv = "EVLAVEL_FFMPEG_DIR";
    public const string ResourcesEnv = "EVLAVEL_RESOURCES_PATH";

    private static readonly string[] WellKnownDirs = ["/usr/bin", "/usr/local/bin", "/opt/homebrew/bin"];

    private readonly string _dataDir;
    private readonly ILogger _logger;
    private string? _path;

    /// <summary>Only stores its arguments: the graph builds one at construction, so this must not fail.</summary>
    public FfmpegBinaryProvider(string dataDir, ILogger? logger = null)
    {
        _dataDir = dataDir;
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>
    /// Absolute path of an ffmpeg executable, or null when none is found. Order: the pinned folder
    /// alone when set; otherwise bundled folders, the data dir, PATH, then the usual bin dirs. A hit
    /// is cached while the file exists; a miss is not cached.
    /// </summary>
    public string? ResolvePath()
    {
        if (_path is not null && File.Exists(_path))
            return _path;
        var exe = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
        var found = Candidates().Select(d => SafeCombine(d, exe)).FirstOrDefault(File.Exists);
        if (found is not null && found != _path)
            _logger.LogInformation("Using ffmpeg at {Path}", found);
        _path = found is null ? null : Path.GetFullPath(found);
        return _path;
    }

    /// <summary>The error shown on catalog entries and slots when ffmpeg is missing.</summary>
    public static string MissingMessage() =>
        "FFmpeg not found: install ffmpeg (on PATH) or place it in <data-dir>/bin/ffmpeg.";

    private IEnumerable<string> Candidates()
    {
        var pinned = Environment.GetEnvironmentVariable(FfmpegDirEnv);
        if (!string.IsNullOrWhiteSpace(pinned))
        {
            yield return pinned.Trim();
            yield break;
        }

        var resources = Environment.GetEnvironmentVariable(ResourcesEnv);
        if (!string.IsNullOrWhiteSpace(resources))
            yield return Path.Combine(resources.Trim(), "ffmpeg");
        var baseDir = AppContext.BaseDirectory;
        yield return baseDir;
        yield return Path.Combine(baseDir, "ffmpeg");
        yield return Path.Combine(baseDir, "native", "ffmpeg");
        // BaseDirectory ends with a separator; without the trim GetParent returns it unchanged.
        var parent = Directory.GetParent(baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (parent is not null)
            yield return Path.Combine(parent.FullName, "ffmpeg");
        yield return Path.Combine(_dataDir, "bin");
        yield return Path.Combine(_dataDir, "bin", "ffmpeg");
        yield return Path.Combine(_dataDir, "ffmpeg");

        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            yield return dir.Trim().Trim('"');

        foreach (var dir in WellKnownDirs)
            yield return dir;
    }

    private static string SafeCombine(string dir, string exe)
    {
        try { return Path.Combine(dir, exe); }
        catch { return ""; }
    }
}
