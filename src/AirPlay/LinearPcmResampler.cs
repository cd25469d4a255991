namespace TelreLia.MediaNode.AirPlay;

/// <summary>
/// Linear-interpolation PCM rate converter (e.g. 44.1 kHz → 48 kHz).
///
/// Stateful: carries the fractional phase and any unconsumed input frames across calls.
/// </summary>
public sealed class LinearPcmResampler
{
    private readonly int _channels;
    private readonly double _step;          // input frames advanced per output frame
    private double _frac;
    private readonly List<float> _hold = new(); // unconsumed input frames

    public LinearPcmResampler(int channels, int inRate, int outRate)
    {
        _channels = Math.Max(1, channels);
        // A non-positive rate degrades to passthrough. For 44100→48000 the step is 0.91875, so
        // about 1.088 output frames are produced per input frame.
        _step = inRate <= 0 || outRate <= 0 ? 1d : (double)inRate / outRate;
    }

    public float[] Resample(ReadOnlySpan<float> interleaved)
    {
        // Input shorter than one frame yields nothing and is not kept in the hold.
        if (interleaved.Length < _channels)
            return [];

        // In passthrough the hold and phase are untouched, so no state carries across calls.
        if (Math.Abs(_step - 1d) < 1e-9) // passthrough
        {
            var copy = new float[interleaved.Length];
            interleaved.CopyTo(copy);
            return copy;
        }

        for (var i = 0; i < interleaved.Length; i++)
            _hold.Add(interleaved[i]);
        // Bound the hold so a stalled caller can't grow it without limit.
        if (_hold.Count > 192000)
        {
            // Keeps the newest 192000 samples (e.g. 96000 stereo frames, 2 s at 48 kHz) and resets
            // the phase, accepting a discontinuity.
            _hold.RemoveRange(0, _hold.Count - 192000);
            _frac = 0d;
        }

        var availFrames = _hold.Count / _channels;
        var output = new List<float>((int)Math.Max(8, availFrames / _step + 2) * _channels);
        // Interpolation needs frame i+1, so the last held frame waits for the next call.
        while (_frac + 1d < availFrames) // need frames [i] and [i+1] with i = floor(_frac)
        {
            var i = (int)_frac;
            var f = _frac - i;
            var i1 = i + 1;
            for (var ch = 0; ch < _channels; ch++)
            {
                var a = _hold[i * _channels + ch];
                var b = _hold[i1 * _channels + ch];
                output.Add((float)(a + (b - a) * f));
            }

            _frac += _step;
        }

        var drop = (int)_frac; // whole input frames fully consumed
        // Keeps the last partially used frame so the next call can interpolate across the call
        // boundary.
        if (drop > 0 && drop < availFrames)
        {
            _hold.RemoveRange(0, drop * _channels);
            _frac -= drop;
        }
        else if (drop >= availFrames && _hold.Count > _channels)
        {
            // Fast-forward (step > 1): don't leave bursts unbounded in memory.
            var trim = _hold.Count - _channels;
            _hold.RemoveRange(0, trim);
            // Keeps only the last frame and shifts the phase back by the frames removed, so an
            // overshoot beyond the buffer carries into the next call.
            _frac = Math.Max(0d, _frac - (double)trim / _channels);
        }

        return [.. output];
    }
}
