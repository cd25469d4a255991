/*
 * Exercises the graph's building blocks in process, without an engine: the AvRouter routing table,
 * SinkDefinition's delay clamp, the frame identity stamp, GraphDefinition file loading, and
 * MediaGraph application and slot lifecycle. The MediaGraph tests use the temp path as data dir
 * and call Tick themselves, so frames appear only after an explicit tick.
 */
using TelreLia.Core.Media.TestPatterns;
using TelreLia.MediaNode;
using TelreLia.MediaNode.Graph;

namespace MediaNode.Tests;

/// <summary>The rules the graph rests on: router, delay clamp, identity stamp, graph JSON, slot lifecycle.</summary>
public sealed class CoreGraphTests
{
    [Fact]
    public void RouterSetsReplacesRemovesAndSnapshotsCopies()
    {
        var r = new AvRouter(8, 4);
        r.SetRoute("out-0", "in-0", "in-1");
        // An audio input of only whitespace is stored as no audio, as the null read below shows.
        r.SetRoute("webrtc-abc", "in-2", " ");
        Assert.Equal("in-0", r.GetVideoSource("out-0"));
        Assert.Null(r.GetAudioSource("webrtc-abc"));

        // SetRoute replaces both legs.
        r.SetRoute("out-0", "in-3", null);
        Assert.Equal("in-3", r.GetVideoSource("out-0"));
        Assert.Null(r.GetAudioSource("out-0"));

        // Snapshot hands out copies: editing one leaves the router's own route unchanged.
        var snap = r.Snapshot();
        snap[0].VideoInputId = "changed";
        Assert.NotEqual("changed", r.GetVideoSource(snap[0].OutputId));

        // Removing an input clears it from every route that used it. The empty snapshot at the end
        // shows that a route left with no inputs, or whose output was removed, is not kept.
        r.RemoveInput("in-2");
        Assert.Null(r.GetVideoSource("webrtc-abc"));
        r.RemoveOutput("out-0");
        Assert.Null(r.GetVideoSource("out-0"));
        Assert.Empty(r.Snapshot());
    }

    [Theory]
    [InlineData(-5, 0)]
    [InlineData(250, 250)]
    [InlineData(int.MaxValue, SinkDefinition.MaxDelayMs)]
    public void DelayClampKeepsDelaysInRange(int ms, int expected) =>
        Assert.Equal(expected, SinkDefinition.ClampDelayMs(ms));

    [Fact]
    public void IdentityStampRoundTripsAndBlackHasNone()
    {
        var frame = new VideoTestPatternGenerator("gen-x", 320, 180, VideoTestPatternKind.ColorBars).NextBgra(DateTime.UtcNow);
        // The first frame of a new generator carries its id, frame number 1 and positive ticks.
        Assert.True(VideoFrameIdentity.TryRead(frame, 320, 180, out var id, out var n, out var ticks));
        Assert.Equal("gen-x", id);
        Assert.Equal(1u, n);
        Assert.True(ticks > 0);

        // An all-zero 320 x 180 BGRA buffer has no readable stamp.
        Assert.False(VideoFrameIdentity.TryRead(new byte[320 * 180 * 4], 320, 180, out _, out _, out _));
    }

    [Fact]
    public void GraphFileReadsCommentsCamelCaseAndMissingLists()
    {
        var path = Path.GetTempFileName();
        // The file mixes in a line comment, trailing commas, property names in other cases
        // ("Sources", "ID") and a null routes list. Loading it gives defaults of 8 input and 4
        // output slots, Enabled true, and empty lists for both missing and null sinks and routes.
        File.WriteAllText(path, """
            // slot counts and lists left out
            { "Sources": [ { "ID": "in-0", "kind": "test-tone", "frequencyHz": 440, }, ], "routes": null }
            """);
        var def = GraphDefinition.LoadFile(path);
        Assert.Equal(8, def.InputSlots);
        Assert.Equal(4, def.OutputSlots);
        Assert.Equal("in-0", Assert.Single(def.Sources).Id);
        Assert.Equal(440f, def.Sources[0].FrequencyHz);
        Assert.True(def.Sources[0].Enabled);
        Assert.Empty(def.Sinks);
        Assert.Empty(def.Routes);
    }

    [Fact]
    public async Task PatternKindsDrawDifferentPictures()
    {
        // All three sources share generator id "g" and size, so only the pattern kind differs
        // between them.
        await using var graph = new MediaGraph(new MediaGraphOptions { DataDir = Path.GetTempPath() });
        var kinds = new[] { "smpte-bars", "color-bars", "frame-counter" };
        await graph.ApplyAsync(new GraphDefinition
        {
            Sources = kinds.Select((k, i) => new SourceDefinition { Id = $"in-{i}", Kind = "test-pattern", PatternKind = k, GeneratorId = "g", Width = 320, Height = 180 }).ToList(),
        });
        graph.Tick();
        var pictures = Enumerable.Range(0, 3).Select(i =>
        {
            // Compares rows 8 to 15 of each frame as hex text, and all three must differ.
            Assert.True(graph.TryGetLastVideo($"in-{i}", out var f));
            // Below the identity stamp's rows.
            return Convert.ToHexString(f.Bgra.AsSpan(f.Stride * 8, f.Stride * 8));
        }).ToList();
        Assert.Equal(3, pictures.Distinct().Count());
    }

    [Fact]
    public async Task ApplyStartStopAndRemoveSlots()
    {
        await using var graph = new MediaGraph(new MediaGraphOptions { DataDir = Path.GetTempPath() });
        await graph.ApplyAsync(new GraphDefinition
        {
            Sources = [new() { Id = "in-0", Kind = "test-pattern", GeneratorId = "gen-s" }, new() { Id = "in-1", Kind = "test-tone" }],
            Sinks = [new() { Id = "out-0", Kind = "inspect" }],
            Routes = [new() { OutputId = "out-0", VideoInputId = "in-0", AudioInputId = "in-1" }],
        });
        // The tick is needed before the inspect sink holds a stamped frame from gen-s.
        graph.Tick();
        var inspect = graph.GetInspectSink("out-0")!;
        Assert.True(inspect.TryReadIdentity(out var gen, out _, out _));
        Assert.Equal("gen-s", gen);

        // Stop keeps the definition, disables it, and cuts the outputs to black and silence.
        Assert.True(await graph.StopSlotAsync("in-0"));
        // Stopping in-1 is what brings the inspect sink's audio peak down to 0.
        Assert.True(await graph.StopSlotAsync("in-1"));
        Assert.False(graph.GetSourceDefinition("in-0")!.Enabled);
        Assert.Null(graph.GetSource("in-0"));
        Assert.False(inspect.TryReadIdentity(out _, out _, out _));
        Assert.Equal(0f, inspect.AudioPeak());
        // Stopping or starting an unknown id returns false rather than throwing.
        Assert.False(await graph.StopSlotAsync("nope"));

        Assert.True(await graph.StartSlotAsync("in-0"));
        Assert.True(graph.GetSourceDefinition("in-0")!.Enabled);
        // A restarted source shows at the sink only after the next tick.
        graph.Tick();
        Assert.True(inspect.TryReadIdentity(out _, out _, out _));
        Assert.False(await graph.StartSlotAsync("nope"));

        // Removing the slot drops its definition and every route that used it for video.
        await graph.RemoveSlotAsync("in-0");
        Assert.Null(graph.GetSourceDefinition("in-0"));
        Assert.DoesNotContain(graph.Snapshot().Routes, r => r.VideoInputId == "in-0");
    }
}
