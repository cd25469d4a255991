using TelreLia.MediaNode.Render;
using TelreLia.VideoSource;
using Xunit;

namespace MediaNode.Tests;

/// <summary>DrmOverlayRenderer, the library piece the README's example shows.</summary>
public sealed class DrmOverlayTests
{
    private static BaseVideoFrame WhiteFrame(int width, int height)
    {
        var rgba = new byte[width * height * 4];
        Array.Fill(rgba, (byte)255);
        return new BaseVideoFrame { Width = width, Height = height, Rgba = rgba };
    }

    /// <summary>Rows from the top that the strip changed in column 0 (the strip sits at the top-left).</summary>
    private static int StripRows(BaseVideoFrame f) =>
        Enumerable.Range(0, f.Height).TakeWhile(y => f.Rgba[y * f.Width * 4] != 255).Count();

    private static int StripColumns(BaseVideoFrame f) =>
        Enumerable.Range(0, f.Width).TakeWhile(x => f.Rgba[x * 4] != 255).Count();

    [Fact]
    public void StripLandsOnNetworkSourcesOnlyByDefault()
    {
        var renderer = new DrmOverlayRenderer();
        renderer.ApplySettings(new DrmSettings { Scale = 1f });

        // 1920 wide: a logo of 80 px, so an 80-row strip four logos wide.
        var rtsp = WhiteFrame(1920, 200);
        renderer.ApplyInPlace("rtsp-cam1", SourceOrigin.LiveKit, rtsp);
        Assert.Equal((80, 320), (StripRows(rtsp), StripColumns(rtsp)));

        var hls = WhiteFrame(1920, 200);
        renderer.ApplyInPlace("hls-feed", SourceOrigin.Unknown, hls);
        Assert.Equal(80, StripRows(hls));

        var other = WhiteFrame(1920, 200);
        renderer.ApplyInPlace("ndi-cam1", SourceOrigin.LiveKit, other);
        Assert.Equal(0, StripRows(other));
    }

    [Fact]
    public void SourceListNamesTheOneSourceExactly()
    {
        var renderer = new DrmOverlayRenderer();
        renderer.ApplySettings(new DrmSettings { SourceList = " cam1 ", Scale = 1f });

        var named = WhiteFrame(640, 100);
        renderer.ApplyInPlace("cam1", SourceOrigin.LiveKit, named);
        Assert.Equal(50, StripRows(named));

        var otherCase = WhiteFrame(640, 100);
        renderer.ApplyInPlace("Cam1", SourceOrigin.LiveKit, otherCase);
        var network = WhiteFrame(640, 100);
        renderer.ApplyInPlace("rtsp-cam2", SourceOrigin.LiveKit, network);
        Assert.Equal((0, 0), (StripRows(otherCase), StripRows(network)));
    }

    [Fact]
    public void EmbeddedSourcesAreLeftAlone()
    {
        // The caller gates on NeedsOutgoingOverlay: Embedded frames share the producer's buffer.
        var renderer = new DrmOverlayRenderer();
        renderer.ApplySettings(new DrmSettings { Scale = 1f });
        Assert.False(renderer.NeedsOutgoingOverlay("rtsp-cam1", SourceOrigin.Embedded));
        Assert.True(renderer.NeedsOutgoingOverlay("rtsp-cam1", SourceOrigin.LiveKit));
        Assert.False(renderer.NeedsOutgoingOverlay("ndi-cam1", SourceOrigin.LiveKit));
    }

    [Theory]
    [InlineData(0f)]
    [InlineData(-1f)]
    public void NoStripForAScaleOfZeroOrLess(float scale)
    {
        var renderer = new DrmOverlayRenderer();
        renderer.ApplySettings(new DrmSettings { Scale = scale });
        var frame = WhiteFrame(1920, 200);
        renderer.ApplyInPlace("rtsp-cam1", SourceOrigin.LiveKit, frame);
        Assert.Equal(0, StripRows(frame));
        Assert.False(renderer.HasLayer);
    }

    [Fact]
    public void StripIsRebuiltOnlyWhenTheSettingsChange()
    {
        var renderer = new DrmOverlayRenderer();
        renderer.ApplySettings(new DrmSettings { Scale = 1f });
        renderer.ApplyInPlace("rtsp-cam1", SourceOrigin.LiveKit, WhiteFrame(3840, 200));

        // Equal settings keep the layer built for the first (4K, 150 px logo) frame, whatever the
        // later frame's width.
        renderer.ApplySettings(new DrmSettings { Scale = 1f });
        Assert.True(renderer.HasLayer);
        var kept = WhiteFrame(640, 200);
        renderer.ApplyInPlace("rtsp-cam1", SourceOrigin.LiveKit, kept);
        Assert.Equal(150, StripRows(kept));

        // Changed settings drop it; the next frame builds a new one at its own width.
        renderer.ApplySettings(new DrmSettings { Scale = 2f });
        Assert.False(renderer.HasLayer);
        var rebuilt = WhiteFrame(640, 200);
        renderer.ApplyInPlace("rtsp-cam1", SourceOrigin.LiveKit, rebuilt);
        Assert.Equal(100, StripRows(rebuilt));
    }
}
