using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Media.Senders;

/// <summary>
/// Publishes video and audio as an NDI source. Never blocks the caller.
/// Compile-only for now: completed by issue 5.
/// </summary>
public sealed class NdiVideoSender : IAsyncDisposable
{
    private const string Pending = "NdiVideoSender is not written yet (issue 5)";

    public NdiVideoSender(NdiBinaryProvider provider, string sourceName, int width, int height, int fps, ILogger logger) =>
        throw new NotSupportedException(Pending);

    public Task OpenAsync(CancellationToken ct) => throw new NotSupportedException(Pending);

    /// <summary>Sends the frame at its own size, which may differ from the configured one.</summary>
    public void SendFrame(CapturedFrame frame) => throw new NotSupportedException(Pending);

    /// <summary>Sends interleaved 16-bit samples.</summary>
    public void SendAudio(short[] interleavedPcm16, int channels, int sampleRate) =>
        throw new NotSupportedException(Pending);

    /// <summary>Nothing is held until issue 5, so there is nothing to release.</summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
