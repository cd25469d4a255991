// Stand-in for the show server: login, the WebRTC sources list (every active contribute seat is a
// source), contribute seats, preview joins and the interactives list, on a loopback HTTP port. The
// join tokens it mints name the room and identity that the LiveKit stand-in (stubs/LiveKit) reads.
//
//   dotnet showserver-standin.dll --listen http://127.0.0.1:5090 --username operator --password secret
//       [--rtc-url ws://127.0.0.1:7880] [--interactives interactives.json]
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ShowServerStandIn;

/// <summary>Entry point and routes of the stand-in show server.</summary>
public static class Program
{
    private static readonly ConcurrentDictionary<string, bool> ApiTokens = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, Seat> Seats = new(StringComparer.Ordinal);

    public static async Task<int> Main(string[] args)
    {
        string Arg(string name, string fallback)
        {
            var i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        }

        var listen = Arg("--listen", "http://127.0.0.1:5090");
        var username = Arg("--username", "operator");
        var password = Arg("--password", "secret");
        var rtcUrl = Arg("--rtc-url", "ws://127.0.0.1:7880");
        var interactivesFile = Arg("--interactives", "");
        var interactives = interactivesFile.Length > 0
            ? JsonNode.Parse(File.ReadAllText(interactivesFile))!.AsArray()
            : new JsonArray();

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(listen);
        var app = builder.Build();

        // Every route but login needs a bearer token that login handed out.
        app.Use(async (ctx, next) =>
        {
            var auth = ctx.Request.Headers.Authorization.ToString();
            if (ctx.Request.Path.StartsWithSegments("/api/v1/auth/login")
                || (auth.StartsWith("Bearer ", StringComparison.Ordinal) && ApiTokens.ContainsKey(auth[7..].Trim())))
            {
                await next(ctx);
                return;
            }
            ctx.Response.StatusCode = 401;
            await ctx.Response.WriteAsJsonAsync(new { error = "unauthorized" });
        });

        app.MapPost("/api/v1/auth/login", (JsonObject body) =>
        {
            if ((string?)body["username"] != username || (string?)body["password"] != password)
                return Results.Json(new { error = "invalid username or password" }, statusCode: 401);
            var token = Guid.NewGuid().ToString("N");
            ApiTokens[token] = true;
            return Results.Json(new { token });
        });

        app.MapGet("/api/v1/webrtc/sources", () => Results.Json(Seats.Values.OrderBy(s => s.SessionId).Select(s => new
        {
            id = "src-" + s.SessionId,
            kind = "contribute",
            name = s.DisplayName,
            roomName = s.RoomName,
            webrtcServerId = "lk1",
            live = true,
            media = "video+audio",
            identity = s.Identity,
            subKind = s.Alpha ? "keyed" : "program",
        })));

        app.MapPost("/api/v1/webrtc/sessions", (JsonObject body) =>
        {
            var identity = (string?)body["identity"];
            if (string.IsNullOrWhiteSpace(identity))
                return Results.Json(new { error = "identity is required" }, statusCode: 400);
            var displayName = (string?)body["displayName"] ?? identity;
            var alpha = body["alpha"]?.GetValueKind() == JsonValueKind.True;
            var autoNdi = body["autoNdi"]?.GetValueKind() == JsonValueKind.True;
            // A seat is kept per identity, so a re-POST for the same identity keeps its session id.
            var seat = Seats.Values.FirstOrDefault(s => s.Identity == identity);
            var id = seat?.SessionId ?? Guid.NewGuid().ToString("N")[..12];
            seat = new Seat(id, displayName, identity, "contribute-" + id, alpha, autoNdi);
            Seats[id] = seat;
            return Results.Json(new
            {
                sessionId = id,
                displayName,
                identity,
                roomName = seat.RoomName,
                rtcUrl,
                rtcToken = JoinToken(seat.RoomName, identity),
                directRtcUrls = Array.Empty<string>(),
                sidecarReady = true,
                autoNdi,
                ndiName = autoNdi ? displayName : "",
                alpha,
                egressId = autoNdi ? "EG_" + id : null,
            });
        });

        app.MapDelete("/api/v1/webrtc/sessions/{id}", (string id) =>
            Seats.TryRemove(id, out _) ? Results.NoContent() : Results.NotFound());

        app.MapPost("/api/v1/webrtc/preview", (JsonObject body) =>
        {
            var room = (string?)body["roomName"];
            var identity = (string?)body["identity"];
            if (string.IsNullOrWhiteSpace(room) || string.IsNullOrWhiteSpace(identity))
                return Results.Json(new { error = "roomName and identity are required" }, statusCode: 400);
            return Results.Json(new
            {
                rtcUrl,
                rtcToken = JoinToken(room, identity),
                roomName = room,
                identity,
                kind = "contribute",
                directRtcUrls = Array.Empty<string>(),
            });
        });

        app.MapGet("/api/v1/interactives", () => Results.Json(interactives.Select(i => new
        {
            systemId = (string?)i!["systemId"],
            title = (string?)i["title"],
            running = i["running"]?.GetValueKind() == JsonValueKind.True,
        })));

        app.MapGet("/api/v1/interactives/{id}", (string id) =>
            interactives.FirstOrDefault(i => (string?)i!["systemId"] == id) is { } found
                ? Results.Text(found.ToJsonString(), "application/json")
                : Results.NotFound());

        await app.StartAsync();
        Console.WriteLine($"showserver-standin listen {listen}");
        await app.WaitForShutdownAsync();
        return 0;
    }

    /// <summary>An unsigned JWT naming the room and identity, as the LiveKit stand-in reads it.</summary>
    private static string JoinToken(string room, string identity)
    {
        static string B64(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var payload = JsonSerializer.Serialize(new { sub = identity, video = new { room, roomJoin = true } });
        return $"{B64("{\"alg\":\"none\",\"typ\":\"JWT\"}")}.{B64(payload)}.";
    }

    private sealed record Seat(string SessionId, string DisplayName, string Identity, string RoomName, bool Alpha, bool AutoNdi);
}
