using System.Numerics;

namespace TelreLia.MediaNode.Graph;

/// <summary>
/// Meter reading of one audio block: per-channel peak and RMS on a linear 0..1 scale, and for
/// audio-only slots a coarse spectrum for the tile that has no picture to show.
/// </summary>
public sealed class AudioMeterLevels
{
    /// <summary>Number of spectrum bands, spaced logarithmically from 40 Hz up to Nyquist.</summary>
    public const int SpectrumBands = 16;

    private const int MaxFftSize = 1024;
    private const double LowestBandHz = 40;

    public int Channels { get; init; }

    /// <summary>Largest absolute sample per channel.</summary>
    public float[] Peak { get; init; } = Array.Empty<float>();

    /// <summary>Root mean square per channel.</summary>
    public float[] Rms { get; init; } = Array.Empty<float>();

    /// <summary>Largest of <see cref="Peak"/>; 0 without channels.</summary>
    public float PeakMax { get; init; }

    /// <summary>
    /// Band amplitudes of the channel mix (a full-scale sine reads about 1), or null when the
    /// slot also has video.
    /// </summary>
    public float[]? Spectrum { get; init; }

    /// <summary>Measures one interleaved block.</summary>
    /// <param name="frame">The block.</param>
    /// <param name="audioOnly">True when the slot has no video; only then is the spectrum computed.</param>
    public static AudioMeterLevels FromFrame(AudioFrame frame, bool audioOnly)
    {
        ArgumentNullException.ThrowIfNull(frame);
        var channels = Math.Max(0, frame.Channels);
        var peak = new float[channels];
        var rms = new float[channels];
        var frames = frame.FramesPerChannel;
        var pcm = frame.Interleaved;
        for (var ch = 0; ch < channels; ch++)
        {
            float p = 0;
            double sum = 0;
            for (var i = 0; i < frames; i++)
            {
                var s = pcm[i * channels + ch];
                var a = MathF.Abs(s);
                if (a > p)
                    p = a;
                sum += (double)s * s;
            }
            peak[ch] = p;
            rms[ch] = frames > 0 ? (float)Math.Sqrt(sum / frames) : 0f;
        }

        return new AudioMeterLevels
        {
            Channels = channels,
            Peak = peak,
            Rms = rms,
            PeakMax = peak.Length > 0 ? peak.Max() : 0f,
            Spectrum = audioOnly && channels > 0 && frames >= 2
                ? ComputeSpectrum(pcm, channels, frames, frame.SampleRate)
                : null,
        };
    }

    /// <summary>
    /// Hann-windowed FFT over the last power-of-two stretch of the mono mix (at most 1024
    /// frames), folded into <see cref="SpectrumBands"/> bands by their strongest bin.
    /// </summary>
    private static float[] ComputeSpectrum(float[] pcm, int channels, int frames, int sampleRate)
    {
        var n = (int)BitOperations.RoundUpToPowerOf2((uint)Math.Min(frames, MaxFftSize));
        if (n > frames)
            n /= 2;
        var start = frames - n;
        var buf = new Complex[n];
        double windowSum = 0;
        for (var i = 0; i < n; i++)
        {
            double mix = 0;
            var row = (start + i) * channels;
            for (var ch = 0; ch < channels; ch++)
                mix += pcm[row + ch];
            var w = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (n - 1));
            windowSum += w;
            buf[i] = new Complex(mix / channels * w, 0);
        }
        Fft(buf);

        var bands = new float[SpectrumBands];
        var rate = sampleRate > 0 ? sampleRate : 48_000;
        var nyquist = rate / 2.0;
        var low = Math.Min(LowestBandHz, nyquist / 2);
        var binHz = (double)rate / n;
        // The amplitude of a sine is 2|X|/sum(window), so bands read in the same units as Peak.
        var scale = windowSum > 0 ? 2.0 / windowSum : 0;
        for (var k = 1; k < n / 2; k++)
        {
            var hz = k * binHz;
            if (hz < low)
                continue;
            var band = (int)(Math.Log(hz / low) / Math.Log(nyquist / low) * SpectrumBands);
            band = Math.Clamp(band, 0, SpectrumBands - 1);
            var amp = (float)Math.Min(1.0, buf[k].Magnitude * scale);
            if (amp > bands[band])
                bands[band] = amp;
        }
        return bands;
    }

    /// <summary>In-place iterative radix-2 FFT; the length must be a power of two.</summary>
    private static void Fft(Complex[] a)
    {
        var n = a.Length;
        for (int i = 1, j = 0; i < n; i++)
        {
            var bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1)
                j ^= bit;
            j ^= bit;
            if (i < j)
                (a[i], a[j]) = (a[j], a[i]);
        }
        for (var len = 2; len <= n; len <<= 1)
        {
            var step = Complex.FromPolarCoordinates(1, -2 * Math.PI / len);
            for (var i = 0; i < n; i += len)
            {
                var w = Complex.One;
                for (var k = 0; k < len / 2; k++)
                {
                    var u = a[i + k];
                    var v = a[i + k + len / 2] * w;
                    a[i + k] = u + v;
                    a[i + k + len / 2] = u - v;
                    w *= step;
                }
            }
        }
    }
}
