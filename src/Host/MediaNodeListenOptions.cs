using TelreLia.MediaNode.Osc;

namespace TelreLia.MediaNode.Host;

/// <summary>
/// Network listen configuration for the engine (HTTP control plane + gRPC data
/// plane).
/// </summary>
public sealed class MediaNodeListenOptions
{
    /// <summary>Default localhost port for the HTTP API and gRPC server.</summary>
    public const int DefaultPort = 47821;

    /// <summary>Whether to enable the OSC UDP input listener.</summary>
    public bool OscEnabled { get; init; }

    /// <summary>HTTP API listen URL.</summary>
    public string HttpUrl { get; init; } = $"http://127.0.0.1:{DefaultPort}";

    /// <summary>Unix domain socket path; <c>null</c> on Windows.</summary>
    public string? UnixSocketPath { get; init; } = OperatingSystem.IsWindows() ? null : "/tmp/jalrolor.sock";

    /// <summary>Whether to start TCP listeners at all.</summary>
    public bool Listen { get; init; } = true;

    /// <summary>UDP port for the OSC listener.</summary>
    public int OscPort { get; init; } = OscListenOptions.DefaultPort;

    /// <summary>Address the OSC listener binds to.</summary>
    public string OscBindAddress { get; init; } = "127.0.0.1";

    /// <summary>
    /// Extra attempts to re-bind a port that is momentarily busy, e.g. while a
    /// previous engine process has not released its sockets yet. <c>0</c>
    /// fails on the first busy bind.
    /// </summary>
    public int BindRetries { get; init; } = 16;

    /// <summary>Delay between bind retries.</summary>
    public TimeSpan BindRetryDelay { get; init; } = TimeSpan.FromMilliseconds(500);
}
