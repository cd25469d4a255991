/*
 * Checks video sources fed by a browser host: the engine reads frames that an external Python
 * script writes into a shared-memory ring. The ring is either one the engine creates through
 * /v1/rings or a path given to the source. ShowsHostFrames adds the source, routes it to an
 * inspect sink, starts the host and waits for the thumbnail to change. The last test writes ring
 * bytes by hand to check which frames TryRead returns.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json.Nodes;
using MediaNode.Tests.Support;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using TelreLia.MediaNode.Ipc;
using Xunit;

namespace MediaNode.Tests;

/// <summary>Browser capture sources fed through a frame ring by the stand-in browser host.</summary>
public sealed class BrowserCaptureTests
{
    private static string BrowserHostScript => EngineProcess.RepoFile("stubs", "browser-host", "browser_host.py");

    /// <summary>
    /// The host script receives the ring path and a page URL as arguments.
    /// </summary>
    private static Process StartBrowserHost(string ringPath) =>
        Process.Start(new ProcessStartInfo("python3") { ArgumentList = { BrowserHostScript, ringPath, "http://127.0.0.1/page" } })!;

    [Fact]
    public async Task BrowserSourceShowsFramesWrittenIntoAPostedRing()
    {
        await using var e = await EngineProcess.StartAsync();
        // The engine creates the ring and returns its path.
        var (_, ring) = await e.PostJsonAsync("/v1/rings", new { sourceId = "in-3", width = 640, height = 360, fps = 30 });
        var path = (string)ring!["path"]!;
        await ShowsHostFrames(e, path, new { id = "in-3", kind = "browser" });
    }

    [Fact]
    public async Task InteractiveSourceShowsFramesWrittenIntoItsGivenRing()
    {
        await using var e = await EngineProcess.StartAsync();
        var path = Path.Combine(e.DataDir, "interactive.ring");
        await ShowsHostFrames(e, path, new { id = "in-3", kind = "evlavel-interactive", ringPath = path, width = 640, height = 360, fps = 30 });
    }

    private static async Task ShowsHostFrames(EngineProcess e, string ringPath, object source)
    {
        Assert.Equal(HttpStatusCode.OK, (await e.PostJsonAsync("/v1/sources", source)).Status);
        await e.PostJsonAsync("/v1/sinks", new { id = "out-0", kind = "inspect" });
        await e.PostJsonAsync("/v1/routes", new { outputId = "out-0", videoInputId = "in-3" });
        // The host starts only after the route exists, and the finally block kills it whatever the
        // outcome.
        using var host = StartBrowserHost(ringPath);
        try
        {
            byte[]? first = null;
            await e.WaitUntilAsync(async () =>
            {
                using var resp = await e.Http.GetAsync("/v1/sources/in-3/thumb?format=png");
                // Without a frame the thumbnail request fails, so the poll keeps waiting.
                if (!resp.IsSuccessStatusCode)
                    return false;
                var png = await resp.Content.ReadAsByteArrayAsync();
                // The first thumbnail is kept, and the wait ends only when a later one differs,
                // which shows that frames keep arriving.
                first ??= png;
                return !png.AsSpan().SequenceEqual(first);
            }, TimeSpan.FromSeconds(15), "a changing browser thumbnail");

            // Even when up to 1280 pixels wide is allowed, the sink's thumbnail stays at the
            // ring's 640x360.
            using var sinkImage = Image.Load<Rgba32>(await e.Http.GetByteArrayAsync("/v1/sinks/out-0/thumb?format=png&maxWidth=1280"));
            Assert.Equal((640, 360), (sinkImage.Width, sinkImage.Height));
            var status = await e.GetJsonAsync("/v1/status");
            var def = status["graph"]!["sources"]!.AsArray().First(s => (string?)s!["id"] == "in-3")!;
            // The stored definition keeps the ring path, however it was set.
            Assert.Equal(ringPath, (string?)def["ringPath"]);
        }
        finally
        {
            host.Kill();
        }
    }

    [Fact]
    public void RingReturnsOnlyCompleteFramesNewerThanTheLastRead()
    {
        var path = Path.Combine(EngineProcess.NewTempDir(), "r.ring");
        // A 2x1 frame, so each of the two slots holds 8 BGRA bytes.
        using var ring = SharedMemoryFrameRing.Create(path, 2, 1, 30, ringSlots: 2);
        using var file = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
        // Writes a 64-bit value at a raw file offset and flushes it before the ring reads.
        void Put(long offset, ulong value)
        {
            file.Position = offset;
            file.Write(BitConverter.GetBytes(value));
            file.Flush();
        }

        ulong last = 0;
        Assert.False(ring.TryRead(ref last, out _));
        // Frame 1 in slot 0, published.
        file.Position = 4096;
        file.Write(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
        Put(64, 1);
        Put(40, 1);
        Assert.True(ring.TryRead(ref last, out var frame));
        // Bgra[4] is the fifth byte written, 5, and last has moved to 1.
        Assert.Equal((1UL, 2, 5), (last, frame!.Width, (int)frame.Bgra[4]));
        // The same frame is not returned twice.
        Assert.False(ring.TryRead(ref last, out _));
        // Frame 2 announced while slot 1 still reads as being written: nothing is returned.
        Put(80, 0);
        Put(40, 2);
        Assert.False(ring.TryRead(ref last, out _));
        // A refused read leaves last unchanged.
        Assert.Equal(1UL, last);
    }
}
