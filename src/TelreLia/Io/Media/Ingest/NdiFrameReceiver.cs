using Microsoft.Extensions.Logging;
using TelreLia.Io.Media.Senders;

namespace TelreLia.Io.Media.Ingest;

/// <summary>
/// Receives one NDI source by name: BGRA video and 16-bit audio as events, receive statistics and
/// PTZ. Compile-only for now: completed by issue 5.
/// </summary>
public sealed class NdiFrameReceiver : IAsyncDisposable
{
    private const string Pending = "NdiFrameReceiver is not written yet (issue 5)";

    public NdiFrameReceiver(NdiBinaryProvider provider, NdiDiscovery discovery, string sourceName, ILogger logger) =>
        throw new NotSupportedException(Pending);

    public event Action<IngestVideoFrame>? VideoReceived;
    public event Action<IngestAudioFrame>? AudioReceived;
    public event Action<string>? Faulted;

    public bool IsPtzSupported => throw new NotSupportedException(Pending);

    public Task StartAsync(CancellationToken ct) => throw new NotSupportedException(Pending);

    public NdiRecvStats SnapshotStats() => throw new NotSupportedException(Pending);

    /// <summary>Called on every graph tick, so it must act only when the value changes.</summary>
    public void SetPreviewOnly(bool previewOnly) => throw new NotSupportedException(Pending);

    public bool TryPtzPanTilt(float pan, float tilt, bool speed) => throw new NotSupportedException(Pending);

    public bool TryPtzZoom(float zoom, bool speed) => throw new NotSupportedException(Pending);

    /// <summary>Nothing is held until issue 5, so there is nothing to release.</summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
