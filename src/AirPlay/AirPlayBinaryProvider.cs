/*
 * Finds the executables used for AirPlay receiving and sending, and builds the environment
 * variables they need to start. ResolveUxPlay, ResolveShairport and ResolveSend each pass a list
 * of candidate file names and an env-var name to FindNamed. FindNamed checks bundled directories,
 * then the env var, then PATH, then per-OS well-known directories. Each found path is cached until
 * the file disappears. CanReceive, CanSend and the picker texts are derived from those resolves.
 * ShairportHasStdout adds a one-time -V probe for a non-bundled shairport-sync, and that probe
 * runs with the same library setup that SidecarEnvironment builds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace TelreLia.MediaNode.AirPlay;

/// <summary>
/// Locates the AirPlay receive (uxplay / shairport-sync) and send (cliairplay / raop_play)
/// sidecar executables.
///
/// Resolution order: bundled <c>airplay</c> dirs → env override → $PATH → well-known OS dirs.
/// </summary>
public sealed class AirPlayBinaryProvider
{
    /// <summary>
    /// UxPlayEnv, ShairportEnv, SendEnv and SendEnvAlias hold a full file path, which is used only
    /// when no bundled copy exists; the value is reread on every search.
    /// </summary>
    public const string UxPlayEnv = "EVLAVEL_UXPLAY_PATH";
    public const string ShairportEnv = "EVLAVEL_SHAIRPORT_PATH";
    public const string SendEnv = "EVLAVEL_RAOP_PATH";
    public const string SendEnvAlias = "EVLAVEL_AIRPLAY_SEND_PATH";
    /// <summary>
    /// These two add directories to the bundled search instead, so a file found under them also
    /// counts as bundled in IsBundledPath.
    /// </summary>
    public const string ResourcesEnv = "EVLAVEL_RESOURCES_PATH";
    public const string AirPlayDirEnv = "EVLAVEL_AIRPLAY_DIR";

    /// <summary>
    /// Root for the last two bundled directories, dataDir/bin/airplay and dataDir/airplay.
    /// </summary>
    private readonly string _dataDir;
    private readonly ILogger _logger;

    /// <summary>
    /// Each cached path is reused only while File.Exists still holds for it; otherwise the full
    /// search runs again.
    /// </summary>
    private string? _uxplay;
    private string? _shairport;
    private string? _send;
    /// <summary>
    /// The probe result and its flag are set once and kept for the lifetime of the instance.
    /// </summary>
    private bool _shairportStdout;
    private bool _probedShairport;

    public AirPlayBinaryProvider(string dataDir, ILogger? logger = null)
    {
        _dataDir = dataDir;
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
    }

    public static string ReceiveMissingMessage() =>
        "AirPlay input sidecar not found in the app bundle. Expected uxplay (video+audio) or " +
        "shairport-sync (audio) under resources/airplay/ or next to medianode-engine.";

    public static string SendMissingMessage() =>
        "AirPlay output sidecar not found in the app bundle (cliairplay or raop_play). " +
        "Video AirPlay send has no production-quality open-source library.";

    public string? ResolveUxPlay()
    {
        if (_uxplay is not null && File.Exists(_uxplay))
        {
            return _uxplay;
        }

        // On Windows the .exe name comes first, so the bundled and PATH passes check every
        // directory for uxplay.exe before any directory is checked for the bare name.
        var names = OperatingSystem.IsWindows()
            ? new[] { "uxplay.exe", "uxplay" }
            : new[] { "uxplay" };
        var hit = FindNamed(UxPlayEnv, names);
        if (hit is not null)
        {
            // Only a hit is cached and logged; a miss returns null, and the next call searches
            // again.
            _uxplay = hit;
            _logger.LogInformation("Using UxPlay at {Path}", hit);
        }

        return hit;
    }

    public string? ResolveShairport()
    {
        if (_shairport is not null && File.Exists(_shairport))
        {
            return _shairport;
        }

        // Same name order and caching as ResolveUxPlay, with ShairportEnv as the override.
        var names = OperatingSystem.IsWindows()
            ? new[] { "shairport-sync.exe", "shairport-sync" }
            : new[] { "shairport-sync" };
        var hit = FindNamed(ShairportEnv, names);
        if (hit is not null)
        {
            _shairport = hit;
            _logger.LogInformation("Using shairport-sync at {Path}", hit);
        }

        return hit;
    }

    /// <summary>
    /// Discrete AirPlay sender: CLI next to the engine (cliairplay-* / airplay-cli), then env,
    /// PATH, and well-known OS dirs.
    /// </summary>
    public string? ResolveSend()
    {
        if (_send is not null && File.Exists(_send))
        {
            return _send;
        }

        // List order sets priority: in the bundled and PATH passes an earlier name wins across all
        // directories, so on Windows raop_play.exe in any bundled dir beats
        // cliairplay-windows-x64.exe.
        string[] names = OperatingSystem.IsWindows()
            ? new[]
            {
                "raop_play.exe",
                "cliraop.exe", "cliairplay.exe", "airplay-cli.exe",
                "cliairplay-windows-x64.exe", "cliairplay-windows-x64",
            }
            : new[]
            {
                "cliairplay",
                "raop_play", "cliraop", "airplay-cli",
                "cliairplay-macos-arm64", "cliairplay-macos-x64",
                "cliairplay-linux-x64", "cliairplay-linux-arm64",
            };

        // The alias variable is reached only after a full first search, including PATH and
        // well-known dirs, finds nothing; the bundled dirs are then scanned a second time.
        var hit = FindNamed(SendEnv, names) ?? FindNamed(SendEnvAlias, names);
        if (hit is not null)
        {
            _send = hit;
            _logger.LogInformation("Using AirPlay sender at {Path}", hit);
        }

        return hit;
    }

    /// <summary>
    /// shairport-sync alone counts as a receiver only if it can write audio to stdout, while UxPlay
    /// needs no such check; every property read re-runs the cached resolve and its File.Exists
    /// test.
    /// </summary>
    public bool CanReceive =>
        ResolveUxPlay() is not null
        || (ResolveShairport() is not null && ShairportHasStdout());

    public bool CanSend => ResolveSend() is not null;

    /// <summary>Whether we can advertise a video-capable receiver (UxPlay).</summary>
    public bool CanReceiveVideo => ResolveUxPlay() is not null;

    /// <summary>
    /// Picker title for the input-source list. Audio-only sidecars
    /// are still "AirPlay" but the description must not promise video.
    /// </summary>
    public string ReceivePickerLabel() => CanReceiveVideo ? "AirPlay" : "AirPlay (audio)";

    /// <summary>
    /// Chosen by UxPlay presence alone, so the audio text is returned even when shairport-sync is
    /// missing too.
    /// </summary>
    public string ReceivePickerDescription() => CanReceiveVideo
        ? "AirPlay receiver (bundled UxPlay screen mirroring + audio)"
        : "AirPlay audio receiver (bundled shairport-sync)";

    /// <summary>
    /// A bundled shairport-sync is trusted to support stdout output; any other build
    /// is probed once with <c>-V</c> for a <c>stdout</c> backend.
    /// </summary>
    public bool ShairportHasStdout()
    {
        var exe = ResolveShairport();
        if (exe is null)
        {
            return false;
        }

        // This check comes before the cached probe result, so a bundled executable returns true
        // without starting a process.
        if (IsBundledPath(exe))
        {
            return true;
        }

        if (_probedShairport)
        {
            return _shairportStdout;
        }

        // The flag is set before probing, so the probe runs at most once per instance, even when
        // it returns false.
        _probedShairport = true;
        _shairportStdout = ProbeVersionContains(exe, "stdout");
        return _shairportStdout;
    }

    /// <summary>True for <c>cliairplay</c> / <c>airplay-cli</c>.</summary>
    public static bool IsMusicAssistantCli(string path)
    {
        // Matches substrings of the file name without extension, case-insensitively:
        // cliairplay-linux-x64 and airplay-cli.exe match, raop_play and cliraop do not.
        var name = Path.GetFileNameWithoutExtension(path);
        return name.Contains("cliairplay", StringComparison.OrdinalIgnoreCase)
               || name.Contains("airplay-cli", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Env vars for a sidecar that might load bundled GStreamer.
    /// </summary>
    public static Dictionary<string, string> SidecarEnvironment(string exe)
    {
        // Holds only the variables to add or override; callers lay it over the inherited
        // environment, as ProbeVersionContains does.
        var fresh = new Dictionary<string, string>(StringComparer.Ordinal);
        // A relative exe is resolved against the current directory; if its folder is missing, the
        // empty dictionary is returned.
        var dir = Path.GetDirectoryName(Path.GetFullPath(exe));
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
        {
            return fresh;
        }

        // Takes the first existing plugin directory among three layouts: flat beside the
        // executable, under lib, or inside a GStreamer.framework folder.
        var plugins = FirstExisting(
            Path.Combine(dir, "gstreamer-1.0"),
            Path.Combine(dir, "lib", "gstreamer-1.0"),
            Path.Combine(dir, "GStreamer.framework", "Libraries", "gstreamer-1.0"));
        var libDir = FirstExisting(
            Path.Combine(dir, "lib"),
            Path.Combine(dir, "GStreamer.framework", "Libraries"));

        if (plugins is not null)
        {
            fresh["GST_PLUGIN_PATH"] = plugins;
            // Both plugin variables point at the bundled plugins, and the registry file is kept
            // beside the executable.
            fresh["GST_PLUGIN_SYSTEM_PATH"] = plugins;
            fresh["GST_REGISTRY_1_0"] = Path.Combine(dir, "gst-registry.bin");
        }

        // Shared libraries next to the sidecar before the existing PATH.
        var pathParts = new[] { dir, libDir }.Where(d => d is not null);
        // dir is never null here, so joined always starts with it; for /app/airplay with a lib
        // folder on Unix, PATH becomes "/app/airplay:/app/airplay/lib:" followed by the old PATH.
        var joined = string.Join(Path.PathSeparator, pathParts);
        if (!string.IsNullOrEmpty(joined))
        {
            var existing = Environment.GetEnvironmentVariable("PATH") ?? "";
            fresh["PATH"] = string.IsNullOrEmpty(existing)
                ? joined
                : joined + Path.PathSeparator + existing;
        }

        if (libDir is not null)
        {
            if (OperatingSystem.IsMacOS())
            {
                // libDir goes in front of the current process's value, or stands alone when that
                // variable is unset or empty; Windows gets no library variable and relies on PATH.
                fresh["DYLD_LIBRARY_PATH"] = PrependPath("DYLD_LIBRARY_PATH", libDir);
                fresh["DYLD_FALLBACK_LIBRARY_PATH"] = PrependPath("DYLD_FALLBACK_LIBRARY_PATH", libDir);
            }
            else if (OperatingSystem.IsLinux())
            {
                fresh["LD_LIBRARY_PATH"] = PrependPath("LD_LIBRARY_PATH", libDir);
            }
        }

        return fresh;
    }

    /// <summary>
    /// Returns the first existing file found in four passes: each name in every bundled dir, then
    /// the env-var path, then each name across PATH, then each well-known dir for each name. The
    /// env-var path is only checked for existence, not for its file name.
    /// </summary>
    private string? FindNamed(string envName, IReadOnlyList<string> names)
    {
        foreach (var name in names)
        {
            foreach (var bundled in BundledPaths(name))
            {
                if (File.Exists(bundled))
                {
                    return bundled;
                }
            }
        }

        var custom = Environment.GetEnvironmentVariable(envName);
        if (!string.IsNullOrWhiteSpace(custom) && File.Exists(custom))
        {
            return custom;
        }

        foreach (var name in names)
        {
            var onPath = FindOnPath(name);
            if (onPath is not null)
            {
                return onPath;
            }
        }

        foreach (var dir in WellKnownDirs())
        {
            foreach (var name in names)
            {
                var candidate = Path.Combine(dir, name);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Lazy, so the env vars in BundledDirs are read again on each enumeration.
    /// </summary>
    private IEnumerable<string> BundledPaths(string exe)
    {
        foreach (var dir in BundledDirs())
        {
            yield return Path.Combine(dir, exe);
        }
    }

    /// <summary>
    /// Order: the AirPlayDirEnv value, ResourcesEnv/airplay, base/airplay, base/native/airplay, the
    /// base's parent/airplay, then the two data-dir folders.
    /// </summary>
    private IEnumerable<string> BundledDirs()
    {
        var custom = Environment.GetEnvironmentVariable(AirPlayDirEnv);
        if (!string.IsNullOrWhiteSpace(custom))
        {
            yield return custom.Trim();
        }

        var resources = Environment.GetEnvironmentVariable(ResourcesEnv);
        if (!string.IsNullOrWhiteSpace(resources))
        {
            yield return Path.Combine(resources.Trim(), "airplay");
        }

        var baseDir = AppContext.BaseDirectory;
        yield return Path.Combine(baseDir, "airplay");
        yield return Path.Combine(baseDir, "native", "airplay");

        // The trailing separator is trimmed so GetParent returns the real parent: a base of
        // "/app/bin/" becomes "/app/bin", its parent is "/app", and "/app/airplay" is yielded.
        var resourcesDir = Directory.GetParent(
            baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (resourcesDir is not null)
        {
            yield return Path.Combine(resourcesDir.FullName, "airplay");
        }

        yield return Path.Combine(_dataDir, "bin", "airplay");
        yield return Path.Combine(_dataDir, "airplay");
    }

    /// <summary>
    /// A path is bundled if it lies anywhere under, or directly in, one of the bundled dirs, with
    /// case ignored on every OS. A dir whose full path throws is skipped, and the remaining dirs
    /// are still checked.
    /// </summary>
    private bool IsBundledPath(string path)
    {
        var full = Path.GetFullPath(path);
        foreach (var dir in BundledDirs())
        {
            try
            {
                var bundled = Path.GetFullPath(dir);
                // The appended separator keeps a sibling folder such as .../airplay2 from matching
                // .../airplay.
                if (full.StartsWith(bundled.TrimEnd(Path.DirectorySeparatorChar)
                                           + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Path.GetDirectoryName(full), bundled,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch
            {
                // ignore
            }
        }

        return false;
    }

    private static string? FindOnPath(string exe)
    {
        // Empty entries are dropped; each remaining entry has spaces and surrounding quotes
        // stripped before Combine, and an entry that throws is skipped.
        var paths = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        foreach (var dir in paths)
        {
            try
            {
                var candidate = Path.Combine(dir.Trim().Trim('"'), exe);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            catch
            {
                // ignore
            }
        }

        return null;
    }

    /// <summary>
    /// The Windows dirs are also searched for the sender and shairport-sync names, not only for
    /// uxplay.
    /// </summary>
    private static IEnumerable<string> WellKnownDirs()
    {
        if (OperatingSystem.IsWindows())
        {
            yield return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "uxplay");
            yield return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft", "WinGet", "Links");
        }
        else if (OperatingSystem.IsMacOS())
        {
            yield return "/opt/homebrew/bin";
            yield return "/usr/local/bin";
            yield return "/opt/local/bin";
        }
        else
        {
            yield return "/usr/bin";
            yield return "/usr/local/bin";
        }
    }

    private static bool ProbeVersionContains(string exe, string token)
    {
        try
        {
            // Runs the executable with -V from its own folder and with the sidecar environment, so
            // bundled libraries load the same way they do in normal use.
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(exe) ?? Environment.CurrentDirectory,
            };
            foreach (var (k, v) in SidecarEnvironment(exe))
            {
                psi.Environment[k] = v;
            }

            psi.ArgumentList.Add("-V");
            using var proc = Process.Start(psi);
            if (proc is null)
            {
                return false;
            }

            // Both streams are read at once, as the version text may be on either; the reads and
            // the exit each get 2.5 seconds, so a process that holds its pipes open cannot block.
            var output = Task.WhenAll(proc.StandardOutput.ReadToEndAsync(), proc.StandardError.ReadToEndAsync());
            // A process still running, or still holding its pipes, after that is killed with its
            // children and treated as lacking the token.
            if (!output.Wait(2500) || !proc.WaitForExit(2500))
            {
                try
                {
                    proc.Kill(true);
                }
                catch
                {
                    // ignore
                }

                return false;
            }

            // stdout and stderr are joined with a newline and the token is matched ignoring case;
            // any exception above, or a null process, also gives false.
            return string.Join("\n", output.Result).Contains(token, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the first existing directory in argument order, or null; plain files do not count.
    /// </summary>
    private static string? FirstExisting(params string[] paths)
    {
        foreach (var path in paths)
        {
            if (Directory.Exists(path))
            {
                return path;
            }
        }

        return null;
    }

    /// <summary>
    /// For example, "/app/lib" with an existing "/usr/lib" gives "/app/lib:/usr/lib" on Unix.
    /// </summary>
    private static string PrependPath(string envName, string extra)
    {
        var existing = Environment.GetEnvironmentVariable(envName);
        return string.IsNullOrEmpty(existing)
            ? extra
            : extra + Path.PathSeparator + existing;
    }
}
