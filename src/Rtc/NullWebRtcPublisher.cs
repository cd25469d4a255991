using TelreLia.MediaNode.ShowServer;

namespace TelreLia.MediaNode.Rtc;

/// <summary>
/// Inert WebRTC publisher. It never dials anything: connecting only records the
/// URLs, token and keyed flag, and every submitted fill/mask/audio frame is kept
/// in a list instead of being sent.
/// </summary>
internal sealed class NullWebRtcPublisher : IWebRtcFramePublisher
{
    public bool IsConnected { get; private set; }

    public bool Keyed { get; private set; }

    public string? Token { get; private set; }

    public WebRtcVideoPublish Video { get; private set; } = WebRtcVideoPublish.Default;

    /// <summary>
    /// Urls from every ConnectAsync call accumulate here; nothing ever clears this list.
    /// </summary>
    public List<string> RtcUrls { get; } = new();

    /// <summary>
    /// Fill, Mask and Audio keep every submitted frame for the object's lifetime, so memory grows
    /// with each frame.
    /// </summary>
    public List<VideoFrame> Fill { get; } = new();

    public List<VideoFrame> Mask { get; } = new();

    public List<AudioFrame> Audio { get; } = new();

    /// <summary>
    /// A null spec falls back to the default rather than leaving Video null.
    /// </summary>
    public void ConfigureVideo(WebRtcVideoPublish spec) => Video = spec ?? WebRtcVideoPublish.Default;

    public Task ConnectAsync(
        IReadOnlyList<string> rtcUrls,
        string token,
        bool keyed,
        CancellationToken ct = default)
    {
        // Appends rather than replaces, so reconnecting adds the new urls after the old ones.
        RtcUrls.AddRange(rtcUrls);
        Token = token;
        Keyed = keyed;
        // Set last, after the urls, token and keyed flag are recorded.
        IsConnected = true;
        return Task.CompletedTask;
    }

    public void SubmitFill(VideoFrame frame) => Fill.Add(frame);
    public void SubmitMask(VideoFrame frame) => Mask.Add(frame);
    public void SubmitAudio(AudioFrame frame) => Audio.Add(frame);

    /// <summary>
    /// Only clears the flag; recorded urls, token and frames stay available.
    /// </summary>
    public void Disconnect() => IsConnected = false;

    public ValueTask DisposeAsync()
    {
        IsConnected = false;
        return ValueTask.CompletedTask;
    }
}
