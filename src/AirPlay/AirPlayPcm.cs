namespace TelreLia.MediaNode.AirPlay;

using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

/// <summary>PCM math plus loopback port and SDP helpers for the AirPlay lane.</summary>
public static class AirPlayPcm
{
    /// <summary>AirPlay-2 wire audio: 44.1 kHz, 2 ch, S16BE RTP payload.</summary>
    public const int AirPlayRate = 44100;

    /// <summary>
    /// Output rate of the downstream graph. AirPlay audio is resampled from 44100 to this rate.
    /// </summary>
    public const int GraphRate = 48000;
    public const int Channels = 2;

    /// <summary>
    /// FFmpeg input options before <c>-i</c> for our generated local RTP SDP.
    /// The SDP is local and the protocol whitelist admits only file, UDP, RTP and crypto.
    /// </summary>
    public const string FfmpegRtpExtraArgs = "-protocol_whitelist file,udp,rtp,crypto -f sdp " +
                                             "-fflags +genpts+discardcorrupt+nobuffer " +
                                             "-probesize 500000 -analyzeduration 8000000 " +
                                             "-use_wallclock_as_timestamps 1";

    /// <summary>Decode big-endian s16 → normalised floats in place. Returns sample count.</summary>
    public static int DecodeS16BeAsFloats(ReadOnlySpan<byte> payload, Span<float> dest)
    {
        // Decodes only what both buffers hold. A trailing odd byte is ignored, and surplus payload
        // beyond dest is dropped.
        var pairs = Math.Min(payload.Length / 2, dest.Length);
        for (var i = 0; i < pairs; i++)
            dest[i] = BinaryPrimitives.ReadInt16BigEndian(payload.Slice(i * 2, 2)) / 32768f;
        return pairs;
    }

    /// <summary>
    /// Decode LITTLE-endian s16 → normalised floats. Returns sample count.
    /// </summary>
    public static int DecodeS16LeAsFloats(ReadOnlySpan<byte> payload, Span<float> dest)
    {
        var pairs = Math.Min(payload.Length / 2, dest.Length);
        for (var i = 0; i < pairs; i++)
            dest[i] = BinaryPrimitives.ReadInt16LittleEndian(payload.Slice(i * 2, 2)) / 32768f;
        return pairs;
    }

    /// <summary>Encode normalised floats → little-endian s16 bytes.</summary>
    public static byte[] EncodeS16Le(ReadOnlySpan<float> interleaved)
    {
        var buf = new byte[interleaved.Length * 2];
        for (var i = 0; i < interleaved.Length; i++)
        {
            var f = interleaved[i];
            // Clamps before scaling so an overdriven sample saturates instead of wrapping when
            // cast to short.
            if (f > 1f)
                f = 1f;
            else if (f < -1f)
                f = -1f;
            // Scales by 32767, not 32768, so +1.0 stays in range. -1.0 becomes -32767, which
            // leaves decode/encode slightly asymmetric.
            BinaryPrimitives.WriteInt16LittleEndian(buf.AsSpan(i * 2, 2), (short)(f * 32767f));
        }

        return buf;
    }

    /// <summary>Collapse any mono/surround layout to 2 ch.</summary>
    public static float[] ToStereo(ReadOnlySpan<float> interleaved, int channels)
    {
        if (channels <= 0)
            channels = 1;
        // A trailing partial frame is dropped, e.g. 7 samples at 2 ch give 3 frames.
        var frames = interleaved.Length / channels;
        switch (channels)
        {
            case 2:
                var stereo = new float[frames * 2];
                // Also trims an odd trailing sample from stereo input.
                interleaved.Slice(0, stereo.Length).CopyTo(stereo);
                return stereo;
            default:
                var outBuf = new float[frames * 2];
                if (channels == 1) // mono → both
                {
                    for (var i = 0; i < frames; i++)
                    {
                        var s = interleaved[i];
                        outBuf[i * 2] = s;
                        outBuf[i * 2 + 1] = s;
                    }

                    return outBuf;
                }

                // surround: keep FL/FR, drop the rest.
                for (var i = 0; i < frames; i++)
                {
                    outBuf[i * 2] = interleaved[i * channels];
                    outBuf[i * 2 + 1] = interleaved[i * channels + 1];
                }

                return outBuf;
        }
    }

    /// <summary>A free loopback UDP port.</summary>
    public static int FreeUdpPort()
    {
        // Binding port 0 lets the OS pick a port, which is released when the client is disposed.
        // Another process could take it before FFmpeg binds it.
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    /// <summary>
    /// Minimal RTP-payload-type-96 H.264 SDP for FFmpeg to bind <paramref name="port"/>.
    /// Parameter sets are expected in-band, so none are listed here.
    /// </summary>
    public static string H264Sdp(int port) =>
        "v=0\r\n" +
        "o=- 0 0 IN IP4 127.0.0.1\r\n" +
        "s=BPMediaNode AirPlay\r\n" +
        "c=IN IP4 127.0.0.1\r\n" +
        "t=0 0\r\n" +
        "a=recvonly\r\n" +
        $"m=video {port} RTP/AVP 96\r\n" +
        "a=rtpmap:96 H264/90000\r\n" +
        "a=fmtp:96 packetization-mode=1\r\n";
}
