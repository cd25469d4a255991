/*
 * Delays one output's video and audio by a number of milliseconds. Video frames are deep-copied
 * into a FIFO and released once more than the delay's frame count is queued. Audio samples go
 * through a ring buffer sized to the delay, and each sample written swaps out the one written a
 * full ring earlier. A zero delay bypasses both paths and empties them. NoteRoute clears a stream
 * when its input id changes, so media buffered from the previous source is never emitted.
 */
namespace TelreLia.MediaNode.Graph;

/// <summary>Per-sink ring delay.</summary>
public sealed class OutputDelayBuffer
{
    private readonly Queue<VideoFrame> _video = new();
    private float[] _audioRing = Array.Empty<float>();
    private int _audioWrite;
    private int _audioChannels;
    private int _audioSampleRate;
    private string? _videoIn;
    private string? _audioIn;

    /// <summary>
    /// A non-positive fps becomes 30, then fps is clamped to 1–120. For example, 250 ms at 30 fps
    /// gives 7.5, which Math.Round (round half to even) turns into 8 frames.
    /// </summary>
    public static int VideoDelayFrames(int delayMs, int fps)
    {
        delayMs = SinkDefinition.ClampDelayMs(delayMs);
        if (delayMs <= 0)
            return 0;
        fps = Math.Clamp(fps is <= 0 ? 30 : fps, 1, 120);
        return Math.Max(0, (int)Math.Round(delayMs * fps / 1000.0));
    }

    /// <summary>
    /// Returns samples per channel. For example, 100 ms at 48000 Hz gives 4800. The long cast keeps
    /// delayMs × sampleRate from overflowing.
    /// </summary>
    public static int AudioDelaySamples(int delayMs, int sampleRate)
    {
        delayMs = SinkDefinition.ClampDelayMs(delayMs);
        if (delayMs <= 0)
            return 0;
        sampleRate = sampleRate > 0 ? sampleRate : 48000;
        return Math.Max(0, (int)Math.Round(delayMs * (long)sampleRate / 1000.0));
    }

    /// <summary>
    /// Uses an ordinal comparison, so null to null, or an unchanged id, keeps the buffered data.
    /// </summary>
    public void NoteRoute(string? videoInputId, string? audioInputId)
    {
        if (!string.Equals(_videoIn, videoInputId, StringComparison.Ordinal))
        {
            FlushVideo();
            _videoIn = videoInputId;
        }
        if (!string.Equals(_audioIn, audioInputId, StringComparison.Ordinal))
        {
            FlushAudio();
            _audioIn = audioInputId;
        }
    }

    public void Flush()
    {
        FlushVideo();
        FlushAudio();
    }

    public void FlushVideo() => _video.Clear();

    public void FlushAudio()
    {
        _audioRing = Array.Empty<float>();
        _audioWrite = 0;
        _audioChannels = 0;
        _audioSampleRate = 0;
    }

    /// <summary>
    /// With a latency of 2, the first two calls return null and the third returns the first frame.
    /// A null frame adds nothing but can still release a queued frame.
    /// </summary>
    public VideoFrame? PushVideo(VideoFrame? frame, int delayMs, int fps)
    {
        var latency = VideoDelayFrames(delayMs, fps);
        if (latency <= 0)
        {
            FlushVideo();
            return frame;
        }

        if (frame is not null)
            _video.Enqueue(CloneVideo(frame));

        VideoFrame? last = null;
        // When the delay shrinks, the surplus older frames are dequeued and only the newest of
        // them is returned.
        while (_video.Count > latency)
            last = _video.Dequeue();
        return last;
    }

    public AudioFrame? PushAudio(AudioFrame? frame, int delayMs)
    {
        // A null frame leaves the ring untouched.
        if (frame is null)
            return null;

        var latency = AudioDelaySamples(delayMs, frame.SampleRate);
        if (latency <= 0)
        {
            FlushAudio();
            return frame;
        }

        // The ring is reallocated as zeros whenever the delay, channel count or rate changes.
        // Output therefore starts with one delay's worth of silence.
        EnsureAudioRing(frame.Channels, frame.SampleRate, latency);
        var ch = Math.Max(1, frame.Channels);
        var frames = frame.FramesPerChannel;
        var output = new float[frame.Interleaved.Length];
        for (var f = 0; f < frames; f++)
        {
            var baseIdx = f * ch;
            for (var c = 0; c < ch; c++)
            {
                var idx = baseIdx + c;
                var sample = idx < frame.Interleaved.Length ? frame.Interleaved[idx] : 0f;
                output[idx] = DelayOne(sample);
            }
        }

        // Returns a new frame; the input array is not modified.
        return new AudioFrame
        {
            Interleaved = output,
            Channels = frame.Channels,
            SampleRate = frame.SampleRate,
            TimestampUtc = frame.TimestampUtc,
        };
    }

    private void EnsureAudioRing(int channels, int sampleRate, int delaySamples)
    {
        channels = Math.Max(1, channels);
        // For example, 4800 samples × 2 channels gives 9600 floats. Because the size is a multiple
        // of channels, interleaved channel order is preserved.
        var length = delaySamples * channels;
        if (_audioRing.Length == length && _audioChannels == channels && _audioSampleRate == sampleRate)
            return;
        _audioRing = new float[length];
        _audioWrite = 0;
        _audioChannels = channels;
        _audioSampleRate = sampleRate;
    }

    /// <summary>
    /// Reads before overwriting, so each sample comes back exactly one ring length of calls later.
    /// </summary>
    private float DelayOne(float sample)
    {
        var read = _audioRing[_audioWrite];
        _audioRing[_audioWrite] = sample;
        _audioWrite++;
        if (_audioWrite >= _audioRing.Length)
            _audioWrite = 0;
        return read;
    }

    /// <summary>
    /// Copies the pixel bytes so that later reuse of the caller's buffer cannot alter queued
    /// frames.
    /// </summary>
    private static VideoFrame CloneVideo(VideoFrame src)
    {
        var bgra = new byte[src.Bgra.Length];
        Buffer.BlockCopy(src.Bgra, 0, bgra, 0, src.Bgra.Length);
        return new VideoFrame
        {
            Bgra = bgra,
            Width = src.Width,
            Height = src.Height,
            TimestampUtc = src.TimestampUtc,
        };
    }
}
