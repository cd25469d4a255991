/*
 * Exercises the media engine's show-server integration end to end, plus the pure helpers behind
 * it. Most async tests start a local show server and the engine as child processes, connect them
 * over HTTP, gRPC or OSC, publish a test pattern and tone as a WebRTC output, then subscribe to it
 * again and poll an inspect sink until the pattern's stamp and audio come back. The private
 * helpers are meant to run in order: connect, add pattern and tone, publish, find the single seat,
 * subscribe and inspect. The synchronous tests call the alpha split, compositor, identity, drop
 * latch and URL builder directly, without any processes. ShowServerProcess owns the server process
 * and an HttpClient that logs in on first use and keeps the bearer token for later calls.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using MediaNode.Tests.Support;
using TelreLia.Core.Intercom;
using TelreLia.Io.Media;
using TelreLia.MediaNode.Osc;
using TelreLia.MediaNode.Protocol;
using Xunit;

namespace MediaNode.Tests;

/// <summary>
/// WebRTC contribute and subscribe through the show server: the engine and the stand-in show server
/// run as child processes, as the README starts them; the LiveKit stand-in keeps rooms in the engine.
/// </summary>
public sealed class WebRtcShowServerTests
{
    /// <summary>
    /// Credentials the show server is launched with in StartAsync; the engine must send the same
    /// pair for a connect to succeed.
    /// </summary>
    private const string User = "operator";
    private const string Pass = "s3cret";

    [Fact]
    public async Task ConnectWithCredentialsAndRejectWrongPassword()
    {
        await using var ss = await ShowServerProcess.StartAsync();
        await using var engine = await EngineProcess.StartAsync();

        // The wrong password comes first and must give 401 with connected false and a non-empty
        // error text; the correct password is then tried against the same engine.
        var (bad, badBody) = await engine.PostJsonAsync("/v1/showserver/connect", new { baseUrl = ss.BaseUrl, username = User, password = "wrong" });
        Assert.Equal(HttpStatusCode.Unauthorized, bad);
        Assert.False((bool)badBody!["connected"]!);
        Assert.False(string.IsNullOrEmpty((string?)badBody["error"]));

        var (ok, body) = await engine.PostJsonAsync("/v1/showserver/connect", new { baseUrl = ss.BaseUrl, username = User, password = Pass });
        Assert.Equal(HttpStatusCode.OK, ok);
        Assert.True((bool)body!["connected"]!);
    }

    [Fact]
    public async Task ContributeIsSubscribedBackWithIdentityAndToneThenSeatIsDeleted()
    {
        await using var ss = await ShowServerProcess.StartAsync();
        await using var engine = await ConnectedEngineAsync(ss);
        await AddPatternAndToneAsync(engine);

        // Publishes pattern in-0 as video and tone in-2 as audio at 320x180, 30 fps. On failure,
        // the assert message shows the whole response.
        var (_, output) = await engine.PostJsonAsync("/v1/webrtc/outputs", new
        {
            id = "out-0", displayName = "Program", videoInputId = "in-0", audioInputId = "in-2", width = 320, height = 180, fps = 30,
        });
        Assert.True((bool)output!["isOpen"]!, output.ToJsonString());

        // SingleSourceAsync fails unless exactly one seat exists. The seat must be live and carry
        // a ContributeIdentity-prefixed identity, and the show server's own list must report the
        // same id.
        var seat = await SingleSourceAsync(engine);
        Assert.True((bool)seat["live"]!);
        Assert.StartsWith(ContributeIdentity.Prefix, (string)seat["identity"]!);
        var sources = await ss.GetAsync("/api/v1/webrtc/sources");
        Assert.Equal((string?)seat["id"], (string?)sources.AsArray().Single()!["id"]);

        // Subscribes to the seat by its show-server id, so the media travels out through the room
        // and back in as in-1, feeding inspect sink out-1.
        await SubscribeAndInspectAsync(engine, new { id = "in-1", kind = "webrtc", showServerSourceId = (string)seat["id"]! });
        await engine.WaitUntilAsync(async () =>
        {
            var r = await engine.GetJsonAsync("/v1/inspect/out-1");
            // "gen-a" is the generatorId given to in-0, so seeing it as producer proves the video
            // round trip. hasAudio together with a peak above 0.05 proves the tone came back as
            // well.
            return (string?)r["producer"] == "gen-a" && (bool)r["hasAudio"]! && (float)r["audioPeak"]! > 0.05f;
        }, TimeSpan.FromSeconds(20), "the pattern's id and the tone through the room");

        // Deleting the output must also remove its seat on the show server, which is polled for up
        // to 10 seconds.
        using (var del = await engine.Http.DeleteAsync("/v1/webrtc/outputs/out-0"))
            Assert.True(del.IsSuccessStatusCode);
        await engine.WaitUntilAsync(async () => (await ss.GetAsync("/api/v1/webrtc/sources")).AsArray().Count == 0,
            TimeSpan.FromSeconds(10), "the seat to be deleted");
    }

    [Fact]
    public async Task KeyedOutputCarriesMaskThatTheSubscriberMergesBack()
    {
        await using var ss = await ShowServerProcess.StartAsync();
        await using var engine = await ConnectedEngineAsync(ss);
        await AddPatternAndToneAsync(engine);
        // A keyed output with no audio input; its seat must be reported with subKind "keyed".
        var (_, output) = await engine.PostJsonAsync("/v1/webrtc/outputs", new
        {
            id = "out-0", displayName = "Keyed", keyed = true, videoInputId = "in-0", width = 320, height = 180,
        });
        Assert.True((bool)output!["isOpen"]!, output.ToJsonString());
        var seat = await SingleSourceAsync(engine);
        Assert.Equal("keyed", (string?)seat["subKind"]);

        // Once the mask track is seen, the subscriber only emits frames merged with a mask, so
        // the pattern's stamp arriving proves both tracks travelled and were joined.
        await SubscribeAndInspectAsync(engine, new { id = "in-1", kind = "webrtc", showServerSourceId = (string)seat["id"]! });
        await engine.WaitUntilAsync(async () => (string?)(await engine.GetJsonAsync("/v1/inspect/out-1"))["producer"] == "gen-a",
            TimeSpan.FromSeconds(20), "keyed frames through the room");
    }

    [Fact]
    public void AlphaSurvivesTheSplitIntoFillAndMaskAndTheMerge()
    {
        // Pixel i gets B=10i, G=20, R=30 and A=36i. For i=7 that is B=70 and A=252, so every value
        // fits in a byte and each alpha is different.
        const int w = 4, h = 2;
        var bgra = new byte[w * h * 4];
        for (var i = 0; i < w * h; i++)
        {
            bgra[i * 4] = (byte)(10 * i);
            bgra[i * 4 + 1] = 20;
            bgra[i * 4 + 2] = 30;
            bgra[i * 4 + 3] = (byte)(i * 36);
        }
        WebRtcAlpha.SplitFillAndMask(bgra, w, h, out var fill, out var mask);
        // After the split, the fill has alpha forced to 255 on every pixel; the alpha values now
        // have to travel in the mask.
        Assert.All(Enumerable.Range(0, w * h), i => Assert.Equal(255, fill[i * 4 + 3]));

        var compositor = new WebRtcAlphaCompositor();
        // Without ExpectMask, a fill frame is passed through as the very same array instance.
        Assert.True(compositor.TryPush(false, fill, w, h, out var passed, out _, out _));
        Assert.Same(fill, passed);

        compositor.ExpectMask = true;
        // With ExpectMask set, a fill alone yields no frame, and a 2x2 mask that does not match
        // the 4x2 size is rejected.
        Assert.False(compositor.TryPush(false, fill, w, h, out _, out _, out _));
        Assert.False(compositor.TryPush(true, new byte[2 * 2 * 4], 2, 2, out _, out _, out _));
        // The matching mask then yields a 4x2 frame equal byte for byte to the original BGRA,
        // alpha included.
        Assert.True(compositor.TryPush(true, mask, w, h, out var merged, out var ow, out var oh));
        Assert.Equal((w, h), (ow, oh));
        Assert.Equal(bgra, merged);
    }

    [Fact]
    public void ContributeIdentityNormalizeIsIdempotentAndPreviewsAreNoLoop()
    {
        // Normalizing the result again must change nothing, and the result must contain no spaces.
        var once = ContributeIdentity.Normalize(" Studio A ", "JalroLor");
        Assert.Equal(once, ContributeIdentity.Normalize(once, "JalroLor"));
        Assert.DoesNotContain(' ', once);
        var fresh = ContributeIdentity.NewMediaNodeIdentity();
        // A fresh media-node identity is already normalized, differs on each call, and is not a
        // loop identity; only a name with LoopPrefix counts as a loop.
        Assert.Equal(fresh, ContributeIdentity.Normalize(fresh, "JalroLor"));
        Assert.NotEqual(fresh, ContributeIdentity.NewMediaNodeIdentity());
        Assert.False(IntercomSourceShare.IsLoopIdentity(fresh));
        Assert.True(IntercomSourceShare.IsLoopIdentity(IntercomSourceShare.LoopPrefix + "x"));

        // Before MarkConnected, even a disconnect is not a drop. After it, only a transition from
        // disconnected is a drop, and only the first one is reported.
        var latch = new LiveKitConnectDropLatch();
        Assert.False(latch.IsDrop(fromDisconnected: true));
        latch.MarkConnected();
        Assert.False(latch.IsDrop(fromDisconnected: false));
        Assert.True(latch.IsDrop(fromDisconnected: true));
        Assert.False(latch.IsDrop(fromDisconnected: true));
    }

    [Fact]
    public void CaptureUrlPrefersTheDisplayUrlAndAddsARequiredKey()
    {
        // With the fourth field true and no display URL, the URL is built from base, interactive
        // id and display id, and "k y" is appended as key=k%20y.
        var byPath = InteractiveCaptureUrlBuilder.FromDto("http://ss", new("quiz", "d1", "k y", true, null, null));
        Assert.Equal("http://ss/interactives/quiz/displays/d1?key=k%20y", byPath);
        // When a display URL is given, it is returned unchanged, and the path "/p" and base are
        // not used.
        var byUrl = InteractiveCaptureUrlBuilder.FromDto("http://ss", new("quiz", "d1", "k", false, "http://cdn/x?a=1", "/p"));
        Assert.Equal("http://cdn/x?a=1", byUrl);
    }

    /// <summary>Four-channel audio goes into the two-channel track as its first two channels.</summary>
    [Fact]
    public async Task ContributedAudioIsSentInTheTrackChannelCount()
    {
        // A fresh room name keeps this test apart from any other room on the same RTC server.
        var room = $"ch-{Guid.NewGuid():N}";
        // RunContinuationsAsynchronously keeps the awaiting test from continuing inline on the
        // audio stream's read loop.
        var first = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        var listener = new LiveKit.Rtc.Room();
        // Once the listener subscribes the audio track, it reads it as 48 kHz stereo; only the
        // first chunk counts, because later TrySetResult calls do nothing.
        listener.TrackSubscribed += (_, e) =>
        {
            if (e.Track is LiveKit.Rtc.RemoteAudioTrack track)
                _ = Task.Run(async () =>
                {
                    using var stream = new LiveKit.Rtc.AudioStream(track, 48000, 2);
                    await foreach (var chunk in stream)
                        first.TrySetResult(chunk.Frame.DataBytes);
                });
        };
        await listener.ConnectAsync(ShowServerProcess.RtcUrl, ShowServerProcess.JoinToken(room, "listener"), new LiveKit.Rtc.RoomOptions { AutoSubscribe = true });
        await using var publisher = new TelreLia.MediaNode.Rtc.LiveKitContributePublisher();
        await publisher.ConnectAsync([ShowServerProcess.RtcUrl], ShowServerProcess.JoinToken(room, "publisher"), keyed: false);

        // 480 frames of four channels is 10 ms at 48 kHz. Channel c holds (c+1)/8, that is 0.125,
        // 0.25, 0.375 and 0.5.
        var quad = new float[480 * 4];
        for (var i = 0; i < quad.Length; i++)
            quad[i] = (i % 4 + 1) / 8f;
        // Sent until the listener's stream, opened once the track is subscribed, reads a chunk.
        for (var i = 0; i < 500 && !first.Task.IsCompleted; i++, await Task.Delay(20))
            publisher.SubmitAudio(new TelreLia.MediaNode.AudioFrame { Interleaved = quad, Channels = 4, SampleRate = 48000 });
        // The received bytes are read as 16-bit samples. 960 samples means 480 stereo frames, so
        // only two channels were sent.
        var pcm = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, short>(await first.Task.WaitAsync(TimeSpan.FromSeconds(1))).ToArray();
        Assert.Equal(480 * 2, pcm.Length);
        for (var i = 0; i < pcm.Length; i++)
            Assert.Equal((short)((i % 2 + 1) / 8f * short.MaxValue), pcm[i]);
        await listener.DisconnectAsync();
    }

    [Fact]
    public async Task SourceWithItsOwnUrlAndTokenJoinsWhileTheServerIsDisconnected()
    {
        await using var ss = await ShowServerProcess.StartAsync();
        await using var engine = await ConnectedEngineAsync(ss);
        await AddPatternAndToneAsync(engine);
        // The room name is taken from the published seat before the show server session is
        // dropped.
        await engine.PostJsonAsync("/v1/webrtc/outputs", new { id = "out-0", displayName = "P", videoInputId = "in-0", width = 320, height = 180 });
        var room = (string)(await SingleSourceAsync(engine))["roomName"]!;
        var (_, status) = await engine.PostJsonAsync("/v1/showserver/disconnect", null);
        Assert.False((bool)status!["connected"]!);

        // Uses no show-server source id, only a direct RTC URL and a locally minted token, so the
        // join cannot go through the disconnected session.
        await SubscribeAndInspectAsync(engine, new
        {
            id = "in-1", kind = "webrtc", rtcUrl = ShowServerProcess.RtcUrl, rtcToken = ShowServerProcess.JoinToken(room, "viewer-1"),
        });
        await engine.WaitUntilAsync(async () => (string?)(await engine.GetJsonAsync("/v1/inspect/out-1"))["producer"] == "gen-a",
            TimeSpan.FromSeconds(20), "a direct join without the show server");
    }

    [Fact]
    public async Task RestartedShowServerIsReconnected()
    {
        // This is not await using, because the server is disposed halfway through the test. Its
        // port is kept so the restart can listen at the same base URL.
        var ss = await ShowServerProcess.StartAsync();
        await using var engine = await ConnectedEngineAsync(ss);
        var port = ss.Port;
        await ss.DisposeAsync();
        // After the kill, the session must report reconnecting while still not connected.
        await engine.WaitUntilAsync(async () => (bool)(await engine.GetJsonAsync("/v1/showserver"))["reconnecting"]!,
            TimeSpan.FromSeconds(15), "the session to show reconnecting");
        Assert.False((bool)(await engine.GetJsonAsync("/v1/showserver"))["connected"]!);

        await using var again = await ShowServerProcess.StartAsync(port);
        // The restarted server on the same port must be picked up within 25 seconds without a new
        // connect call.
        await engine.WaitUntilAsync(async () => (bool)(await engine.GetJsonAsync("/v1/showserver"))["connected"]!,
            TimeSpan.FromSeconds(25), "the session to reconnect");
    }

    [Fact]
    public async Task GrpcConnectsListsStartsStopsAndDisconnects()
    {
        await using var ss = await ShowServerProcess.StartAsync();
        await using var engine = await EngineProcess.StartAsync();
        using var channel = engine.OpenGrpcChannel();
        var client = new MediaNodeControl.MediaNodeControlClient(channel);

        // The same connect, list, publish and stop flow as the HTTP tests, driven through the
        // generated gRPC client.
        var status = await client.ConnectShowServerAsync(new ShowServerConnectRequest { BaseUrl = ss.BaseUrl, Username = User, Password = Pass });
        Assert.True(status.Connected, status.Error);
        Assert.True((await client.GetShowServerStatusAsync(new StatusRequest())).Connected);
        var interactive = (await client.ListShowServerInteractivesAsync(new StatusRequest())).Interactives.Single();
        Assert.Equal(("quiz", "Quiz"), (interactive.SystemId, interactive.Title));
        // The display URL is the base URL, the display path and the key "abc", all taken from the
        // interactives.json that StartAsync writes.
        Assert.Equal($"{ss.BaseUrl}/show/quiz/main?key=abc", interactive.Displays.Single().Url);

        await AddPatternAndToneAsync(engine);
        var slot = await client.StartWebRtcOutputAsync(new WebRtcOutputRequest { Id = "out-g", DisplayName = "G", VideoInputId = "in-0", Width = 320, Height = 180 });
        Assert.True(slot.Open, slot.Error);
        var seat = (await client.ListShowServerSourcesAsync(new StatusRequest())).Sources.Single();
        Assert.True(seat.Live);

        // Stop must report Ok, and the seat must then disappear from the show server; after that,
        // disconnect must report not connected.
        Assert.True((await client.StopWebRtcOutputAsync(new SlotId { Id = "out-g" })).Ok);
        await engine.WaitUntilAsync(async () => (await ss.GetAsync("/api/v1/webrtc/sources")).AsArray().Count == 0,
            TimeSpan.FromSeconds(10), "the seat to be deleted over gRPC");
        Assert.False((await client.DisconnectShowServerAsync(new StatusRequest())).Connected);
    }

    [Fact]
    public async Task HttpListsTheStandInsInteractives()
    {
        await using var ss = await ShowServerProcess.StartAsync();
        await using var engine = await ConnectedEngineAsync(ss);
        // The single item must mirror the interactives.json written by StartAsync: quiz, running,
        // with path /show/quiz/main.
        var list = await engine.GetJsonAsync("/v1/showserver/interactives");
        var item = list["items"]!.AsArray().Single()!;
        Assert.Equal("quiz", (string?)item["systemId"]);
        Assert.True((bool)item["running"]!);
        Assert.Equal("/show/quiz/main", (string?)item["displays"]![0]!["path"]);
    }

    [Fact]
    public async Task NonStringRtcUrlEntriesAreDroppedNotThrown()
    {
        var port = EngineProcess.FreeTcpPort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // A minimal HTTP server: any path ending in /sessions gets a session whose directRtcUrls
        // mixes a number, a string, null, an object and an empty string; every other path gets an
        // empty JSON array.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                var body = ctx.Request.Url!.AbsolutePath.EndsWith("/sessions", StringComparison.Ordinal)
                    ? """{"sessionId":"s1","rtcUrl":"ws://x","rtcToken":"t","directRtcUrls":[7,"ws://a",null,{},""]}"""
                    : "[]";
                var bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });
        await using var session = new TelreLia.MediaNode.ShowServer.ShowServerSession();
        // Connects with a token only, with no username or password.
        var status = await session.ConnectAsync(new($"http://127.0.0.1:{port}", Token: "t"));
        Assert.True(status.Connected, status.Error);
        var join = await session.StartContributeAsync(new("N", "id-1", false));
        Assert.Equal(new[] { "ws://a" }, join.DirectRtcUrls);
    }

    [Fact]
    public async Task OscConnectUsesTheTrailingToken()
    {
        await using var ss = await ShowServerProcess.StartAsync();
        var oscPort = EngineProcess.FreeUdpPort();
        // The engine is started with OSC enabled on a free UDP port.
        await using var engine = await EngineProcess.StartAsync(new[] { "--osc", "--osc-port", oscPort.ToString() });
        // This call is made only for its login side effect, so that ss.Token is set before it is
        // sent over OSC.
        await ss.GetAsync("/api/v1/webrtc/sources");

        using var udp = new UdpClient();
        udp.Connect(IPAddress.Loopback, oscPort);
        // The arguments are base URL, "node-7" and the token last; the engine must connect using
        // that trailing token.
        await udp.SendAsync(new OscMessage("/medianode/connect", ss.BaseUrl, "node-7", ss.Token!).ToBytes());
        await engine.WaitUntilAsync(async () => (bool)(await engine.GetJsonAsync("/v1/showserver"))["connected"]!,
            TimeSpan.FromSeconds(10), "an OSC connect with the token");
    }

    /// <summary>
    /// Starts an engine and connects it with the right credentials; on failure, the assert message
    /// shows the response body. The caller owns and disposes the returned engine.
    /// </summary>
    private static async Task<EngineProcess> ConnectedEngineAsync(ShowServerProcess ss)
    {
        var engine = await EngineProcess.StartAsync();
        var (code, body) = await engine.PostJsonAsync("/v1/showserver/connect", new { baseUrl = ss.BaseUrl, username = User, password = Pass });
        Assert.True(code == HttpStatusCode.OK, body?.ToJsonString());
        return engine;
    }

    /// <summary>
    /// in-0 is a 320x180 pattern stamped "gen-a" and in-2 is a tone. Later tests refer to these ids
    /// when publishing.
    /// </summary>
    private static async Task AddPatternAndToneAsync(EngineProcess engine)
    {
        await engine.PostJsonAsync("/v1/sources", new { id = "in-0", kind = "test-pattern", generatorId = "gen-a", width = 320, height = 180, fps = 30 });
        await engine.PostJsonAsync("/v1/sources", new { id = "in-2", kind = "test-tone" });
    }

    /// <summary>
    /// Adds the given source as in-1, an inspect sink out-1, and a route carrying both video and
    /// audio from in-1 to out-1.
    /// </summary>
    private static async Task SubscribeAndInspectAsync(EngineProcess engine, object source)
    {
        await engine.PostJsonAsync("/v1/sources", source);
        await engine.PostJsonAsync("/v1/sinks", new { id = "out-1", kind = "inspect" });
        await engine.PostJsonAsync("/v1/routes", new { outputId = "out-1", videoInputId = "in-1", audioInputId = "in-1" });
    }

    /// <summary>
    /// Fails if the list reports an error, or if there is not exactly one source.
    /// </summary>
    private static async Task<JsonNode> SingleSourceAsync(EngineProcess engine)
    {
        var list = await engine.GetJsonAsync("/v1/showserver/sources");
        Assert.True(list["error"] is null, list.ToJsonString());
        return list["sources"]!.AsArray().Single()!;
    }

    /// <summary>The stand-in show server (stubs/ShowServer) as a child process on a free loopback port.</summary>
    private sealed class ShowServerProcess : IAsyncDisposable
    {
        /// <summary>
        /// The server is launched with this RTC URL, and tests also use it for direct joins.
        /// </summary>
        public const string RtcUrl = "ws://127.0.0.1:7880";
        private readonly Process _process;
        private readonly HttpClient _http;
        /// <summary>
        /// Stays null until the first GetAsync logs in.
        /// </summary>
        public string? Token { get; private set; }

        private ShowServerProcess(Process process, int port)
        {
            _process = process;
            Port = port;
            _http = new HttpClient { BaseAddress = new Uri(BaseUrl) };
        }

        public int Port { get; }
        public string BaseUrl => $"http://127.0.0.1:{Port}";

        /// <summary>
        /// With no port, a free one is picked; passing a port lets a restarted server keep the old
        /// base URL.
        /// </summary>
        public static async Task<ShowServerProcess> StartAsync(int? port = null)
        {
            var p = port ?? EngineProcess.FreeTcpPort();
            var dir = EngineProcess.NewTempDir("ss");
            var interactives = Path.Combine(dir, "interactives.json");
            // The interactive catalogue that the HTTP and gRPC listing tests later check.
            await File.WriteAllTextAsync(interactives,
                """[{"systemId":"quiz","title":"Quiz","running":true,"key":"abc","displays":[{"id":"main","label":"Main","path":"/show/quiz/main"}]}]""");
            // Stdout is redirected so the ready line can be watched. BeginErrorReadLine drains
            // stderr so that a full pipe cannot stall the child.
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "showserver-standin.dll"), "--listen", $"http://127.0.0.1:{p}",
                         "--username", User, "--password", Pass, "--rtc-url", RtcUrl, "--interactives", interactives })
                psi.ArgumentList.Add(a);
            var process = Process.Start(psi)!;
            process.BeginErrorReadLine();
            // The deadline is checked only after a line arrives; if stdout closes first, the loop
            // ends and startup fails.
            var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(30);
            while (await process.StandardOutput.ReadLineAsync() is { } line)
            {
                if (line.StartsWith("showserver-standin listen", StringComparison.Ordinal))
                    return new ShowServerProcess(process, p);
                if (DateTime.UtcNow > deadline)
                    break;
            }
            // Kills the whole process tree before reporting that startup failed.
            process.Kill(true);
            throw new InvalidOperationException("the stand-in show server did not start");
        }

        /// <summary>Reads a route of the stand-in directly, logging in first.</summary>
        public async Task<JsonNode> GetAsync(string path)
        {
            // Logs in once, then keeps the token and sets it as the Bearer header for every later
            // request.
            if (Token is null)
            {
                using var login = await _http.PostAsJsonAsync("/api/v1/auth/login", new { username = User, password = Pass });
                Token = (string)JsonNode.Parse(await login.Content.ReadAsStringAsync())!["token"]!;
                _http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Token);
            }
            return JsonNode.Parse(await _http.GetStringAsync(path))!;
        }

        /// <summary>A join token in the form the stand-in mints: an unsigned JWT naming room and identity.</summary>
        public static string JoinToken(string room, string identity)
        {
            // Base64url without padding, as used in JWT segments.
            static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // The header is alg none and the payload names the identity as sub and the room under
            // video; the trailing dot leaves the signature empty.
            return $"{B64("{\"alg\":\"none\"}")}.{B64(new JsonObject { ["sub"] = identity, ["video"] = new JsonObject { ["room"] = room } }.ToJsonString())}.";
        }

        public async ValueTask DisposeAsync()
        {
            _http.Dispose();
            // Kills the process tree only if it is still running, and waits for it to exit before
            // disposing the handle.
            if (!_process.HasExited)
            {
                _process.Kill(true);
                await _process.WaitForExitAsync();
            }
            _process.Dispose();
        }
    }
}
