/*
 * Turns OSC messages whose address starts with medianode into typed calls on the media graph and
 * its show-server connection. DispatchAsync splits the address into segments and picks a handler
 * by the second segment. Slot commands pass the slot id and the remaining segments to
 * HandleSlotAsync, which hands ptz commands on to HandlePtz and Nudge. A value can come from the
 * message arguments or from trailing address segments, so /medianode/slots/a/label/Cam and
 * /medianode/slots/a/label with argument "Cam" reach the same call. An exception from any handler
 * is logged as a warning and not rethrown.
 */
using TelreLia.MediaNode.Graph;
using TelreLia.MediaNode.ShowServer;
using Microsoft.Extensions.Logging;

namespace TelreLia.MediaNode.Osc;

/// <summary>
/// Maps OSC addresses onto the node's own control surface. No OSC syntax ever
/// reaches the graph — this turns it into the same typed calls the HTTP API
/// makes.
/// </summary>
public sealed class OscCommandDispatcher
{
    /// <summary>
    /// Sign applied to pan speed for the named pan axis and for nudges.
    /// </summary>
    public const float PtzPanSign = -1f;

    /// <summary>
    /// Speed used for a single direction nudge.
    /// </summary>
    public const float PtzNudgeSpeed = 0.2f;

    /// <summary>
    /// Apart from the optional logger, this is the only state the dispatcher holds, and every
    /// handler reads or writes through it.
    /// </summary>
    private readonly MediaGraph _graph;
    /// <summary>
    /// Optional; when it is null, a failed command leaves no trace.
    /// </summary>
    private readonly ILogger? _logger;

    public OscCommandDispatcher(MediaGraph graph, ILogger? logger = null)
    {
        _graph = graph;
        _logger = logger;
    }

    public async Task DispatchAsync(OscMessage msg, CancellationToken ct = default)
    {
        // Trailing and doubled slashes yield no empty segments, so "/medianode//slots/a/" gives
        // medianode, slots, a.
        var parts = Split(msg.Address);
        // Addresses outside the medianode namespace return before the try block, so they are
        // ignored without being logged.
        if (parts.Length == 0 || !string.Equals(parts[0], "medianode", StringComparison.OrdinalIgnoreCase))
            return;

        try
        {
            // A bare /medianode carries no command.
            if (parts.Length == 1)
                return;

            var head = parts[1];
            if (string.Equals(head, "layout", StringComparison.OrdinalIgnoreCase))
            {
                HandleLayout(parts, msg);
            }
            else if (string.Equals(head, "connect", StringComparison.OrdinalIgnoreCase))
            {
                await HandleConnectAsync(msg, ct).ConfigureAwait(false);
            }
            else if (string.Equals(head, "disconnect", StringComparison.OrdinalIgnoreCase))
            {
                await _graph.ShowServer.DisconnectAsync(ct).ConfigureAwait(false);
            }
            else if (IsSlots(head) && parts.Length >= 3)
            {
                // parts[2] is the slot id, and the segments from index 3 on are the verb and its
                // path arguments; a slots address with fewer than three segments matches no branch
                // and does nothing.
                await HandleSlotAsync(parts[2], parts.AsSpan(3).ToArray(), msg, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // Bad arguments, unknown slots and graph errors all end here, so the exception never
            // reaches the caller.
            _logger?.LogWarning(ex, "OSC {Address} failed", msg.Address);
        }
    }

    private void HandleLayout(string[] parts, OscMessage msg)
    {
        // Starts from the current counts, so a message that sets only one dimension leaves the
        // other as it is.
        var snap = _graph.Snapshot();
        var inputs = snap.InputSlots;
        var outputs = snap.OutputSlots;

        if (parts.Length >= 3 && string.Equals(parts[2], "inputs", StringComparison.OrdinalIgnoreCase))
        {
            // GetInt gives 0 for a missing or non-numeric argument, which the clamp raises to 1; a
            // value of 50 becomes 32.
            inputs = Clamp(msg.GetInt(), 1, 32);
        }
        else if (parts.Length >= 3 && string.Equals(parts[2], "outputs", StringComparison.OrdinalIgnoreCase))
        {
            outputs = Clamp(msg.GetInt(), 1, 16);
        }
        else
        {
            // Any other layout address takes inputs then outputs as arguments; arguments 8 and 20
            // give 8 inputs and 16 outputs, and no arguments re-applies the current layout.
            if (msg.Arguments.Count >= 1) inputs = Clamp(msg.GetInt(0), 1, 32);
            if (msg.Arguments.Count >= 2) outputs = Clamp(msg.GetInt(1), 1, 16);
        }
        _graph.SetLayout(inputs, outputs);
    }

    private async Task HandleConnectAsync(OscMessage msg, CancellationToken ct)
    {
        var url = msg.GetString(0);
        // A connect message without a non-blank first argument is ignored.
        if (string.IsNullOrWhiteSpace(url)) return;
        // Node id and token are optional trailing arguments; absent ones are passed as null. The
        // request has no node-id slot, and the token goes in as the token, not as a password.
        var nodeId = msg.Arguments.Count > 1 ? msg.GetString(1) : null;
        var token = msg.Arguments.Count > 2 ? msg.GetString(2) : null;
        await _graph.ShowServer.ConnectAsync(new ShowServerConnectRequest(url, Token: token), ct)
            .ConfigureAwait(false);
    }

    private async Task HandleSlotAsync(string id, string[] rest, OscMessage msg, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(id)) return;
        // An address that ends at the slot id, such as /medianode/slots/a, has no verb and is
        // ignored.
        if (rest.Length == 0) return;

        var verb = rest[0];
        if (string.Equals(verb, "kind", StringComparison.OrdinalIgnoreCase))
        {
            // The kind can follow the verb in the path (/slots/a/kind/x) or arrive as the first
            // argument; with neither, it is the empty string.
            var kind = rest.Length >= 2 ? rest[1] : msg.GetString(0);
            await _graph.SetSlotKindAsync(id, kind, ct).ConfigureAwait(false);
        }
        else if (string.Equals(verb, "label", StringComparison.OrdinalIgnoreCase))
        {
            // Label, display name and name fill the first, second and third positions of
            // SetSlotDisplayAsync, with null in the other two.
            await _graph.SetSlotDisplayAsync(id, ArgOrPath(rest, msg), null, null, ct).ConfigureAwait(false);
        }
        else if (string.Equals(verb, "display-name", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(verb, "displayname", StringComparison.OrdinalIgnoreCase))
        {
            await _graph.SetSlotDisplayAsync(id, null, ArgOrPath(rest, msg), null, ct).ConfigureAwait(false);
        }
        else if (string.Equals(verb, "name", StringComparison.OrdinalIgnoreCase))
        {
            await _graph.SetSlotDisplayAsync(id, null, null, ArgOrPath(rest, msg), ct).ConfigureAwait(false);
        }
        else if (string.Equals(verb, "start", StringComparison.OrdinalIgnoreCase))
        {
            // If the first argument reads as false (false, 0, "off"), the slot is stopped instead,
            // so one boolean control can drive both; with no argument the slot starts.
            if (msg.Arguments.Count > 0 && !msg.GetBool(0))
                await _graph.StopSlotAsync(id).ConfigureAwait(false);
            else
                await _graph.StartSlotAsync(id, ct).ConfigureAwait(false);
        }
        else if (string.Equals(verb, "stop", StringComparison.OrdinalIgnoreCase))
        {
            await _graph.StopSlotAsync(id).ConfigureAwait(false);
        }
        else if (string.Equals(verb, "route", StringComparison.OrdinalIgnoreCase))
        {
            // /medianode/slots/<id>/route video [audio]
            _graph.SetRoute(new RouteDefinition
            {
                OutputId = id,
                VideoInputId = NullId(msg.GetString(0)),
                AudioInputId = msg.Arguments.Count > 1 ? NullId(msg.GetString(1)) : null
            });
        }
        else if (string.Equals(verb, "video", StringComparison.OrdinalIgnoreCase))
        {
            // Reads the existing route for this output so that a new video input keeps its audio
            // input; with no route yet, audio is null. The output id is matched case-sensitively,
            // unlike the verbs.
            var current = _graph.Snapshot().Routes.FirstOrDefault(r => string.Equals(r.OutputId, id, StringComparison.Ordinal));
            _graph.SetRoute(new RouteDefinition
            {
                OutputId = id,
                VideoInputId = NullId(ArgOrPath(rest, msg)),
                AudioInputId = current?.AudioInputId
            });
        }
        else if (string.Equals(verb, "audio", StringComparison.OrdinalIgnoreCase))
        {
            // Mirrors the video branch: the current video input is kept and only the audio input
            // changes.
            var current = _graph.Snapshot().Routes.FirstOrDefault(r => string.Equals(r.OutputId, id, StringComparison.Ordinal));
            _graph.SetRoute(new RouteDefinition
            {
                OutputId = id,
                VideoInputId = current?.VideoInputId,
                AudioInputId = NullId(ArgOrPath(rest, msg))
            });
        }
        else if (string.Equals(verb, "video-delay", StringComparison.OrdinalIgnoreCase)
                 || string.Equals(verb, "videodelay", StringComparison.OrdinalIgnoreCase))
        {
            // The delay comes from the segment after the verb when it parses as an integer,
            // otherwise from the first argument (0 if it is absent); the audio side is passed as
            // null.
            var n = DelayArg(rest, msg);
            _graph.SetSinkDelay(id, n, null);
        }
        else if (string.Equals(verb, "audio-delay", StringComparison.OrdinalIgnoreCase)
                 || string.Equals(verb, "audiodelay", StringComparison.OrdinalIgnoreCase))
        {
            var n = DelayArg(rest, msg);
            _graph.SetSinkDelay(id, null, n);
        }
        else if (string.Equals(verb, "delay", StringComparison.OrdinalIgnoreCase))
        {
            // The video delay is read as in DelayArg, and the audio delay comes from the second
            // argument or else the next path segment; /slots/o/delay/40/80 gives 40 and 80, and
            // with neither source audio is null.
            var v = DelayArg(rest, msg);
            int? a = null;
            if (msg.Arguments.Count > 1)
                a = msg.GetInt(1);
            else if (rest.Length >= 3 && int.TryParse(rest[2], out var parsedA))
                a = parsedA;
            _graph.SetSinkDelay(id, v, a);
        }
        else if (string.Equals(verb, "ptz", StringComparison.OrdinalIgnoreCase))
        {
            // Drops the ptz verb so that HandlePtz finds its mode at index 0.
            HandlePtz(id, rest.AsSpan(1).ToArray(), msg);
        }
    }

    private void HandlePtz(string id, string[] rest, OscMessage msg)
    {
        // With no mode segment, the triple form at the end applies.
        var mode = rest.Length > 0 ? rest[0] : "";
        if (string.Equals(mode, "stop", StringComparison.OrdinalIgnoreCase))
        {
            // stop sends zero on every axis.
            _graph.TryPtz(id, 0, 0, 0, speed: true);
            return;
        }
        if (string.Equals(mode, "nudge", StringComparison.OrdinalIgnoreCase))
        {
            Nudge(id, ArgOrPath(rest, msg));
            return;
        }
        if (string.Equals(mode, "pan", StringComparison.OrdinalIgnoreCase))
        {
            // Only pan and a nudge's x are multiplied by PtzPanSign; tilt and zoom pass through as
            // given, and so does x in the triple form.
            _graph.TryPtz(id, PtzPanSign * msg.GetFloat(0), 0, 0, speed: true);
            return;
        }
        if (string.Equals(mode, "tilt", StringComparison.OrdinalIgnoreCase))
        {
            _graph.TryPtz(id, 0, msg.GetFloat(0), 0, speed: true);
            return;
        }
        if (string.Equals(mode, "zoom", StringComparison.OrdinalIgnoreCase))
        {
            _graph.TryPtz(id, 0, 0, msg.GetFloat(0), speed: true);
            return;
        }
        // Triple form: x,y,zoom,[latchLocal]
        float vx = msg.Arguments.Count > 0 ? msg.GetFloat(0) : 0f;
        float vy = msg.Arguments.Count > 1 ? msg.GetFloat(1) : 0f;
        float vz = msg.Arguments.Count > 2 ? msg.GetFloat(2) : 0f;
        // latch is true when there is no fourth argument. It goes in the position where the
        // single-axis forms pass speed: true. Any unrecognised mode segment also lands in this
        // triple form.
        bool latch = msg.Arguments.Count <= 3 || msg.GetBool(3);
        _graph.TryPtz(id, vx, vy, vz, latch);
    }

    /// <summary>
    /// Moves one axis at the nudge speed in the named direction; "stop" halts all axes.
    /// </summary>
    private void Nudge(string id, string? dir)
    {
        // The direction is matched after trimming and lower-casing, so " Left " works; an unknown
        // direction returns with no call, while "stop" sends all zeros.
        var norm = (dir ?? "").Trim().ToLowerInvariant();
        float px = 0f, py = 0f, pz = 0f;
        switch (norm)
        {
            case "left":
                px = -PtzNudgeSpeed;
                break;
            case "right":
                px = PtzNudgeSpeed;
                break;
            case "up":
                py = PtzNudgeSpeed;
                break;
            case "down":
                py = -PtzNudgeSpeed;
                break;
            case "in":
            case "zoomin":
                pz = PtzNudgeSpeed;
                break;
            case "out":
            case "zoomout":
                pz = -PtzNudgeSpeed;
                break;
            case "stop":
                break;
            default:
                return;
        }
        // x is multiplied by PtzPanSign, so with -1 left reaches the graph as +0.2 and right as
        // -0.2; y and z go through as set.
        _graph.TryPtz(id, PtzPanSign * px, py, pz, speed: true);
    }

    private static int DelayArg(string[] rest, OscMessage msg)
    {
        // The path value wins over the arguments; a non-numeric segment such as "abc" falls back
        // to the first argument.
        if (rest.Length >= 2 && int.TryParse(rest[1], out var n))
            return n;
        return msg.GetInt();
    }

    /// <summary>Value from OSC argument or, if missing, remainder of the address path.</summary>
    private static string? ArgOrPath(string[] rest, OscMessage msg)
    {
        // Everything after the verb is rejoined with slashes, so a value can contain slashes
        // itself: segments a and b become "a/b".
        if (rest.Length >= 2)
            return string.Join('/', rest.Skip(1));
        // With no argument this gives "" rather than null.
        return msg.GetString();
    }

    private static string? NullId(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var trimmed = value.Trim();
        // Blank input or one of the placeholder words clears the input. The comparison is
        // case-sensitive, so "None" is kept as an id.
        return trimmed is "-" or "_" or "none" or "null" or "off" ? null : trimmed;
    }

    /// <summary>
    /// Both the singular and plural spellings are accepted.
    /// </summary>
    private static bool IsSlots(string head) =>
        string.Equals(head, "slots", StringComparison.OrdinalIgnoreCase)
        || string.Equals(head, "slot", StringComparison.OrdinalIgnoreCase);

    /// <summary>Splits an OSC address into its non-empty path segments.</summary>
    private static string[] Split(string address) =>
        (address ?? "").Trim().TrimEnd('/').Split('/', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Bounds n to [min, max]; Clamp(0, 1, 32) is 1 and Clamp(40, 1, 32) is 32.
    /// </summary>
    private static int Clamp(int n, int min, int max) => Math.Min(max, Math.Max(min, n));
}
