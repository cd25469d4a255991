/*
 * Finds an executable for the Cast sender side and caches where it found it. ResolveSend tries a
 * list of platform-specific file names. For each name, FindNamed checks the bundled and data
 * directories from BundledDirs first, then the file named by an environment variable, then every
 * PATH entry. A hit is stored in _send and logged. Later calls reuse it while the file still
 * exists. Nothing found gives null, which HasSendSidecar turns into false.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TelreLia.MediaNode.Cast;

/// <summary>
/// Locates optional Cast CLI sidecars.
/// </summary>
public sealed class CastBinaryProvider
{
    /// <summary>
    /// Checked by FindNamed only after every bundled directory has been searched for every
    /// candidate name.
    /// </summary>
    public const string SendEnv = "EVLAVEL_CAST_SEND_PATH";
    /// <summary>
    /// Read only when the primary lookup finds nothing anywhere, because the second FindNamed pass
    /// repeats the same bundled and PATH search and differs only in this variable.
    /// </summary>
    public const string SendEnvAlias = "EVLAVEL_GO_CHROMECAST_PATH";
    public const string ResourcesEnv = "EVLAVEL_RESOURCES_PATH";
    /// <summary>
    /// Its trimmed value is the first directory probed for each candidate name.
    /// </summary>
    public const string CastDirEnv = "EVLAVEL_CAST_DIR";

    private readonly string _dataDir;
    private readonly ILogger _logger;
    /// <summary>
    /// Cached result; it is dropped and the search rerun as soon as the file no longer exists.
    /// </summary>
    private string? _send;

    public CastBinaryProvider(string dataDir, ILogger? logger = null)
    {
        _dataDir = dataDir;
        _logger = logger ?? NullLogger.Instance;
    }

    public static string ReceiveMissingMessage() =>
        "Google Cast input uses the in-process Default Media Receiver (no sidecar).";

    public static string SendMissingMessage() =>
        "Google Cast output needs FFmpeg in the app bundle to encode HLS for Chromecast / Cast TVs.";

    public string? ResolveSend()
    {
        // File.Exists is checked on every call, so HasSendSidecar also hits the file system each
        // time.
        if (_send is not null && File.Exists(_send))
            return _send;
        // Names are tried in order, and the name loop is outermost, so an earlier name in any
        // directory beats a later name in a higher-priority directory.
        var names = OperatingSystem.IsWindows()
            ? new[] { "go-chromecast.exe", "catt.exe", "chromecast.exe" }
            : new[]
            {
                "go-chromecast", "go-chromecast_Darwin_arm64", "go-chromecast_Darwin_x86_64",
                "go-chromecast_Linux_x86_64", "go-chromecast_Linux_arm64",
            };
        var found = FindNamed(SendEnv, names) ?? FindNamed(SendEnvAlias, names);
        if (found is not null)
        {
            _send = found;
            _logger.LogInformation("Using Cast sender sidecar at {Path}", found);
        }

        return found;
    }

    public bool HasSendSidecar => ResolveSend() is not null;

    /// <summary>Google Cast receive is always available (in-process DMR).</summary>
    public bool CanReceive => true;

    public string ReceivePickerLabel() => "Google Cast";

    public string ReceivePickerDescription() =>
        "Google Cast receiver — advertised on the LAN; Default Media Receiver (HTTP/HLS audio+video)";

    /// <summary>
    /// Returns the first existing file, or null.
    /// </summary>
    private string? FindNamed(string envName, IReadOnlyList<string> names)
    {
        foreach (var exe in names)
        {
            foreach (var path in BundledPaths(exe))
            {
                if (File.Exists(path))
                    return path;
            }
        }

        var env = Environment.GetEnvironmentVariable(envName);
        if (!string.IsNullOrWhiteSpace(env) && File.Exists(env))
            return env;

        foreach (var exe in names)
        {
            var path = FindOnPath(exe);
            if (path is not null)
                return path;
        }

        return null;
    }

    private IEnumerable<string> BundledPaths(string exe)
    {
        foreach (var dir in BundledDirs())
            yield return Path.Combine(dir, exe);
    }

    /// <summary>
    /// The order is: Cast dir variable, resources/cast, base/cast, base/native/cast, the base
    /// directory's parent/cast, dataDir/bin/cast, dataDir/cast.
    /// </summary>
    private IEnumerable<string> BundledDirs()
    {
        var dir = Environment.GetEnvironmentVariable(CastDirEnv);
        if (!string.IsNullOrWhiteSpace(dir))
            yield return dir.Trim();

        var resources = Environment.GetEnvironmentVariable(ResourcesEnv);
        if (!string.IsNullOrWhiteSpace(resources))
            yield return Path.Combine(resources.Trim(), "cast");

        var baseDir = AppContext.BaseDirectory;
        yield return Path.Combine(baseDir, "cast");
        yield return Path.Combine(baseDir, "native", "cast");
        // The trailing separator is trimmed first. Without it, GetParent on a path such as "app/"
        // would return "app" itself rather than its parent.
        var parent = Directory.GetParent(baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (parent is not null)
            yield return Path.Combine(parent.FullName, "cast");

        yield return Path.Combine(_dataDir, "bin", "cast");
        yield return Path.Combine(_dataDir, "cast");
    }

    /// <summary>
    /// Splits PATH on the platform separator (';' on Windows, ':' elsewhere) and returns the first
    /// directory holding the file.
    /// </summary>
    private static string? FindOnPath(string exe)
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                // Quotes are stripped because PATH entries may be quoted. An exception while
                // building or probing a candidate skips only that entry.
                var candidate = Path.Combine(dir.Trim().Trim('"'), exe);
                if (File.Exists(candidate))
                    return candidate;
            }
            catch
            {
                // ignore
            }
        }

        return null;
    }
}
