/*
 * Builds and inspects the JSON payloads used on the Cast control channels. Connection-level
 * messages are fixed strings. Request messages are anonymous objects serialized with the shared
 * Options, so null members are left out. TypeOf and RequestIdOf read incoming payloads and fall
 * back to "" or 0 rather than throwing, so callers can dispatch on any text received.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelreLia.MediaNode.Cast;

public static class CastJson
{
    /// <summary>
    /// WhenWritingNull drops null members from the output. Case-insensitive matching only affects
    /// deserialization through these options.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string Connect() =>
        "{\"type\":\"CONNECT\",\"origin\":{},\"userAgent\":\"JalroLor\"}";

    public static string Close() => "{\"type\":\"CLOSE\"}";

    public static string Ping() => "{\"type\":\"PING\"}";

    public static string Pong() => "{\"type\":\"PONG\"}";

    public static string Launch(int requestId, string appId) =>
        JsonSerializer.Serialize(new
        {
            type = "LAUNCH",
            requestId,
            appId,
        }, Options);

    public static string GetStatus(int requestId) =>
        JsonSerializer.Serialize(new { type = "GET_STATUS", requestId }, Options);

    /// <summary>
    /// Same "STOP" type as StopMedia but without mediaSessionId. The presence of that field is all
    /// that tells the two requests apart.
    /// </summary>
    public static string StopReceiver(int requestId) =>
        JsonSerializer.Serialize(new { type = "STOP", requestId }, Options);

    /// <summary>
    /// live selects streamType LIVE, otherwise BUFFERED. Playback starts at time 0, with autoplay
    /// on unless the caller turns it off.
    /// </summary>
    public static string Load(int requestId, string contentId, string contentType, bool live, bool autoplay = true) =>
        JsonSerializer.Serialize(new
        {
            type = "LOAD",
            requestId,
            autoplay,
            currentTime = 0,
            media = new
            {
                contentId,
                contentType,
                streamType = live ? "LIVE" : "BUFFERED",
            },
        }, Options);

    public static string StopMedia(int requestId, int mediaSessionId) =>
        JsonSerializer.Serialize(new
        {
            type = "STOP",
            requestId,
            mediaSessionId,
        }, Options);

    /// <summary>
    /// Returns "" when the text is not JSON, has no "type" property, or has a type that is null or
    /// not a string. GetString throws on a number, and the catch turns that into "".
    /// </summary>
    public static string TypeOf(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("type", out var t) ? t.GetString() ?? "" : "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Returns 0 when requestId is missing, not an integer, outside Int32 range, or the text is not
    /// JSON. A real id of 0 therefore looks the same as a failure.
    /// </summary>
    public static int RequestIdOf(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("requestId", out var t) && t.TryGetInt32(out var id)
                ? id
                : 0;
        }
        catch
        {
            return 0;
        }
    }
}
