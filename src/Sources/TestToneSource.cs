/*
 * Generates a stereo 48 kHz sine tone on demand. Each audio read returns the next block of samples
 * from a single oscillator whose phase persists between calls. Repeated or concurrent readers
 * therefore split one continuous stream rather than each getting their own.
 */
using TelreLia.MediaNode.Graph;

namespace TelreLia.MediaNode.Sources;

/// <summary>Sine-wave test-tone endpoint. The sine oscillator is continuous across
/// reads — one stream per source.</summary>
public sealed class TestToneSource : IMediaSource
{
    public const int DefaultSampleRate = 48_000;

    private readonly float _frequencyHz;
    private readonly float _amplitude;
    private readonly int _samplesPerTick;
    private double _phase;
    private readonly object _gate = new();

    public TestToneSource(SourceDefinition def)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(def.Id);
        Id = def.Id;
        Kind = "test-tone";
        Label = string.IsNullOrWhiteSpace(def.Label) ? def.Id : def.Label;
        GeneratorId = string.IsNullOrWhiteSpace(def.GeneratorId) ? def.Id : def.GeneratorId!;
        _frequencyHz = def.FrequencyHz > 0 ? def.FrequencyHz : 1000f;
        _amplitude = 0.25f;
        SampleRate = DefaultSampleRate;
        Channels = 2;
        var fps = Math.Clamp(def.Fps <= 0 ? 30 : def.Fps, 1, 120);
        // Block size is the sample rate divided by the clamped fps, using integer division: 30 fps
        // gives 1600 frames per read, and 7 fps gives 6857.
        _samplesPerTick = Math.Max(1, SampleRate / fps);
    }

    public string Id { get; }
    public string Kind { get; }
    public string Label { get; }
    public string GeneratorId { get; }
    public int SampleRate { get; }
    public int Channels { get; }
    public bool HasVideo => false;
    public bool HasAudio => true;
    public bool IsOpen => true;
    public string? Error => null;

    public Task OpenAsync(CancellationToken ct = default) => Task.CompletedTask;

    public bool TryGetVideo(out VideoFrame? frame) { frame = null; return false; }

    public bool TryGetAudio(out AudioFrame? frame)
    {
        lock (_gate)
        {
            var interleaved = new float[_samplesPerTick * Channels];
            // Phase step per sample. At the default 1000 Hz this is 2π·1000/48000, about 0.131
            // radians.
            var inc = 2 * Math.PI * _frequencyHz / SampleRate;
            for (var i = 0; i < _samplesPerTick; i++)
            {
                var s = (float)(Math.Sin(_phase) * _amplitude);
                _phase += inc;
                // Wrapping keeps the accumulated phase within about one turn, so precision does
                // not degrade over long runs.
                if (_phase > 2 * Math.PI) _phase -= 2 * Math.PI;
                // Every channel gets the same sample, written at index i * Channels + ch.
                for (var ch = 0; ch < Channels; ch++)
                    interleaved[i * Channels + ch] = s;
            }
            frame = new AudioFrame
            {
                Interleaved = interleaved,
                Channels = Channels,
                SampleRate = SampleRate,
                TimestampUtc = DateTime.UtcNow,
            };
            return true;
        }
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
