namespace TelreLia.Core.Intercom;

/// <summary>
/// Merges a subscribed fill track and its mask track back into BGRA with alpha. The video and mask
/// readers call it from their own tasks.
/// </summary>
public sealed class WebRtcAlphaCompositor
{
    private readonly object _gate = new();
    private byte[]? _fill;
    private int _fillWidth;
    private int _fillHeight;
    private volatile bool _expectMask;

    /// <summary>Set once a mask track is seen; until then fill frames pass straight through.</summary>
    public bool ExpectMask
    {
        get => _expectMask;
        set => _expectMask = value;
    }

    /// <summary>
    /// Offers one fill or mask frame; true when a finished frame is ready in
    /// <paramref name="frame"/>.
    /// </summary>
    public bool TryPush(bool isMask, byte[] bgra, int width, int height, out byte[] frame, out int outWidth, out int outHeight)
    {
        frame = Array.Empty<byte>();
        outWidth = 0;
        outHeight = 0;
        int n = width * height * 4;
        if (bgra is null || width <= 0 || height <= 0 || bgra.Length < n)
            return false;

        lock (_gate)
        {
            if (!isMask)
            {
                if (!_expectMask)
                {
                    frame = bgra;
                    outWidth = width;
                    outHeight = height;
                    return true;
                }

                // The latest colour frame waits for its mask; an older one still waiting is
                // replaced, so the output never lags more than one frame.
                _fill = bgra;
                _fillWidth = width;
                _fillHeight = height;
                return false;
            }

            // A mask without a colour frame of its size has nothing to key.
            if (_fill is null || _fillWidth != width || _fillHeight != height)
                return false;

            var merged = new byte[n];
            Buffer.BlockCopy(_fill, 0, merged, 0, n);
            for (int p = 3; p < n; p += 4)
            {
                // The mask is grey, so its green byte is its luma: the fill's alpha.
                merged[p] = bgra[p - 2];
            }

            frame = merged;
            outWidth = width;
            outHeight = height;
            return true;
        }
    }
}
