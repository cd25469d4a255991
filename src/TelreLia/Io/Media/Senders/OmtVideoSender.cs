using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Media.Senders;

/// <summary>
/// Publishes BGRA video as an OMT source. Never blocks the caller.
/// Compile-only for now: completed by issue 6.
/// </summary>
public sealed class OmtVideoSender : IAsyncDisposable
{
    private const string Pending = "OmtVideoSender is not written yet (issue 6)";

    public OmtVideoSender(OmtBinaryProvider provider, string sourceName, int width, int height, int fps, ILogger logger) =>
        throw new NotSupportedException(Pending);

    public Task OpenAsync(CancellationToken ct) => throw new NotSupportedException(Pending);

    /// <summary>Sends the frame at its own size, which may differ from the configured one.</summary>
    public void SendFrame(CapturedFrame frame) => throw new NotSupportedException(Pending);

    /// <summary>Nothing is held until issue 6, so there is nothing to release.</summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
