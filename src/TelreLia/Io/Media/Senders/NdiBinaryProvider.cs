using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TelreLia.Io.Media.Senders;

/// <summary>
/// Locates the NDI runtime shared library that the NDI senders, receivers and discovery load.
/// Resolution order: <c>NDI_RUNTIME_DIR_V6</c>, <c>NDI_RUNTIME_DIR_V5</c>, <c>&lt;data-dir&gt;/ndi</c>,
/// the app folder (and its <c>ndi</c> subfolder), then the usual library dirs of the OS.
/// </summary>
public sealed class NdiBinaryProvider
{
    public const string RuntimeDirV6Env = "NDI_RUNTIME_DIR_V6";
    public const string RuntimeDirV5Env = "NDI_RUNTIME_DIR_V5";

    private readonly string _dataDir;
    private readonly ILogger _logger;
    private string? _resolved;

    /// <summary>Only stores its arguments: the graph builds one at construction, so this must not fail.</summary>
    public NdiBinaryProvider(string dataDir, ILogger? logger = null)
    {
        _dataDir = dataDir;
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>Path of the NDI runtime library, or null when it is not found.</summary>
    public string? ResolveLibraryPath()
    {
        // The cached path is reused only while the file still exists.
        if (_resolved is not null && File.Exists(_resolved))
            return _resolved;

        foreach (var dir in SearchDirs())
        {
            foreach (var name in LibraryNames())
            {
                var path = Path.Combine(dir, name);
                if (!File.Exists(path))
                    continue;
                _resolved = path;
                _logger.LogInformation("Using the NDI runtime at {Path}", path);
                return path;
            }
        }

        return null;
    }

    /// <summary>The error shown on catalog entries and slots when the runtime is missing.</summary>
    public static string MissingMessage() =>
        $"NDI runtime not found. Install the NDI 6 (or 5) runtime, or put {string.Join(" / ", LibraryNames())} " +
        $"in {RuntimeDirV6Env}, <data-dir>/ndi or next to medianode-engine.";

    private static string[] LibraryNames() =>
        OperatingSystem.IsWindows() ? ["Processing.NDI.Lib.x64.dll"]
        : OperatingSystem.IsMacOS() ? ["libndi.dylib"]
        : ["libndi.so.6", "libndi.so.5", "libndi.so"];

    private IEnumerable<string> SearchDirs()
    {
        foreach (var env in new[] { RuntimeDirV6Env, RuntimeDirV5Env })
        {
            var dir = Environment.GetEnvironmentVariable(env);
            if (!string.IsNullOrWhiteSpace(dir))
                yield return dir;
        }

        if (!string.IsNullOrWhiteSpace(_dataDir))
            yield return Path.Combine(_dataDir, "ndi");
        yield return AppContext.BaseDirectory;
        yield return Path.Combine(AppContext.BaseDirectory, "ndi");

        if (OperatingSystem.IsWindows())
        {
            yield return @"C:\Program Files\NDI\NDI 6 Runtime\v6";
            yield return @"C:\Program Files\NDI\NDI 5 Runtime\v5";
        }
        else if (OperatingSystem.IsMacOS())
        {
            yield return "/Library/NDI SDK for Apple/lib/macOS";
            yield return "/usr/local/lib";
        }
        else
        {
            yield return "/usr/lib";
            yield return "/usr/local/lib";
            yield return "/usr/lib/x86_64-linux-gnu";
            yield return "/usr/lib/aarch64-linux-gnu";
        }
    }
}
