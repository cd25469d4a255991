using System.Text.Json.Nodes;
using MediaNode.Tests.Support;

namespace MediaNode.Tests;

/// <summary>The headless start: <c>--no-listen --config … --ticks N --inspect ID</c>, run as the README runs it.</summary>
public sealed class HeadlessStartTests
{
    private static async Task<(int Code, JsonNode? Inspect, string Output)> RunGraphAsync(string graphJson, string inspectId = "out-0")
    {
        var dir = EngineProcess.NewTempDir();
        var config = Path.Combine(dir, "graph.json");
        await File.WriteAllTextAsync(config, graphJson);
        var (code, stdout, stderr) = await EngineProcess.RunAsync(
            ["--no-listen", "--data-dir", dir, "--config", config, "--ticks", "5", "--inspect", inspectId]);
        var json = stdout.Split('\n').LastOrDefault(l => l.TrimStart().StartsWith('{'));
        return (code, json is null ? null : JsonNode.Parse(json), stdout + stderr);
    }

    [Fact]
    public async Task TestPatternAndToneReachTheInspectSink()
    {
        var (code, inspect, output) = await RunGraphAsync("""
            {
              // a comment, and camelCase as the README shows
              "sources": [ { "id": "in-0", "kind": "test-pattern", "generatorId": "gen-a" },
                           { "id": "in-1", "kind": "test-tone" } ],
              "sinks": [ { "id": "out-0", "kind": "inspect" } ],
              "routes": [ { "outputId": "out-0", "videoInputId": "in-0", "audioInputId": "in-1" } ],
            }
            """);
        Assert.True(code == 0, output);
        Assert.Equal("gen-a", (string?)inspect!["generatorId"]);
        Assert.True((uint)inspect["frameNumber"]! > 0);
        Assert.True((bool)inspect["hasVideo"]!);
        Assert.True((bool)inspect["hasAudio"]!);
        Assert.InRange((float)inspect["audioPeak"]!, 0.2f, 0.3f);
    }

    [Fact]
    public async Task ExitCodesTellMissingConfigUnknownSinkAndNoRoute()
    {
        var dir = EngineProcess.NewTempDir();
        var missing = await EngineProcess.RunAsync(
            ["--no-listen", "--data-dir", dir, "--config", Path.Combine(dir, "nope.json"), "--ticks", "1"]);
        Assert.Equal(2, missing.ExitCode);

        const string graph = """
            { "sources": [ { "id": "in-0", "kind": "test-pattern" } ],
              "sinks": [ { "id": "out-0", "kind": "inspect" } ] }
            """;
        var unknown = await RunGraphAsync(graph, "out-9");
        Assert.Equal(3, unknown.Code);
        var noRoute = await RunGraphAsync(graph);
        Assert.Equal(4, noRoute.Code);
    }

    [Fact]
    public async Task DisabledSlotsAreKeptButNotOpened()
    {
        var (code, inspect, output) = await RunGraphAsync("""
            { "sources": [ { "id": "in-0", "kind": "test-pattern", "enabled": false } ],
              "sinks": [ { "id": "out-0", "kind": "inspect" } ],
              "routes": [ { "outputId": "out-0", "videoInputId": "in-0" } ] }
            """);
        // The route points at a defined but closed source: the sink gets black without a stamp.
        Assert.True(code == 0, output);
        Assert.Contains("sources=1", output);
        Assert.True((bool)inspect!["hasVideo"]!);
        Assert.Equal("", (string?)inspect["generatorId"]);
    }
}
