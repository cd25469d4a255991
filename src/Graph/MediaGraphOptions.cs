using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.MediaNode.Rtc;
using TelreLia.MediaNode.ShowServer;

namespace TelreLia.MediaNode.Graph;

/// <summary>Settings a <see cref="MediaGraph"/> is built with.</summary>
public sealed class MediaGraphOptions
{
    private readonly string? _ringDirectory;

    /// <summary>
    /// Folder searched for native libraries and helper programs. Defaults to the same folder as
    /// the engine's <c>--data-dir</c>.
    /// </summary>
    public string DataDir { get; init; } = DefaultDataDir();

    public ILoggerFactory LoggerFactory { get; init; } = NullLoggerFactory.Instance;

    /// <summary>Folder of the shared-memory frame rings; <c>&lt;DataDir&gt;/rings</c> unless set.</summary>
    public string RingDirectory
    {
        get => _ringDirectory ?? Path.Combine(DataDir, "rings");
        init => _ringDirectory = value;
    }

    /// <summary>
    /// Show-server session shared with the caller, which keeps ownership; when null the graph
    /// makes and disposes its own.
    /// </summary>
    public IShowServerSession? ShowServer { get; init; }

    /// <summary>Makes the publisher of each WebRTC sink; null uses the LiveKit publisher.</summary>
    public Func<ILogger, IWebRtcFramePublisher>? CreatePublisher { get; init; }

    private static string DefaultDataDir()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Without a home folder the temp folder is used, so the path is never relative.
        return Path.Combine(string.IsNullOrEmpty(local) ? Path.GetTempPath() : local, "JalroLor");
    }
}
