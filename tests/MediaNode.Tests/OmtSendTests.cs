using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using MediaNode.Tests.Support;
using TelreLia.Core.Media.TestPatterns;
using Xunit;

namespace MediaNode.Tests;

/// <summary>The <c>omt</c> sink, through the engine started as the README says.</summary>
public sealed class OmtSendTests
{
    [Fact]
    public async Task OmtSinkSendsThePatternToAConnectedReceiver()
    {
        var dataDir = EngineProcess.NewTempDir("omt");
        Directory.CreateDirectory(Path.Combine(dataDir, "omt"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "stand-ins", "libomtnet.dll"), Path.Combine(dataDir, "omt", "libomtnet.dll"));
        await using var engine = await EngineProcess.StartAsync(dataDir: dataDir);

        await engine.PostJsonAsync("/v1/sources", new { id = "in-0", kind = "test-pattern", generatorId = "gen-omt", width = 160, height = 90 });
        var (_, sink) = await engine.PostJsonAsync("/v1/sinks", new { id = "out-0", kind = "omt", name = "omt-test" });
        Assert.True((bool)sink!["isOpen"]!, engine.Output);
        await engine.PostJsonAsync("/v1/routes", new { outputId = "out-0", videoInputId = "in-0" });

        var line = await engine.WaitForLineAsync(l => l.Contains("OMT sender 'omt-test' open at"), TimeSpan.FromSeconds(10));
        var port = int.Parse(Regex.Match(line, @"127\.0\.0\.1:(\d+)").Groups[1].Value);
        using var client = new TcpClient();
        await client.ConnectAsync("127.0.0.1", port);
        var stream = client.GetStream();
        stream.ReadTimeout = 10_000;
        var header = new byte[32];
        stream.ReadExactly(header);
        var width = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(0));
        var height = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
        Assert.Equal((160, 90, 640), (width, height, BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(8))));
        var data = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(28))];
        stream.ReadExactly(data);

        Assert.True(VideoFrameIdentity.TryRead(data, width, height, out var generator, out _, out _));
        Assert.Equal("gen-omt", generator);
        // Below the identity stamp the picture is the generator's static bars.
        var expected = new VideoTestPatternGenerator("gen-omt", 160, 90, VideoTestPatternKind.SmpteBars).NextBgra(DateTime.UtcNow);
        var stampBytes = VideoFrameIdentity.StampHeight * width * 4;
        Assert.True(expected.AsSpan(stampBytes).SequenceEqual(data.AsSpan(stampBytes)));
    }

    [Fact]
    public async Task WithoutTheRuntimeTheCatalogSaysSoAndTheSinkReportsAnError()
    {
        await using var engine = await EngineProcess.StartAsync();

        var (status, sink) = await engine.PostJsonAsync("/v1/sinks", new { id = "out-0", kind = "omt" });
        Assert.Equal(System.Net.HttpStatusCode.OK, status);
        Assert.False((bool)sink!["isOpen"]!);
        Assert.Equal("OMT runtime not found", (string?)sink["error"]);

        var catalog = await engine.GetJsonAsync("/v1/catalog");
        var omt = catalog["sinks"]!.AsArray().Single(e => (string?)e!["kind"] == "omt")!;
        Assert.False((bool)omt["available"]!);
        Assert.Equal("OMT runtime not found", (string?)omt["unavailableReason"]);
    }
}
