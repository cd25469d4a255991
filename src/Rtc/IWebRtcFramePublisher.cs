using TelreLia.Io.Audio;

namespace TelreLia.MediaNode.Rtc;

/// <summary>
/// Publishes video (fill and mask) and audio frames to a LiveKit room.
/// </summary>
public interface IWebRtcFramePublisher : IAsyncDisposable
{
    bool IsConnected { get; }

    void ConfigureVideo(WebRtcVideoPublish spec);

    /// <summary>
    /// Connects to the room using the candidate <c>rtc://</c> targets in <paramref name="rtcUrls"/>.
    /// </summary>
    Task ConnectAsync(
        IReadOnlyList<string> rtcUrls, string token, bool keyed, CancellationToken ct = default);

    /// <summary>
    /// Fill carries the picture and SubmitMask carries its key; the mask matters for rooms joined
    /// with keyed set.
    /// </summary>
    void SubmitFill(VideoFrame frame);
    void SubmitMask(VideoFrame frame);
    void SubmitAudio(AudioFrame frame);
}
