/*
 * Records the last video and audio it is given and counts each call. It can read an identity stamp
 * from the last video frame and measure the peak of the last audio packet.
 */
using TelreLia.Core.Media.TestPatterns;
using TelreLia.MediaNode.Graph;

namespace TelreLia.MediaNode.Sinks;

/// <summary>
/// Terminal sink for tests — records last received frames and optional identity overlay.
/// </summary>
public sealed class InspectSink : IMediaSink
{
    public InspectSink(string id, string? label = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        Id = id;
        Label = string.IsNullOrWhiteSpace(label) ? id : label!;
    }

    public string Id { get; }
    public string Kind => "inspect";
    public string Label { get; }

    public bool IsOpen { get; private set; }
    public string? Error { get; private set; }
    public VideoFrame? LastVideo { get; private set; }
    public AudioFrame? LastAudio { get; private set; }
    public int VideoFrames { get; private set; }
    public int AudioPackets { get; private set; }

    public Task OpenAsync(CancellationToken ct = default)
    {
        // Opening cannot fail; it only sets the flags.
        IsOpen = true;
        Error = null;
        return Task.CompletedTask;
    }

    public void SubmitVideo(VideoFrame frame)
    {
        LastVideo = frame;
        // The count grows by one per call, whether or not the sink is open.
        VideoFrames++;
    }

    public void SubmitAudio(AudioFrame frame)
    {
        LastAudio = frame;
        AudioPackets++;
    }

    /// <summary>
    /// All outputs stay zero or empty when no video has arrived; otherwise the identity reader
    /// decides, using the frame's BGRA bytes and size.
    /// </summary>
    public bool TryReadIdentity(out string generatorId, out uint frameNumber, out long utcTicks)
    {
        generatorId = "";
        frameNumber = 0;
        utcTicks = 0;
        if (LastVideo is null)
        {
            return false;
        }

        return VideoFrameIdentity.TryRead(
            LastVideo.Bgra, LastVideo.Width, LastVideo.Height,
            out generatorId, out frameNumber, out utcTicks);
    }

    /// <summary>
    /// Returns the largest absolute sample in the last packet, so samples 0.2, -0.7 and 0.5 give
    /// 0.7; no packet, or an empty one, gives 0.
    /// </summary>
    public float AudioPeak()
    {
        if (LastAudio is null || LastAudio.Interleaved.Length == 0)
        {
            return 0;
        }

        float peak = 0;
        foreach (float s in LastAudio.Interleaved)
        {
            float a = MathF.Abs(s);
            if (a > peak)
            {
                peak = a;
            }
        }

        return peak;
    }

    public ValueTask DisposeAsync()
    {
        IsOpen = false;
        return ValueTask.CompletedTask;
    }
}
