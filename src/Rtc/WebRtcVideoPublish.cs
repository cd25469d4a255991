namespace TelreLia.MediaNode.Rtc;

/// <summary>
/// Pure rules for publishing a graph sink to LiveKit as a single video track.
/// </summary>
public sealed class WebRtcVideoPublish
{
    public const int DefaultWidth = 1280;
    public const int DefaultHeight = 720;
    public const int DefaultFps = 30;
    public const int MaxWidth = 1920;
    public const int MaxHeight = 1080;
    public const int MinWidth = 160;
    public const int MinHeight = 90;

    public static WebRtcVideoPublish Default { get; } = new(DefaultWidth, DefaultHeight, DefaultFps);

    public WebRtcVideoPublish(int width, int height, int fps)
    {
        // Clamp first, then round down to even: a width of 2001 becomes 1920, and 161 becomes 160.
        Width = AlignEven(Math.Clamp(width, MinWidth, MaxWidth));
        Height = AlignEven(Math.Clamp(height, MinHeight, MaxHeight));
        // Frame rate is held to 1..60 whatever the caller asks for.
        Fps = Math.Clamp(fps, 1, 60);
    }

    /// <summary>Track dimensions we advertise and scale into (16:9-ish defaults).</summary>
    public int Width { get; }
    public int Height { get; }
    public int Fps { get; }

    /// <summary>
    /// Prefer probed sink size when the mixer/wallpaper has reported dimensions;
    /// otherwise fall back to the safe HD defaults.
    /// </summary>
    public static WebRtcVideoPublish FromSink(int width, int height, int fps)
    {
        // Zero or negative probe values mean the size is not known yet, so each axis falls back to
        // its default on its own.
        var w = width > 0 ? width : DefaultWidth;
        var h = height > 0 ? height : DefaultHeight;
        var f = fps > 0 ? fps : DefaultFps;
        return new(w, h, f);
    }

    /// <summary>
    /// Reuse the track's last size when caller omitted dimensions.
    /// </summary>
    public static WebRtcVideoPublish Resolve(
        int? requestedWidth,
        int? requestedHeight,
        int? requestedFps,
        int prevWidth = 0,
        int prevHeight = 0,
        int prevFps = 0)
    {
        // A requested value of zero or less counts as omitted; if the previous value is also zero,
        // FromSink applies the default.
        var w = requestedWidth is > 0 ? requestedWidth.Value : prevWidth;
        var h = requestedHeight is > 0 ? requestedHeight.Value : prevHeight;
        var f = requestedFps is > 0 ? requestedFps.Value : prevFps;
        return FromSink(w, h, f);
    }

    /// <summary>Letterbox-fit (src aspect preserved), downscale-only, always even dims.</summary>
    public static (int Width, int Height) Fit(int srcWidth, int srcHeight, int maxWidth, int maxHeight)
    {
        // Unknown source size returns the bounds themselves, even-aligned and at least 2.
        if (srcWidth <= 0 || srcHeight <= 0)
            return (AlignEven(Math.Max(2, maxWidth)), AlignEven(Math.Max(2, maxHeight)));
        maxWidth = Math.Max(2, maxWidth);
        maxHeight = Math.Max(2, maxHeight);
        // Sources that already fit are never upscaled, only rounded down to even.
        if (srcWidth <= maxWidth && srcHeight <= maxHeight)
            return (AlignEven(srcWidth), AlignEven(srcHeight));
        // The tighter axis sets the scale, so aspect is kept: 3840x2160 into 1280x720 gives 0.333
        // and so 1280x720.
        var scale = Math.Min(maxWidth / (double)srcWidth, maxHeight / (double)srcHeight);
        var w = Math.Max(2, (int)Math.Round(srcWidth * scale));
        var h = Math.Max(2, (int)Math.Round(srcHeight * scale));
        return (AlignEven(w), AlignEven(h));
    }

    /// <summary>
    /// Nearest-neighbour downscale, BGRA32 -> BGRA32.
    /// </summary>
    public static byte[] ScaleBgra(byte[] src, int srcWidth, int srcHeight, int dstWidth, int dstHeight)
    {
        ArgumentNullException.ThrowIfNull(src);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(srcWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(srcHeight);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(dstWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(dstHeight);
        // Requires at least width*height*4 bytes; extra trailing bytes are ignored.
        if (src.Length < srcWidth * srcHeight * 4)
            throw new ArgumentException("BGRA buffer is smaller than width×height×4", nameof(src));
        // Same size returns the input array itself, not a copy, so callers must not mutate it
        // expecting a private buffer.
        if (srcWidth == dstWidth && srcHeight == dstHeight)
            return src;

        var dst = new byte[dstWidth * dstHeight * 4];
        for (var dy = 0; dy < dstHeight; dy++)
        {
            // Long arithmetic keeps dy*srcHeight from overflowing int before the divide.
            var sy = (int)((long)dy * srcHeight / dstHeight);
            var srcRow = sy * srcWidth * 4;
            var dstRow = dy * dstWidth * 4;
            for (var dx = 0; dx < dstWidth; dx++)
            {
                var sx = (int)((long)dx * srcWidth / dstWidth);
                var s = srcRow + sx * 4;
                var d = dstRow + dx * 4;
                dst[d] = src[s];
                dst[d + 1] = src[s + 1];
                dst[d + 2] = src[s + 2];
                dst[d + 3] = src[s + 3];
            }
        }
        return dst;
    }

    /// <summary>
    /// Pace the track to <paramref name="fps"/>: frames arriving sooner than one
    /// frame interval after the last published one are skipped.
    /// </summary>
    public static bool ShouldPublish(DateTime timestampUtc, ref DateTime lastPublishedUtc, int fps)
    {
        // A non-positive fps turns pacing off and every frame is published.
        if (fps <= 0)
            return true;
        // The first frame always goes out and starts the clock.
        if (lastPublishedUtc == default)
        {
            lastPublishedUtc = timestampUtc;
            return true;
        }
        // A timestamp earlier than the last one (clock jump or restart) resets the clock rather
        // than stalling output.
        if (timestampUtc < lastPublishedUtc)
        {
            lastPublishedUtc = timestampUtc;
            return true;
        }
        // One millisecond of slack stops frames that arrive slightly early from being dropped; at
        // 30 fps the interval is about 32.3 ms.
        var minInterval = TimeSpan.FromSeconds(1.0 / fps) - TimeSpan.FromMilliseconds(1);
        if (timestampUtc - lastPublishedUtc < minInterval)
            return false;
        lastPublishedUtc = timestampUtc;
        return true;
    }

    /// <summary>
    /// Video-only bitrate ceiling we advertise to LiveKit. Scaled to pixel rate
    /// (720p ≈ 1.7 Mbps) and clamped so tiny tiles don't starve and 1080p
    /// doesn't explode.
    /// </summary>
    public static long BitrateBps(int width, int height, int fps)
    {
        var pixels = (long)Math.Max(1, width) * Math.Max(1, height);
        // Linear in pixel rate: 1920x1080 at 30 fps gives 1.7M*2.25 = 3.825 Mbps; 640x360 gives
        // 425 kbps.
        var bps = 1_700_000d * pixels / (DefaultWidth * DefaultHeight)
            * (Math.Clamp(fps, 1, 60) / (double)DefaultFps);
        // The result always lands between 400 kbps and 4.5 Mbps.
        return (long)Math.Clamp(bps, 400_000d, 4_500_000d);
    }

    /// <summary>
    /// Clears the low bit so odd sizes round down; anything under 2 becomes 2.
    /// </summary>
    public static int AlignEven(int n) => n >= 2 ? n & ~1 : 2;

    /// <summary>
    /// A black hold frame: fully transparent (A=0) when keyed, opaque otherwise.
    /// </summary>
    public static byte[] HoldBgra(int width, int height, bool keyed)
    {
        width = AlignEven(Math.Max(2, width));
        height = AlignEven(Math.Max(2, height));
        var bytes = new byte[width * height * 4];
        // The zeroed buffer is already transparent black, so only the opaque case has to set alpha
        // to 0xFF.
        if (!keyed)
        {
            for (var i = 3; i < bytes.Length; i += 4)
                bytes[i] = 0xFF;
        }
        return bytes;
    }
}
