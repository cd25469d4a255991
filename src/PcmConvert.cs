/*
 * Converts between interleaved float samples and signed 16-bit PCM, as shorts or raw bytes.
 */
namespace TelreLia.MediaNode;

internal static class PcmConvert
{
    public static short[] ToPcm16(ReadOnlySpan<float> interleaved)
    {
        var pcm = new short[interleaved.Length];
        for (var i = 0; i < interleaved.Length; i++)
        {
            var v = interleaved[i];
            if (v > 1f) v = 1f;
            else if (v < -1f) v = -1f;
            // Clamps to [-1, 1], scales by 32767 and truncates toward zero: 0.5 becomes 16383 and
            // 1.5 becomes 32767.
            pcm[i] = (short)(v * 32767f);
        }
        return pcm;
    }

    public static byte[] ToPcm16Bytes(ReadOnlySpan<float> interleaved)
    {
        var shorts = ToPcm16(interleaved);
        var bytes = new byte[shorts.Length * 2];
        // BlockCopy writes the shorts in machine byte order.
        Buffer.BlockCopy(shorts, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    public static float[] FromPcm16(byte[] pcm16, int channels, int sampleCount)
    {
        // Takes the smaller of the sample count in the buffer and sampleCount × channels; a
        // channel count of zero or less is treated as 1.
        var total = Math.Min(pcm16.Length / 2, sampleCount * Math.Max(1, channels));
        var floats = new float[total];
        for (var i = 0; i < total; i++)
        {
            // Reads each sample as little-endian and divides by 32768, so -32768 becomes -1.0.
            var s = (short)(pcm16[i * 2] | (pcm16[i * 2 + 1] << 8));
            floats[i] = s / 32768f;
        }
        return floats;
    }
}
