/*
 * Runs a media graph: live sources and sinks keyed by slot id, their stored definitions, and a
 * router that maps each output to one video input and one audio input. Configuration calls (apply,
 * upsert, start, stop, remove) swap live objects under a single lock and dispose the replaced ones
 * after it is released. Tick is the per-frame pump. It snapshots routes, pulls only from sources
 * some sink uses, passes frames through per-sink delay buffers and submits them. It then records
 * the last frames, meter levels and load averages that the thumbnail, level and load queries read
 * later.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using TelreLia.MediaNode.Audio;
using TelreLia.MediaNode.AirPlay;
using TelreLia.MediaNode.Cast;
using TelreLia.MediaNode.Ipc;
using TelreLia.MediaNode.Rtc;
using TelreLia.MediaNode.ShowServer;
using TelreLia.MediaNode.Share;
using TelreLia.MediaNode.Sinks;
using TelreLia.MediaNode.Sources;
using TelreLia.Io.Media;
using TelreLia.Io.Media.Ingest;
using TelreLia.Io.Media.Senders;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace TelreLia.MediaNode.Graph;

/// <summary>
/// Runtime graph: sources and sinks, with inputs routed to outputs through <see cref="AvRouter"/>.
/// </summary>
public sealed partial class MediaGraph : IAsyncDisposable
{
    private readonly MediaGraphOptions _options;
    private readonly ILogger _logger;
    private readonly NdiBinaryProvider _ndiProvider;
    private readonly FfmpegBinaryProvider _ffmpegProvider;
    private readonly AirPlayBinaryProvider _airplayProvider;
    private readonly CastBinaryProvider _castProvider;
    /// <summary>
    /// Created on first access through the NdiDiscovery property, then disposed and nulled in
    /// DisposeAsync.
    /// </summary>
    private NdiDiscovery? _ndiDiscovery;
    /// <summary>
    /// All per-slot maps use ordinal, case-sensitive keys, so "in-0" and "IN-0" are different
    /// slots.
    /// </summary>
    private readonly Dictionary<string, IMediaSource> _sources = new(StringComparer.Ordinal);
    private readonly Dictionary<string, IMediaSink> _sinks = new(StringComparer.Ordinal);
    /// <summary>
    /// Frame rings this graph created for browser capture sources; they are disposed after their
    /// source, by ClearAsync, StopSlotAsync or RemoveSlotAsync.
    /// </summary>
    private readonly Dictionary<string, SharedMemoryFrameRing> _ownedRings = new(StringComparer.Ordinal);
    /// <summary>
    /// Definitions stay here for disabled slots too, which is how a stopped slot keeps its place in
    /// the grid and in Snapshot.
    /// </summary>
    private readonly Dictionary<string, SourceDefinition> _sourceDefs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, SinkDefinition> _sinkDefs = new(StringComparer.Ordinal);
    /// <summary>
    /// Last non-null frame pulled per source; Tick writes only for ids still present in _sources
    /// after its pull.
    /// </summary>
    private readonly Dictionary<string, VideoFrame?> _lastVideo = new(StringComparer.Ordinal);
    private readonly Dictionary<string, AudioFrame?> _lastAudio = new(StringComparer.Ordinal);
    private readonly Dictionary<string, AudioMeterLevels> _levels = new(StringComparer.Ordinal);
    /// <summary>
    /// Encoded thumbnail cache; an entry is reused only while frame timestamp, width, quality and
    /// format all match the request.
    /// </summary>
    private readonly Dictionary<string, CachedThumb> _thumbs = new(StringComparer.Ordinal);
    /// <summary>
    /// What each sink last emitted; Tick removes the entry once a sink has no video route.
    /// </summary>
    private readonly Dictionary<string, VideoFrame?> _lastSinkVideo = new(StringComparer.Ordinal);
    private readonly Dictionary<string, AudioMeterLevels> _sinkLevels = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CachedThumb> _sinkThumbs = new(StringComparer.Ordinal);
    /// <summary>
    /// Load averages per slot, fed each tick by TouchEwma and read by SnapshotLoad.
    /// </summary>
    private readonly Dictionary<string, SlotEwma> _sourceLoad = new(StringComparer.Ordinal);
    private readonly Dictionary<string, SlotEwma> _sinkLoad = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-sink delay buffers, created in Tick when either delay is positive, and dropped when both
    /// are zero or the sink is replaced.
    /// </summary>
    private readonly Dictionary<string, OutputDelayBuffer> _delays = new(StringComparer.Ordinal);
    private readonly record struct CachedThumb(byte[] Bytes, DateTime FrameUtc, int MaxWidth, int Quality, bool Png);
    /// <summary>
    /// Opaque black BGRA arrays cached by size; every black frame of one size shares the same
    /// array.
    /// </summary>
    private readonly Dictionary<(int W, int H), byte[]> _blackPixels = new();
    /// <summary>
    /// Zeroed PCM arrays keyed by total interleaved sample count (samples per channel times
    /// channels).
    /// </summary>
    private readonly Dictionary<int, float[]> _silencePcm = new();
    /// <summary>
    /// Guards every dictionary and all router access; awaits and disposals run after it is
    /// released.
    /// </summary>
    private readonly object _gate = new();
    private bool _disposed;
    private readonly bool _ownsShowServer;
    /// <summary>
    /// 0/1 flag set with Interlocked.Exchange, so only one RecoverWebRtcAsync runs at a time.
    /// </summary>
    private int _webrtcRecovering;
    /// <summary>
    /// Zero means there was no previous tick, so the first tick after construction or ClearAsync
    /// reports no interval.
    /// </summary>
    private long _lastTickStamp;
    private double _lastTickMs;
    /// <summary>
    /// Smoothed whole-tick duration; 0 or less means unseeded, and the next tick seeds it directly.
    /// </summary>
    private double _ewmaTickMs;

    /// <summary>
    /// Per source/sink EWMA of graph-tick work (ms). CPU% is relative to the most recent
    /// tick interval — best effort.
    /// </summary>
    private sealed class SlotEwma
    {
        public required string Id { get; init; }
        public required string Role { get; init; }
        /// <summary>
        /// Settable because TouchEwma refreshes it each tick from the live object or the
        /// definition.
        /// </summary>
        public string? Kind { get; set; }
        public double EwmaMs { get; set; }
        /// <summary>
        /// EwmaMs as a percentage of the last accepted tick interval; 0 when that interval was
        /// rejected or absent.
        /// </summary>
        public double CpuPercent { get; set; }

        public SlotLoad ToLoad() => new()
        {
            Id = Id, Role = Role, Kind = Kind, EwmaMs = EwmaMs, CpuPercent = CpuPercent,
        };
    }

    /// <summary>
    /// The router starts at 8 inputs and 4 outputs. A show-server session passed in the options is
    /// used but not owned, so DisposeAsync disposes only a session created here.
    /// </summary>
    public MediaGraph(MediaGraphOptions? options = null)
    {
        _options = options ?? new();
        _logger = _options.LoggerFactory.CreateLogger("MediaNode.Graph");
        Router = new AvRouter(8, 4);
        _ndiProvider = new NdiBinaryProvider(_options.DataDir, _logger);
        _ffmpegProvider = new FfmpegBinaryProvider(_options.DataDir, _logger);
        _airplayProvider = new AirPlayBinaryProvider(_options.DataDir, _logger);
        _castProvider = new CastBinaryProvider(_options.DataDir, _logger);
        if (_options.ShowServer is not null)
        {
            ShowServer = _options.ShowServer;
            _ownsShowServer = false;
        }
        else
        {
            ShowServer = new ShowServerSession(
                _options.LoggerFactory.CreateLogger<ShowServerSession>());
            _ownsShowServer = true;
        }
    }

    public MediaGraphOptions Options => _options;

    public AvRouter Router { get; }

    /// <summary>Shared TelreLia connection used by every WebRTC contribute/subscribe slot.</summary>
    public IShowServerSession ShowServer { get; }

    /// <summary>
    /// The same discovery object is returned until disposal; source creation also passes it to
    /// receivers of that kind.
    /// </summary>
    public NdiDiscovery NdiDiscovery => _ndiDiscovery ??= new NdiDiscovery(_ndiProvider, _logger);

    public AirPlayBinaryProvider AirPlayBinaries => _airplayProvider;

    public CastBinaryProvider CastBinaries => _castProvider;

    public IReadOnlyCollection<string> SourceIds
    {
        // Returns a copy made under the lock, so callers can enumerate it while the graph changes.
        get { lock (_gate) { return _sources.Keys.ToList(); } }
    }

    public IReadOnlyCollection<string> SinkIds
    {
        get { lock (_gate) { return _sinks.Keys.ToList(); } }
    }

    public IMediaSource? GetSource(string id)
    {
        lock (_gate) return _sources.TryGetValue(id, out var s) ? s : null;
    }

    /// <summary>Receive statistics of an NDI source; null for other kinds or unknown ids.</summary>
    public NdiRecvStats? TryGetNdiRecvStats(string id)
    {
        // Only the lookup holds the lock; the stats snapshot is taken after it is released.
        IMediaSource? src;
        lock (_gate)
            _sources.TryGetValue(id, out src);
        if (src is not NdiReceiveSource ndi)
            return null;
        return ndi.SnapshotRecvStats();
    }

    public IMediaSink? GetSink(string id)
    {
        lock (_gate) return _sinks.TryGetValue(id, out var s) ? s : null;
    }

    /// <summary>Ids of source slots that are defined or live (grid shape).</summary>
    public IReadOnlyCollection<string> DefinedSourceIds
    {
        // Union drops duplicates for slots that are both defined and live, and keeps live slots
        // that have no stored definition.
        get { lock (_gate) return _sourceDefs.Keys.Union(_sources.Keys, StringComparer.Ordinal).ToList(); }
    }

    /// <summary>Ids of sink slots that are defined or live (grid shape).</summary>
    public IReadOnlyCollection<string> DefinedSinkIds
    {
        get { lock (_gate) return _sinkDefs.Keys.Union(_sinks.Keys, StringComparer.Ordinal).ToList(); }
    }

    /// <summary>Copy of a source slot's definition, or null when unknown.</summary>
    public SourceDefinition? GetSourceDefinition(string id)
    {
        // Returns a clone, so editing it changes nothing until it goes back through an upsert.
        lock (_gate) return _sourceDefs.TryGetValue(id, out var s) ? CloneSource(s) : null;
    }

    /// <summary>Copy of a sink slot's definition, or null when unknown.</summary>
    public SinkDefinition? GetSinkDefinition(string id)
    {
        lock (_gate) return _sinkDefs.TryGetValue(id, out var s) ? CloneSink(s) : null;
    }

    /// <summary>Resize the router grid (1–32 inputs, 1–16 outputs).</summary>
    public void SetLayout(int inputSlots, int outputSlots)
    {
        lock (_gate)
        {
            // Out-of-range counts are clamped, not rejected: 0 inputs and 40 outputs become 1 and
            // 16.
            Router.Resize(Math.Clamp(inputSlots, 1, 32), Math.Clamp(outputSlots, 1, 16));
        }
    }

    /// <summary>
    /// Null both for unknown ids and for sinks of any other kind.
    /// </summary>
    public InspectSink? GetInspectSink(string id) => GetSink(id) as InspectSink;

    /// <summary>Wire-form definitions of every known slot.</summary>
    public GraphDefinition Snapshot()
    {
        lock (_gate)
        {
            // Definitions are cloned so the result does not alias live state; disabled slots are
            // included because they stay in the definition maps.
            return new GraphDefinition
            {
                InputSlots = Router.InputSlotCount,
                OutputSlots = Router.OutputSlotCount,
                Sources = _sourceDefs.Values.Select(CloneSource).ToList(),
                Sinks = _sinkDefs.Values.Select(CloneSink).ToList(),
                Routes = Router.Snapshot().ToList(),
            };
        }
    }

    /// <summary>
    /// Tear down live sources/sinks/rings/routing for an empty grid. Returns once
    /// device handles are released.
    /// </summary>
    public async Task ClearAsync()
    {
        List<IMediaSource> sources;
        List<IMediaSink> sinks;
        List<SharedMemoryFrameRing> rings;
        // Everything is detached in one locked step, so Tick and queries see an empty graph at
        // once. The detached objects are disposed afterwards, one at a time: sources, then sinks,
        // then rings.
        lock (_gate)
        {
            sources = _sources.Values.ToList();
            sinks = _sinks.Values.ToList();
            rings = _ownedRings.Values.ToList();
            _sources.Clear();
            _sinks.Clear();
            _sourceDefs.Clear();
            _sinkDefs.Clear();
            _ownedRings.Clear();
            _lastVideo.Clear();
            _lastAudio.Clear();
            _levels.Clear();
            _thumbs.Clear();
            _lastSinkVideo.Clear();
            _sinkLevels.Clear();
            _sinkThumbs.Clear();
            _sourceLoad.Clear();
            _sinkLoad.Clear();
            _delays.Clear();
            _blackPixels.Clear();
            _silencePcm.Clear();
            // Resetting the stamp makes the next Tick skip the interval, because the gap since a
            // pre-clear tick is meaningless.
            _lastTickStamp = 0;
            _lastTickMs = 0;
            _ewmaTickMs = 0;
            Router.Clear();
        }

        foreach (var s in sources)
            await s.DisposeAsync().ConfigureAwait(false);
        foreach (var s in sinks)
            await s.DisposeAsync().ConfigureAwait(false);
        foreach (var ring in rings)
            ring.Dispose();
    }

    /// <summary>Replace the entire configuration (sources, sinks, routes).</summary>
    public async Task ApplyAsync(GraphDefinition def, CancellationToken ct = default)
    {
        // Order matters. Clear first, then size the router, then build enabled slots and only
        // record disabled ones, and set routes last. A source whose open fails is still installed,
        // but a sink whose open fails throws and stops the apply partway.
        ArgumentNullException.ThrowIfNull(def);
        await ClearAsync().ConfigureAwait(false);

        lock (_gate)
        {
            // Only a lower bound is applied here, unlike SetLayout: 0 becomes 1, but 64 inputs
            // pass through as 64.
            Router.Resize(Math.Max(1, def.InputSlots), Math.Max(1, def.OutputSlots));
        }

        foreach (var sd in def.Sources)
        {
            if (sd.Enabled)
                await UpsertSourceAsync(sd, ct).ConfigureAwait(false);
            else
                RememberSource(sd);
        }

        foreach (var sk in def.Sinks)
        {
            if (sk.Enabled)
                await UpsertSinkAsync(sk, ct).ConfigureAwait(false);
            else
                RememberSink(sk);
        }

        foreach (var r in def.Routes)
            SetRoute(r);
    }

    public async Task<IMediaSource> UpsertSourceAsync(SourceDefinition def, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(def);
        ArgumentException.ThrowIfNullOrWhiteSpace(def.Id);
        // The caller's object itself becomes the stored definition, not a clone, so it is marked
        // enabled here.
        def.Enabled = true;

        // Built and opened before the lock is taken, so the old source keeps feeding Tick during a
        // slow open. An unknown kind throws from CreateSource before anything changes.
        var created = CreateSource(def);
        try
        {
            await created.OpenAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // An open failure is only logged; the source is still installed and keeps the slot
            // until a later upsert replaces it.
            _logger.LogWarning(ex, "Source '{Id}' open failed", def.Id);
        }

        IMediaSource? existing;
        lock (_gate)
        {
            _sources.TryGetValue(def.Id, out existing);
            _sources[def.Id] = created;
            _sourceDefs[def.Id] = def;
        }

        // The replaced source is disposed only after the swap and outside the lock.
        if (existing is not null)
            await existing.DisposeAsync().ConfigureAwait(false);

        // Copies the browser source's ring path back onto the stored definition, so Snapshot and
        // later upserts see it.
        if (created is BrowserCaptureSource bcap)
        {
            lock (_gate)
            {
                if (_sourceDefs.TryGetValue(def.Id, out var sd))
                    sd.RingPath = bcap.RingPath;
            }
        }

        return created;
    }

    public async Task<IMediaSink> UpsertSinkAsync(SinkDefinition def, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(def);
        ArgumentException.ThrowIfNullOrWhiteSpace(def.Id);
        def.Enabled = true;
        // Delays are clamped up front, so stored sink definitions always hold clamped values.
        def.VideoDelayMs = SinkDefinition.ClampDelayMs(def.VideoDelayMs);
        def.AudioDelayMs = SinkDefinition.ClampDelayMs(def.AudioDelayMs);
        IMediaSink? existing;
        lock (_gate)
        {
            _sinks.TryGetValue(def.Id, out existing);
            // When SameSinkIo finds no I/O difference, the new definition replaces the stored one
            // and the running sink is kept, e.g. for a label change on a webrtc sink. An empty
            // identity inherits the live contribute sink's identity, so it is not lost from the
            // definition.
            if (existing is not null && _sinkDefs.TryGetValue(def.Id, out var prevSinkDef)
                && SameSinkIo(prevSinkDef, def))
            {
                if (string.IsNullOrWhiteSpace(def.Identity) && existing is WebRtcContributeSink prevIdent)
                    def.Identity = prevIdent.Identity;
                _sinkDefs[def.Id] = def;
            }
            else
            {
                // Clearing existing skips the reuse branch below, so a new sink is built.
                existing = null;
            }
        }

        if (existing is not null)
        {
            // A reused webrtc sink gets only its session name refreshed, from DisplayName or else
            // Label.
            if (existing is WebRtcContributeSink wrtcSync)
                await wrtcSync.SyncSessionAsync(
                    def.DisplayName ?? def.Label,
                    ct).ConfigureAwait(false);
            return existing;
        }

        // For webrtc the old sink is removed and disposed before the replacement opens, and its
        // identity carries over when none is given. Other kinds keep the old sink live until the
        // new one has opened.
        if (string.Equals(def.Kind, "webrtc", StringComparison.OrdinalIgnoreCase))
        {
            IMediaSink? drop;
            lock (_gate)
            {
                _sinks.Remove(def.Id, out drop);
                if (drop is WebRtcContributeSink wd && string.IsNullOrWhiteSpace(def.Identity))
                    def.Identity = wd.Identity;
            }
            if (drop is not null)
                await drop.DisposeAsync().ConfigureAwait(false);
        }

        var created = CreateSink(def);
        // Unlike sources, an open failure here throws and leaves the previous sink in place and
        // the stored definition unchanged; the sink that failed to open is disposed.
        try
        {
            await created.OpenAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            await created.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        // The identity is read back from the opened sink, so later upserts and recovery reuse the
        // same one.
        if (created is WebRtcContributeSink wrtc)
            def.Identity = wrtc.Identity;

        IMediaSink? old;
        lock (_gate)
        {
            // Read again under the lock, so a sink installed by another call during the open is
            // the one disposed below.
            _sinks.TryGetValue(def.Id, out old);
            _sinks[def.Id] = created;
            _sinkDefs[def.Id] = def;
            // Drops the old delay buffer, so frames queued for the previous sink are not replayed
            // through the new one.
            _delays.Remove(def.Id);
        }

        if (old is not null)
            await old.DisposeAsync().ConfigureAwait(false);

        return created;
    }

    /// <summary>
    /// Close a contribute sink and open a new one with the same slot id so its
    /// <see cref="WebRtcContributeSink.PublisherConnected"/> flips back true.
    /// </summary>
    private async Task ReopenWebRtcSinkAsync(SinkDefinition def, CancellationToken ct)
    {
        IMediaSink? old;
        lock (_gate)
        {
            // The slot is emptied and the old sink disposed before the new one opens; Tick skips
            // the slot during that gap because its sink snapshot no longer contains it.
            _sinks.Remove(def.Id, out old);
            if (old is WebRtcContributeSink wd)
                def.Identity = wd.Identity;
        }

        if (old is not null)
            await old.DisposeAsync().ConfigureAwait(false);

        var created = CreateSink(def);
        // A sink whose open throws still takes the slot (closed), so it is disposed with the slot
        // and a later recovery reopens it; the failure is rethrown once it is in place.
        ExceptionDispatchInfo? openFailed = null;
        try
        {
            await created.OpenAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            openFailed = ExceptionDispatchInfo.Capture(ex);
        }
        if (created is WebRtcContributeSink wc)
            def.Identity = wc.Identity;

        // A sink that appeared in the slot while this one opened is replaced and disposed as well.
        IMediaSink? stale;
        lock (_gate)
        {
            _sinks.TryGetValue(def.Id, out stale);
            _sinks[def.Id] = created;
            _sinkDefs[def.Id] = def;
            _delays.Remove(def.Id);
        }

        if (stale is not null)
            await stale.DisposeAsync().ConfigureAwait(false);
        // Rethrown only after the slot is consistent, keeping the original stack trace.
        openFailed?.Throw();
    }

    /// <summary>
    /// Update a sink's output delay without restarting the slot. Returns false
    /// if the slot isn't defined.
    /// </summary>
    public bool SetSinkDelay(string id, int? videoDelayMs, int? audioDelayMs)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        lock (_gate)
        {
            // Edits the stored definition in place. Tick reads the delays from it each frame, so a
            // change applies on the next tick without reopening. A null argument leaves that delay
            // unchanged, and disabled but defined sinks also return true.
            if (!_sinkDefs.TryGetValue(id, out var def))
                return false;
            if (videoDelayMs is { } v)
                def.VideoDelayMs = SinkDefinition.ClampDelayMs(v);
            if (audioDelayMs is { } a)
                def.AudioDelayMs = SinkDefinition.ClampDelayMs(a);
            return true;
        }
    }

    public void SetRoute(RouteDefinition route)
    {
        ArgumentNullException.ThrowIfNull(route);
        ArgumentException.ThrowIfNullOrWhiteSpace(route.OutputId);
        lock (_gate)
        {
            // Router changes take effect on the next Tick, which reads routes under the same lock.
            Router.SetRoute(route.OutputId, route.VideoInputId, route.AudioInputId);
        }
    }

    /// <summary>
    /// Slot editor: apply <paramref name="kind"/> to input/output slot
    /// <paramref name="id"/> (<c>in-0</c>…, <c>out-0</c>…). Empty kind clears the slot.
    /// </summary>
    public async Task SetSlotKindAsync(string id, string kind, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        // A null or whitespace kind counts as empty, which removes the slot's definitions, runtime
        // state and router rows.
        var k = (kind ?? "").Trim();
        if (string.IsNullOrEmpty(k))
        {
            await RemoveSlotAsync(id).ConfigureAwait(false);
            return;
        }
        // Slot id prefix disambiguates source (`in-`) vs sink (`out-`). When that
        // doesn't lead the request, fall back to a check against current state.
        if (LooksLikeSink(id, k))
        {
            // Starts from a clone of the stored definition, so other settings survive a kind
            // change; the upsert also enables the slot. A new slot gets its id as its label.
            var existing = GetSinkDefinition(id) ?? new SinkDefinition { Id = id };
            existing.Kind = k;
            if (string.IsNullOrWhiteSpace(existing.Label))
                existing.Label = id;
            await UpsertSinkAsync(existing, ct).ConfigureAwait(false);
        }
        else
        {
            var existing = GetSourceDefinition(id) ?? new SourceDefinition { Id = id };
            existing.Kind = k;
            if (string.IsNullOrWhiteSpace(existing.Label))
                existing.Label = id;
            await UpsertSourceAsync(existing, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Update the cosmetic Label/Name of an already-defined slot.</summary>
    public async Task SetSlotDisplayAsync(
        string id,
        string? label,
        string? displayName,
        string? name,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        bool sourceLive;
        bool sinkLive;
        SourceDefinition? src;
        SinkDefinition? snk;
        lock (_gate)
        {
            // Whether the slot is live is read in the same locked step as the clones, so the
            // choice below between storing and upserting matches the state the clones came from.
            sourceLive = _sources.ContainsKey(id);
            sinkLive = _sinks.ContainsKey(id);
            // Clones are edited, so the upsert compares them with the unchanged stored definitions
            // (a rename restarts sinks whose name is I/O) and does not alias them.
            src = _sourceDefs.TryGetValue(id, out var s) ? CloneSource(s) : null;
            snk = _sinkDefs.TryGetValue(id, out var k) ? CloneSink(k) : null;
            if (src is not null)
            {
                if (label is not null) src.Label = label;
                if (name is not null) src.Name = name;
            }
            if (snk is not null)
            {
                if (label is not null) snk.Label = label;
                if (displayName is not null) snk.DisplayName = displayName;
                if (name is not null) snk.Name = name;
            }
            // Slots that are not running only get the edited clone stored. Running ones go through
            // upsert, which always rebuilds a source but rebuilds a sink only when SameSinkIo sees
            // an I/O change, such as a new Name on a non-webrtc sink.
            if (src is not null && !sourceLive) _sourceDefs[id] = src;
            if (snk is not null && !sinkLive) _sinkDefs[id] = snk;
        }
        if (sourceLive && src is not null)
            await UpsertSourceAsync(src, ct).ConfigureAwait(false);
        if (sinkLive && snk is not null)
            await UpsertSinkAsync(snk, ct).ConfigureAwait(false);
    }

    /// <summary>Mark a defined slot enabled and open/wire it if not already running.</summary>
    public async Task<bool> StartSlotAsync(string id, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        var src = GetSourceDefinition(id);
        var snk = GetSinkDefinition(id);
        // An id with both a source and a sink definition starts only the source.
        if (src is not null)
        {
            src.Enabled = true;
            await UpsertSourceAsync(src, ct).ConfigureAwait(false);
            return true;
        }
        if (snk is not null)
        {
            snk.Enabled = true;
            await UpsertSinkAsync(snk, ct).ConfigureAwait(false);
            return true;
        }
        return false;
    }

    /// <summary>Close a slot and mark its definition disabled (grid shape unchanged).</summary>
    public async Task<bool> StopSlotAsync(string id)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        IMediaSource? src;
        IMediaSink? sink;
        SharedMemoryFrameRing? ring;
        bool known;
        lock (_gate)
        {
            // Live objects and every cached per-slot value are removed, but definitions remain,
            // marked disabled, and router rows are left as they are, so StartSlotAsync can reopen
            // the slot in place.
            _sources.Remove(id, out src);
            _sinks.Remove(id, out sink);
            _ownedRings.Remove(id, out ring);
            _lastVideo.Remove(id);
            _lastAudio.Remove(id);
            _levels.Remove(id);
            _thumbs.Remove(id);
            _lastSinkVideo.Remove(id);
            _sinkLevels.Remove(id);
            _sinkThumbs.Remove(id);
            _sourceLoad.Remove(id);
            _sinkLoad.Remove(id);
            _delays.Remove(id);
            known = false;
            if (_sourceDefs.TryGetValue(id, out var sd))
            {
                sd.Enabled = false;
                known = true;
            }
            if (_sinkDefs.TryGetValue(id, out var kd))
            {
                kd.Enabled = false;
                known = true;
            }
        }

        // Runs after the source has left _sources, so Tick already treats routes from it as
        // dropped; this sends black and silence at once instead of waiting for a tick.
        CutDownstreamToBlack(id);

        if (src is not null)
            await src.DisposeAsync().ConfigureAwait(false);
        if (sink is not null)
            await sink.DisposeAsync().ConfigureAwait(false);
        ring?.Dispose();
        // False only when the id was neither live nor defined.
        return (src is not null || sink is not null) || known;
    }

    /// <summary>
    /// Send black / silence once to every sink routed from <paramref name="sourceId"/>
    /// and flush their delay buffers for the affected media.
    /// </summary>
    private void CutDownstreamToBlack(string sourceId)
    {
        var hits = new List<(IMediaSink Sink, bool Video, bool Audio, int Fps)>();
        lock (_gate)
        {
            // Matching and delay-buffer flushing happen under the lock, so delayed frames from the
            // stopped source are not played out after the cut.
            foreach (var sink in _sinks.Values)
            {
                var video = string.Equals(Router.GetVideoSource(sink.Id), sourceId, StringComparison.Ordinal);
                var audio = string.Equals(Router.GetAudioSource(sink.Id), sourceId, StringComparison.Ordinal);
                if (!video && !audio)
                    continue;
                _sinkDefs.TryGetValue(sink.Id, out var def);
                // A sink without a positive configured frame rate is assumed to run at 30 fps when
                // sizing its silence block.
                var fps = def is { Fps: > 0 } ? def.Fps : 30;
                if (_delays.TryGetValue(sink.Id, out var buf))
                {
                    if (video)
                        buf.FlushVideo();
                    if (audio)
                        buf.FlushAudio();
                }
                hits.Add((sink, video, audio, fps));
            }
        }

        // Submission happens outside the lock; afterwards the sink's cached frame becomes the
        // black frame and its thumbnail is dropped, so the next thumbnail request encodes black.
        foreach (var (sink, video, audio, fps) in hits)
        {
            if (video)
            {
                var black = BlackForSink(sink);
                sink.SubmitVideo(black);
                lock (_gate)
                {
                    _lastSinkVideo[sink.Id] = black;
                    _sinkThumbs.Remove(sink.Id);
                }
            }
            if (audio)
            {
                var silence = SilenceForSink(sink, fps);
                sink.SubmitAudio(silence);
                lock (_gate)
                {
                    var hasV = _lastSinkVideo.ContainsKey(sink.Id);
                    // The second argument is true when no video frame is cached for the sink, the
                    // same test Tick uses.
                    _sinkLevels[sink.Id] = AudioMeterLevels.FromFrame(silence, !hasV);
                }
            }
        }
    }

    /// <summary>Opaque black frame in the sink's last (or configured) size; pixels are cached per size.</summary>
    private VideoFrame BlackForSink(IMediaSink sink)
    {
        // Size comes from the last submitted frame, then the definition, then a 1×1 floor. A sink
        // that last emitted 1920×1080 gets 1920×1080 black even if it is configured as 1280×720.
        var width = sink.LastVideo?.Width ?? 0;
        var height = sink.LastVideo?.Height ?? 0;
        if (width <= 0 || height <= 0)
        {
            lock (_gate)
            {
                if (_sinkDefs.TryGetValue(sink.Id, out var def))
                {
                    width = def.Width;
                    height = def.Height;
                }
            }
        }
        width = Math.Max(1, width);
        height = Math.Max(1, height);

        byte[]? pixels;
        lock (_gate)
        {
            var key = (width, height);
            if (!_blackPixels.TryGetValue(key, out pixels))
            {
                // BGRA, four bytes per pixel, all zero except alpha (offset 3) set to 255; a 2×1
                // frame is 0,0,0,255,0,0,0,255.
                pixels = new byte[width * height * 4];
                for (var i = 3; i < pixels.Length; i += 4)
                    pixels[i] = 255;
                _blackPixels[key] = pixels;
            }
        }

        return new VideoFrame
        {
            Bgra = pixels,
            Width = width,
            Height = height,
            TimestampUtc = DateTime.UtcNow,
        };
    }

    /// <summary>Silent audio block in the sink's last (or configured) format; buffers are cached per length.</summary>
    private AudioFrame SilenceForSink(IMediaSink sink, int fps)
    {
        // Format comes from the last submitted audio, then from the definition for any value still
        // unset.
        var channels = sink.LastAudio?.Channels ?? 0;
        var sampleRate = sink.LastAudio?.SampleRate ?? 0;
        var lastLength = sink.LastAudio?.Interleaved.Length ?? 0;
        if (channels <= 0 || sampleRate <= 0)
        {
            lock (_gate)
            {
                if (_sinkDefs.TryGetValue(sink.Id, out var def))
                {
                    if (channels <= 0)
                        channels = def.Channels;
                    if (sampleRate <= 0)
                        sampleRate = def.SampleRate;
                }
            }
        }
        // With neither source giving a positive value the block is stereo at 48000 Hz. fps is
        // clamped to 1–120 so the per-frame sample count stays finite.
        channels = Math.Max(1, channels > 0 ? channels : 2);
        sampleRate = sampleRate > 0 ? sampleRate : 48000;
        fps = Math.Clamp(fps <= 0 ? 30 : fps, 1, 120);
        // Length reuses the last block's per-channel count, otherwise one frame period. At 48000
        // Hz, 30 fps and stereo that is 1600 per channel, 3200 floats; a last block of 1920 floats
        // in stereo gives 960 per channel, 1920 floats.
        var samples = (lastLength > 0 ? Math.Max(1, lastLength / channels) : Math.Max(1, sampleRate / fps)) * channels;

        float[]? pcm;
        lock (_gate)
        {
            // Arrays are shared between frames of the same length, so a write into one would
            // change every later silence block of that length.
            if (!_silencePcm.TryGetValue(samples, out pcm))
            {
                pcm = new float[samples];
                _silencePcm[samples] = pcm;
            }
        }

        return new AudioFrame
        {
            Interleaved = pcm,
            Channels = channels,
            SampleRate = sampleRate,
            TimestampUtc = DateTime.UtcNow,
        };
    }

    /// <summary>Remove a defined slot and any runtime state tied to it.</summary>
    public async Task RemoveSlotAsync(string id)
    {
        IMediaSource? src;
        IMediaSink? sink;
        SharedMemoryFrameRing? ring;
        lock (_gate)
        {
            // Unlike StopSlotAsync, this drops the definitions and router rows too, and sends no
            // black or silence downstream.
            _sources.Remove(id, out src);
            _sinks.Remove(id, out sink);
            _sourceDefs.Remove(id);
            _sinkDefs.Remove(id);
            _ownedRings.Remove(id, out ring);
            _lastVideo.Remove(id);
            _lastAudio.Remove(id);
            _levels.Remove(id);
            _thumbs.Remove(id);
            _lastSinkVideo.Remove(id);
            _sinkLevels.Remove(id);
            _sinkThumbs.Remove(id);
            _sourceLoad.Remove(id);
            _sinkLoad.Remove(id);
            _delays.Remove(id);
            Router.RemoveInput(id);
            Router.RemoveOutput(id);
        }

        if (src is not null)
            await src.DisposeAsync().ConfigureAwait(false);
        if (sink is not null)
            await sink.DisposeAsync().ConfigureAwait(false);
        ring?.Dispose();
    }

    public SharedMemoryFrameRing OpenOrCreateRing(string sourceId, int width, int height, int fps)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceId);
        lock (_gate)
        {
            // One ring per source id: a second call returns the existing ring and ignores the new
            // size and fps.
            if (_ownedRings.TryGetValue(sourceId, out var existing))
                return existing;

            Directory.CreateDirectory(_options.RingDirectory);
            // The ring file is named from the sanitized id plus ".ring" inside the configured ring
            // directory, which is created if absent.
            var path = Path.Combine(_options.RingDirectory, Sanitize(sourceId) + ".ring");
            var ring = SharedMemoryFrameRing.Create(path, width, height, fps, 3);
            _ownedRings[sourceId] = ring;
            return ring;
        }
    }

    /// <summary>
    /// Signal-first reconnect after a TelreLia restart or network blip.
    /// Applies the connection state to WebRTC slots, then closes/reopens
    /// contribute sinks from persisted definitions.
    /// </summary>
    public async Task RecoverWebRtcAsync(CancellationToken ct = default)
    {
        // A call made while another is running returns at once without waiting, so its return does
        // not mean recovery has finished.
        if (Interlocked.Exchange(ref _webrtcRecovering, 1) == 1)
            return;
        try
        {
            List<WebRtcContributeSink> contribs;
            List<WebRtcSubscribeSource> subs;
            lock (_gate)
            {
                contribs = _sinks.Values.OfType<WebRtcContributeSink>().ToList();
                subs = _sources.Values.OfType<WebRtcSubscribeSource>().ToList();
            }

            if (contribs.Count == 0 && subs.Count == 0)
                return;

            // One status snapshot is applied to every slot, so all of them see the same connection
            // state.
            var status = ShowServer.Status;
            foreach (var sink in contribs)
            {
                ct.ThrowIfCancellationRequested();
                sink.ApplyConnectionState(status);
            }
            foreach (var src in subs)
            {
                ct.ThrowIfCancellationRequested();
                src.ApplyConnectionState(status);
            }

            // Reopening is tried only when the status reports connected; otherwise the slots only
            // receive the state.
            if (!status.Connected)
                return;

            List<SinkDefinition> reopen;
            lock (_gate)
            {
                reopen = new List<SinkDefinition>();
                foreach (var sink in contribs)
                {
                    // Sinks that are closed, or whose publisher is not connected, are reopened,
                    // each from a clone of its stored definition.
                    if (!sink.IsOpen || !sink.PublisherConnected)
                    {
                        if (_sinkDefs.TryGetValue(sink.Id, out var def))
                        {
                            // Reconnect, not relabel — keep the identity on recovery.
                            var clone = CloneSink(def);
                            clone.Identity = sink.Identity;
                            reopen.Add(clone);
                        }
                    }
                }
            }

            // Reopens run one after another; a failure propagates and skips the rest, and the
            // finally clears the flag either way.
            foreach (var def in reopen)
                await ReopenWebRtcSinkAsync(def, ct).ConfigureAwait(false);
        }
        finally
        {
            Interlocked.Exchange(ref _webrtcRecovering, 0);
        }
    }

    /// <summary>
    /// Pull one frame from each *used* source and submit it to each sink (router
    /// decides which input feeds each output). Call from the render loop or
    /// a <see cref="System.Threading.PeriodicTimer"/>.
    /// </summary>
    /// <returns>Number of frames actually delivered (0 while devices are still connecting or after a drop).</returns>
    public int Tick()
    {
        var tickSw = Stopwatch.StartNew();
        List<(IMediaSource Source, string Id)> sourcesSnap;
        List<IMediaSink> sinksSnap;
        var wantSourceV = new HashSet<string>(StringComparer.Ordinal);
        var wantSourceA = new HashSet<string>(StringComparer.Ordinal);
        List<(string Id, string Video, string Audio, int VDelay, int ADelay, int Fps)> sinkRoutes;

        // First step under the lock: snapshot sources, sinks and each sink's routes, clamped
        // delays and fps, and gather the set of sources wanted for video and for audio.
        lock (_gate)
        {
            sourcesSnap = _sources.Select(kv => (kv.Value, kv.Key)).ToList();
            sinksSnap = _sinks.Values.ToList();
            sinkRoutes = sinksSnap.Select(s =>
            {
                _sinkDefs.TryGetValue(s.Id, out var od);
                var vIn = Router.GetVideoSource(s.Id);
                var aIn = Router.GetAudioSource(s.Id);
                return (
                    s.Id,
                    vIn,
                    aIn,
                    SinkDefinition.ClampDelayMs(od?.VideoDelayMs ?? 0),
                    SinkDefinition.ClampDelayMs(od?.AudioDelayMs ?? 0),
                    od is { Fps: > 0 } odf ? odf.Fps : 30);
            }).ToList();
            foreach (var (_, vIn, aIn, _, _, _) in sinkRoutes)
            {
                if (!string.IsNullOrEmpty(vIn)) wantSourceV.Add(vIn);
                if (!string.IsNullOrEmpty(aIn)) wantSourceA.Add(aIn);
            }
        }

        var pulledV = new Dictionary<string, VideoFrame?>(StringComparer.Ordinal);
        var pulledA = new Dictionary<string, AudioFrame?>(StringComparer.Ordinal);
        var sourceLoadNow = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var (src, srcId) in sourcesSnap)
        {
            var needV = wantSourceV.Contains(srcId);
            var needA = wantSourceA.Contains(srcId);
            // Every live source that accepts demand hints gets one each tick, including when
            // neither medium is wanted.
            if (src is IProgramLoadHint hint)
                hint.SetProgramDemand(needV, needA);
            // Sources no sink routes from are not pulled and report zero load for this tick.
            if (!needV && !needA)
            {
                // Off-program throttle: idle decode + BGRA format work is not free.
                sourceLoadNow[srcId] = 0;
                continue;
            }
            // Pulls run outside the lock; a failed pull is recorded as null and later treated the
            // same as no frame.
            var sw = Stopwatch.StartNew();
            if (needV)
                pulledV[srcId] = src.TryGetVideo(out var v) ? v : null;
            if (needA)
                pulledA[srcId] = src.TryGetAudio(out var a) ? a : null;
            sourceLoadNow[srcId] = sw.Elapsed.TotalMilliseconds;
        }

        lock (_gate)
        {
            // A source may have been stopped during the pull; only ids still live update the
            // caches, so a stopped slot's cache is not refilled.
            var knownSrc = new HashSet<string>(_sources.Keys, StringComparer.Ordinal);
            foreach (var kv in pulledV)
            {
                var id = kv.Key;
                var f = kv.Value;
                if (f is not null && knownSrc.Contains(id))
                    _lastVideo[id] = f;
            }
            foreach (var kv in pulledA)
            {
                var id = kv.Key;
                var f = kv.Value;
                if (f is not null && knownSrc.Contains(id))
                {
                    _lastAudio[id] = f;
                    var src = _sources.TryGetValue(id, out var s) ? s : null;
                    // Levels are computed once per pulled audio frame; the flag is true for
                    // sources that carry no video.
                    _levels[id] = AudioMeterLevels.FromFrame(f, !(src?.HasVideo ?? false));
                }
            }
        }

        var fresh = 0;
        var vDelivered = new Dictionary<string, VideoFrame?>(StringComparer.Ordinal);
        var aDelivered = new Dictionary<string, AudioFrame?>(StringComparer.Ordinal);
        var pulledSinkV = new HashSet<string>(StringComparer.Ordinal);
        var pulledSinkA = new HashSet<string>(StringComparer.Ordinal);
        var sinkLoadNow = new Dictionary<string, double>(StringComparer.Ordinal);
        var sinkById = sinksSnap.ToDictionary(s => s.Id, StringComparer.Ordinal);
        // Per sink, in snapshot order, resolve this tick's frames, apply delays, submit, and time
        // the work for the load average.
        foreach (var (sinkId, videoInput, audioInput, vDelay, aDelay, fps) in sinkRoutes)
        {
            if (!sinkById.TryGetValue(sinkId, out var sink))
                continue;
            var sw = Stopwatch.StartNew();
            var videoSourceDefined = false;
            var audioSourceDefined = false;
            if (!string.IsNullOrEmpty(videoInput))
            {
                // Liveness is checked again under the lock: a source stopped since the snapshot
                // counts as dropped, and its sinks get black or silence.
                lock (_gate)
                    videoSourceDefined = _sources.ContainsKey(videoInput);
            }
            if (!string.IsNullOrEmpty(audioInput))
            {
                lock (_gate)
                    audioSourceDefined = _sources.ContainsKey(audioInput);
            }
            // A route to a source that is not live is a drop. An empty route is not a drop; the
            // sink simply gets nothing for that medium.
            var dropVideo = !string.IsNullOrEmpty(videoInput) && !videoSourceDefined;
            var dropAudio = !string.IsNullOrEmpty(audioInput) && !audioSourceDefined;

            VideoFrame? v = null;
            AudioFrame? a = null;
            if (videoSourceDefined && pulledV.TryGetValue(videoInput!, out var vf) && vf is not null)
                v = vf;
            if (audioSourceDefined && pulledA.TryGetValue(audioInput!, out var af) && af is not null)
                a = af;
            if (dropVideo)
                v = BlackForSink(sink);
            if (dropAudio)
                a = SilenceForSink(sink, fps);

            // With either delay positive, frames pass through the sink's buffer and its result
            // replaces the frame. On a drop the buffer is flushed instead and the black or silence
            // goes out undelayed.
            if (vDelay > 0 || aDelay > 0)
            {
                OutputDelayBuffer buf;
                lock (_gate)
                {
                    if (!_delays.TryGetValue(sinkId, out var found))
                    {
                        found = new OutputDelayBuffer();
                        _delays[sinkId] = found;
                    }
                    buf = found;
                }
                buf.NoteRoute(videoInput, audioInput);
                if (dropVideo)
                    buf.FlushVideo();
                else
                    v = buf.PushVideo(v, vDelay, fps);
                if (dropAudio)
                    buf.FlushAudio();
                else
                    a = buf.PushAudio(a, aDelay);
            }
            else
            {
                // With both delays at zero any buffer is dropped, so a later delay starts from
                // empty.
                lock (_gate)
                    _delays.Remove(sinkId);
            }

            // A sink counts as video-routed even when nothing was delivered. fresh counts
            // submitted frames, so a sink that gets both media adds 2.
            if (!string.IsNullOrEmpty(videoInput))
            {
                pulledSinkV.Add(sinkId);
                if (v is not null)
                {
                    sink.SubmitVideo(v);
                    vDelivered[sinkId] = v;
                    fresh++;
                }
            }
            if (!string.IsNullOrEmpty(audioInput))
            {
                pulledSinkA.Add(sinkId);
                if (a is not null)
                {
                    sink.SubmitAudio(a);
                    aDelivered[sinkId] = a;
                    fresh++;
                }
            }
            sinkLoadNow[sinkId] = sw.Elapsed.TotalMilliseconds;
        }

        // Interval since the previous tick; implausible gaps are not used for CPU%.
        var stamp = Stopwatch.GetTimestamp();
        var deltaMs = 0.0;
        if (_lastTickStamp != 0)
        {
            deltaMs = (stamp - _lastTickStamp) * 1000.0 / Stopwatch.Frequency;
            // Gaps under 5 ms or over 2000 ms become 0, which makes CpuPercent 0 for this tick.
            // Ticks 33 ms apart are used; a 3 s pause is not.
            var stalled = deltaMs < 5 || deltaMs > 2000; // back-to-back or multi-second gap
            if (stalled)
                deltaMs = 0;
        }
        var totalMs = tickSw.Elapsed.TotalMilliseconds;
        lock (_gate)
        {
            _lastTickStamp = stamp;
            _lastTickMs = totalMs;
            // Seeded by the first sample, then 0.8 old plus 0.2 new: a 10 ms average and a 20 ms
            // tick give 12 ms.
            _ewmaTickMs = _ewmaTickMs <= 0 ? _lastTickMs : _ewmaTickMs * EwmaKeep + _lastTickMs * EwmaNew;
            // The kind comes from the live object when present, otherwise from the stored
            // definition.
            foreach (var (id, ms) in sourceLoadNow)
                TouchEwma(_sourceLoad, id,
                    _sources.TryGetValue(id, out var s) ? s.Kind : _sourceDefs.TryGetValue(id, out var sd) ? sd.Kind : null,
                    "source", ms, deltaMs);
            foreach (var (id, ms) in sinkLoadNow)
                TouchEwma(_sinkLoad, id,
                    _sinks.TryGetValue(id, out var s) ? s.Kind : _sinkDefs.TryGetValue(id, out var sd) ? sd.Kind : null,
                    "sink", ms, deltaMs);
            // Video-routed sinks keep their previous frame on a tick that delivered none; sinks
            // with no video route lose the frame and thumbnail. Audio levels follow the same rule.
            foreach (var id in _sinks.Keys.ToList())
            {
                if (pulledSinkV.Contains(id))
                {
                    if (vDelivered.TryGetValue(id, out var f))
                        _lastSinkVideo[id] = f;
                }
                else
                {
                    _lastSinkVideo.Remove(id);
                    _sinkThumbs.Remove(id);
                }

                if (pulledSinkA.Contains(id))
                {
                    if (aDelivered.TryGetValue(id, out var f))
                    {
                        // Audio-only status counts this tick's video routing as well as any cached
                        // frame.
                        var hasV = pulledSinkV.Contains(id) || _lastSinkVideo.ContainsKey(id);
                        _sinkLevels[id] = AudioMeterLevels.FromFrame(f, !hasV);
                    }
                }
                else
                    _sinkLevels.Remove(id);
            }
        }

        return fresh;
    }

    /// <summary>Point-in-time per-slot EWMA timings.</summary>
    public GraphLoadSnapshot SnapshotLoad()
    {
        lock (_gate)
        {
            // SlotLoad copies are built under the lock, so the snapshot does not change after it
            // is returned.
            var slots = new List<SlotLoad>(_sourceLoad.Count + _sinkLoad.Count);
            slots.AddRange(_sourceLoad.Values.Select(s => s.ToLoad()));
            slots.AddRange(_sinkLoad.Values.Select(s => s.ToLoad()));
            return new GraphLoadSnapshot
            {
                LastTickMs = _lastTickMs,
                EwmaTickMs = _ewmaTickMs,
                Slots = slots,
            };
        }
    }

    private IMediaSource CreateSource(SourceDefinition def)
    {
        // Kind is trimmed and lower-cased before matching, and several kinds share a type; srt,
        // ffmpeg, rtsp and rtmp all use the ffmpeg receiver with the resolved binary path. Unknown
        // kinds throw ArgumentException.
        var kind = def.Kind.Trim().ToLowerInvariant();
        // Each slot gets its own logger category built from its id.
        var log = _options.LoggerFactory.CreateLogger("MediaNode.Source." + def.Id);
        IMediaSource created;
        switch (kind)
        {
            case "test-pattern":
                created = new TestPatternSource(def);
                break;
            case "test-tone":
                created = new TestToneSource(def);
                break;
            case "browser":
            case "evlavel-interactive":
                created = CreateBrowser(def);
                break;
            case "ndi":
                created = new NdiReceiveSource(def, _ndiProvider, NdiDiscovery, log);
                break;
            case "syphon":
                created = new GpuShareReceiveSource(def, "syphon");
                break;
            case "spout":
                created = new GpuShareReceiveSource(def, "spout");
                break;
            case "srt":
            case "ffmpeg":
            case "rtsp":
            case "rtmp":
                created = new FfmpegReceiveSource(def, _ffmpegProvider.ResolvePath(), log);
                break;
            case "local-audio":
                created = new LocalAudioSource(def, log);
                break;
            case "aes67":
                created = new Aes67ReceiveSource(def, log);
                break;
            case "webrtc":
                created = new WebRtcSubscribeSource(def, ShowServer, log);
                break;
            case "airplay":
                created = new AirPlayReceiveSource(def, _airplayProvider, _ffmpegProvider.ResolvePath(), log);
                break;
            case "cast":
            case "chromecast":
                created = new CastReceiveSource(def, _ffmpegProvider.ResolvePath(), log);
                break;
            default:
                throw new ArgumentException($"Unknown source kind '{def.Kind}'", nameof(def));
        }
        return created;
    }

    /// <summary>Browser capture writes into an owned ring unless the definition already points at one.</summary>
    private IMediaSource CreateBrowser(SourceDefinition def)
    {
        // Reuses a ring this graph already owns for the id. One is created only when none is owned
        // and the definition names no ring path; the source then gets a copy of the definition
        // carrying the new path, and the caller's object stays untouched.
        SharedMemoryFrameRing? ring = null;
        if (!string.IsNullOrWhiteSpace(def.Id))
        {
            lock (_gate)
                _ownedRings.TryGetValue(def.Id, out ring);
        }

        if (ring is null && string.IsNullOrWhiteSpace(def.RingPath))
        {
            // Sizes and fps are floored at 1, so a definition with zeros still yields a valid
            // ring.
            ring = OpenOrCreateRing(def.Id, Math.Max(1, def.Width), Math.Max(1, def.Height), Math.Max(1, def.Fps));
            def = new SourceDefinition
            {
                Id = def.Id,
                Kind = def.Kind,
                Label = def.Label,
                Width = def.Width,
                Height = def.Height,
                Fps = def.Fps,
                RingPath = ring.Path,
                Url = def.Url,
                InteractiveId = def.InteractiveId,
                SurfaceId = def.SurfaceId,
            };
        }

        // When a ring path is set but no ring is owned, the source receives a null ring and only
        // the path.
        return new BrowserCaptureSource(def, ring);
    }

    private IMediaSink CreateSink(SinkDefinition def)
    {
        var kind = def.Kind.Trim().ToLowerInvariant();
        var log = _options.LoggerFactory.CreateLogger("MediaNode.Sink." + def.Id);
        IMediaSink created;
        switch (kind)
        {
            case "inspect":
                created = new InspectSink(def.Id, def.Label);
                break;
            case "ndi":
                // Each ndi and omt sink gets its own binary provider with the slot's logger, while
                // ndi sources share _ndiProvider.
                created = new NdiSendSink(def, new NdiBinaryProvider(_options.DataDir, log), log);
                break;
            case "omt":
                created = new OmtSendSink(def, new OmtBinaryProvider(_options.DataDir, log), log);
                break;
            case "syphon":
                created = new GpuShareSendSink(def, "syphon");
                break;
            case "spout":
                created = new GpuShareSendSink(def, "spout");
                break;
            case "srt":
            case "ffmpeg":
            case "rtsp":
            case "rtmp":
                created = new FfmpegSendSink(def, _ffmpegProvider.ResolvePath(), log);
                break;
            case "local-audio":
                created = new LocalAudioSink(def, log);
                break;
            case "aes67":
                created = new Aes67SendSink(def, log);
                break;
            case "webrtc":
                // When the options supply a publisher factory it is used; otherwise the default
                // contribute publisher is built with the slot's logger.
                Func<ILogger, IWebRtcFramePublisher> createPublisher =
                    _options.CreatePublisher ?? (l => new LiveKitContributePublisher(l));
                created = new WebRtcContributeSink(def, ShowServer, createPublisher(log), log);
                break;
            case "airplay":
                created = new AirPlaySendSink(def, _airplayProvider, log);
                break;
            case "cast":
            case "chromecast":
                created = new CastSendSink(def, _castProvider, _ffmpegProvider.ResolvePath(), log);
                break;
            default:
                throw new ArgumentException($"Unknown sink kind '{def.Kind}'", nameof(def));
        }
        return created;
    }

    public bool TryGetLastVideo(string sourceId, out VideoFrame frame)
    {
        // Live source? Pull fresh instead of returning the stale cache. Throttled
        // off-program sources still serve the last decoded frame without a pull.
        var src = GetSource(sourceId);
        if (src is not null && src.HasVideo && src.TryGetVideo(out var fresh) && fresh is not null)
        {
            lock (_gate) _lastVideo[sourceId] = fresh;
            frame = fresh;
            return true;
        }
        lock (_gate)
        {
            // Falls back to the cached frame when the source gave nothing or is gone;
            // StopSlotAsync and RemoveSlotAsync clear that cache.
            if (_lastVideo.TryGetValue(sourceId, out var cached) && cached is not null)
            {
                frame = cached;
                return true;
            }
        }
        frame = null!;
        return false;
    }

    /// <summary>Downscaled JPEG/PNG bytes for a source's latest frame, cached per frame timestamp.</summary>
    public byte[]? TryEncodeSourceThumb(string sourceId, int maxWidth = 320, int quality = 48, string? format = null)
    {
        // Because a live source is pulled first, the thumbnail timestamp moves with each new frame
        // and the cache re-encodes on demand.
        if (!TryGetLastVideo(sourceId, out var frame) || frame is null)
            return null;
        return EncodeThumb(_thumbs, sourceId, frame, maxWidth, quality, format);
    }

    public bool TryGetLastSinkVideo(string sinkId, out VideoFrame frame)
    {
        lock (_gate)
        {
            // Never pulls: sink frames come only from Tick or the black cut.
            if (_lastSinkVideo.TryGetValue(sinkId, out var cached) && cached is not null)
            {
                frame = cached;
                return true;
            }
        }
        frame = null!;
        return false;
    }

    /// <summary>Downscaled JPEG/PNG bytes for what a sink actually emitted last tick (program monitoring).</summary>
    public byte[]? TryEncodeSinkThumb(string sinkId, int maxWidth = 320, int quality = 48, string? format = null)
    {
        if (!TryGetLastSinkVideo(sinkId, out var frame) || frame is null)
            return null;
        return EncodeThumb(_sinkThumbs, sinkId, frame, maxWidth, quality, format);
    }

    /// <summary>Cached audio meter levels of a source, without pulling it.</summary>
    public AudioMeterLevels? TryPeekLevels(string sourceId)
    {
        lock (_gate)
            return _levels.TryGetValue(sourceId, out var l) ? l : null;
    }

    /// <summary>Latest audio meter snapshot; pulls fresh on demand when needed.</summary>
    public AudioMeterLevels? TryGetLevels(string sourceId)
    {
        lock (_gate)
        {
            // A cached entry wins however old it is; only sources never metered get an on-demand
            // pull, which then seeds the cache.
            if (_levels.TryGetValue(sourceId, out var cached))
                return cached;
        }

        var src = GetSource(sourceId);
        if (src is null || !src.HasAudio)
            return null;
        if (!src.TryGetAudio(out var frame) || frame is null)
            return null;

        var levels = AudioMeterLevels.FromFrame(frame, !src.HasVideo);
        lock (_gate)
        {
            _lastAudio[sourceId] = frame;
            _levels[sourceId] = levels;
        }
        return levels;
    }

    public AudioMeterLevels? TryGetSinkLevels(string sinkId)
    {
        lock (_gate)
            return _sinkLevels.TryGetValue(sinkId, out var l) ? l : null;
    }

    /// <summary>Snapshot of every configured source that has live audio levels.</summary>
    public IReadOnlyList<object> SnapshotLevels() =>
        SnapshotSlotLevels(SourceIds, TryGetLevels);

    /// <summary>Snapshot of every program sink that has live audio levels.</summary>
    public IReadOnlyList<object> SnapshotSinkLevels() =>
        SnapshotSlotLevels(SinkIds, TryGetSinkLevels);

    private IReadOnlyList<object> SnapshotSlotLevels(
        IReadOnlyCollection<string> ids,
        Func<string, AudioMeterLevels?> getLevels)
    {
        // Slots with no levels are skipped, so the result can be shorter than ids; for sources
        // this may pull audio through TryGetLevels.
        var list = new List<object>(ids.Count);
        foreach (var id in ids)
        {
            var l = getLevels(id);
            if (l is null)
                continue;
            list.Add(new
            {
                id,
                channels = l.Channels,
                peak = l.Peak,
                rms = l.Rms,
                spectrum = l.Spectrum,
            });
        }
        return list;
    }

    private byte[]? EncodeThumb(
        Dictionary<string, CachedThumb> cache,
        string id,
        VideoFrame frame,
        int maxWidth,
        int quality,
        string? format)
    {
        // 0 or negative means 320, then clamped to 32–1280: 2000 becomes 1280 and 10 becomes 32.
        // Quality is not clamped here.
        maxWidth = Math.Clamp(maxWidth <= 0 ? 320 : maxWidth, 32, 1280);
        var png = BgraJpegThumbnail.WantsPng(format);
        lock (_gate)
        {
            // A hit needs the same frame timestamp, width, quality and format; quality stays part
            // of the key even for PNG, which the PNG encode call does not take.
            if (cache.TryGetValue(id, out var hit) &&
                hit.FrameUtc == frame.TimestampUtc &&
                hit.MaxWidth == maxWidth &&
                hit.Quality == quality &&
                hit.Png == png)
            {
                return hit.Bytes;
            }
        }

        // Encoding runs outside the lock; two callers can both encode the same frame, and the last
        // one to store wins.
        var bytes = png
            ? BgraJpegThumbnail.EncodePng(frame.Bgra, frame.Width, frame.Height, maxWidth)
            : BgraJpegThumbnail.Encode(frame.Bgra, frame.Width, frame.Height, maxWidth, quality);
        // A null or empty result is returned as null and not cached.
        if (bytes is null or { Length: 0 })
            return null;

        lock (_gate)
            cache[id] = new CachedThumb(bytes, frame.TimestampUtc, maxWidth, quality, png);
        return bytes;
    }

    /// <summary>Local PortAudio endpoints for admin pickers. Empty when no library is available.</summary>
    public IReadOnlyList<PortAudioDeviceInfo> ListAudioDevices(string? direction = null) =>
        PortAudioDevices.List(direction);

    /// <summary>
    /// GPU-share picker entries: every name currently published on the video bus
    /// plus the names of configured Syphon/Spout sinks.
    /// </summary>
    public IReadOnlyList<(string Name, string Kind)> ListGpuShareSources(string? kind = null)
    {
        var want = string.IsNullOrWhiteSpace(kind) ? null : kind.Trim().ToLowerInvariant();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // Names from the video bus are added regardless of the kind filter; only configured sinks
        // are filtered by kind.
        foreach (var pub in NamedVideoBus.ListNames())
            seen.Add(pub);

        lock (_gate)
        {
            foreach (var def in _sinkDefs.Values)
            {
                // Kind is trimmed and lower-cased here, so " Spout " matches spout.
                var ok = def.Kind.Trim().ToLowerInvariant() is "syphon" or "spout";
                if (!ok)
                    continue;
                if (want is not null && def.Kind.Trim().ToLowerInvariant() != want)
                    continue;
                // An empty Name falls back to Label; a slot with neither adds nothing.
                var name = string.IsNullOrWhiteSpace(def.Name) ? def.Label : def.Name;
                if (!string.IsNullOrWhiteSpace(name))
                    seen.Add(name);
            }
        }

        var result = new List<(string Name, string Kind)>();
        // Sorted ignoring case, but the set compares ordinally, so names differing only in case
        // both appear.
        foreach (var name in seen.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            // Every entry gets the same kind: the requested one, or syphon on macOS and spout
            // elsewhere when none is requested.
            var resolvedKind = want ?? (OperatingSystem.IsMacOS() ? "syphon" : "spout");
            result.Add((name, resolvedKind));
        }
        return result;
    }

    /// <summary>
    /// AES67 picker entries: configured slots' multicast destinations, falling back
    /// to the conventional defaults when none are defined.
    /// </summary>
    public IReadOnlyList<(string MulticastAddress, int Port, int Channels, int SampleRate, string Label)>
        ListAes67Streams()
    {
        var result = new List<(string MulticastAddress, int Port, int Channels, int SampleRate, string Label)>();
        lock (_gate)
        {
            foreach (var def in _sinkDefs.Values)
            {
                if (!string.Equals(def.Kind, "aes67", StringComparison.OrdinalIgnoreCase)
                    || string.IsNullOrWhiteSpace(def.MulticastAddress))
                    continue;
                // Unset port, channels and sample rate become 5004, 2 and 48000; the label falls
                // back to Name, then to the address.
                result.Add((
                    def.MulticastAddress,
                    def.Port > 0 ? def.Port : 5004,
                    def.Channels > 0 ? def.Channels : 2,
                    def.SampleRate > 0 ? def.SampleRate : 48000,
                    def.Label ?? def.Name ?? def.MulticastAddress));
            }
            foreach (var def in _sourceDefs.Values)
            {
                if (!string.Equals(def.Kind, "aes67", StringComparison.OrdinalIgnoreCase)
                    || string.IsNullOrWhiteSpace(def.MulticastAddress))
                    continue;
                result.Add((
                    def.MulticastAddress,
                    def.Port > 0 ? def.Port : 5004,
                    def.Channels > 0 ? def.Channels : 2,
                    def.SampleRate > 0 ? def.SampleRate : 48000,
                    def.Label ?? def.Name ?? def.MulticastAddress));
            }
        }
        // A single fixed default entry is returned only when no slot has a multicast address.
        // Grouping below keeps the first entry per address and port, and sinks are listed first,
        // so a sink's label wins over a source's.
        if (result.Count == 0)
            result.Add(("239.69.83.67", 5004, 2, 48000, "Default AES67"));
        // Stable de-dup: same (group,port) can appear on send + receive slots.
        return result
            .GroupBy(s => $"{s.MulticastAddress}:{s.Port}")
            .Select(g => g.First())
            .ToList();
    }

    /// <summary>NDI sources for the picker (read-only discovery).</summary>
    public IReadOnlyList<NdiSourceInfo> ListNdiSources(TimeSpan wait)
    {
        try
        {
            // Any discovery error gives an empty list instead of an exception.
            return NdiDiscovery.ListSources(wait);
        }
        catch
        {
            return Array.Empty<NdiSourceInfo>();
        }
    }

    /// <summary>AirPlay picker entries (mDNS browse).</summary>
    public Task<IReadOnlyList<AirPlayDevice>> ListAirPlayDevicesAsync(
        TimeSpan wait,
        CancellationToken ct = default) =>
        AirPlayDiscovery.BrowseAsync(wait, _logger, ct);

    /// <summary>Chromecast picker entries (mDNS browse).</summary>
    public Task<IReadOnlyList<CastDevice>> ListCastDevicesAsync(
        TimeSpan wait,
        CancellationToken ct = default) =>
        CastDiscovery.BrowseAsync(wait, _logger, ct);

    /// <summary>
    /// NDI PTZ command. Returns whether the source was found, whether it
    /// supports PTZ, and an error message when the command failed.
    /// </summary>
    public (bool Found, bool Supported, string? Error) TryPtz(
        string sourceId,
        float pan,
        float tilt,
        float zoom,
        bool speed)
    {
        var src = GetSource(sourceId);
        if (src is null)
            return (false, false, $"source '{sourceId}' not found");
        if (src is not IPtzControllable ptz)
            return (true, false, $"source '{sourceId}' does not support NDI PTZ");
        // A PTZ-capable source whose device does not report support gives found, unsupported, and
        // no error.
        if (!ptz.PtzSupported)
            return (true, false, null);
        // Both commands are always sent; the call succeeds if either is accepted.
        var panOk = ptz.TryPanTilt(pan, tilt, speed);
        var zoomOk = ptz.TryZoom(zoom, speed);
        if (!panOk && !zoomOk)
            return (false, true, "PTZ command was not accepted");
        return (true, true, null);
    }

    internal void AddSourceForTests(IMediaSource source)
    {
        lock (_gate)
        {
            // Installs the source without opening it, with a minimal definition built from its own
            // id, kind and label.
            _sources[source.Id] = source;
            _sourceDefs[source.Id] = new SourceDefinition { Id = source.Id, Kind = source.Kind, Label = source.Label };
        }
    }

    private void RememberSource(SourceDefinition def)
    {
        ArgumentNullException.ThrowIfNull(def);
        ArgumentException.ThrowIfNullOrWhiteSpace(def.Id);
        lock (_gate)
            _sourceDefs[def.Id] = CloneSource(def);
    }

    private void RememberSink(SinkDefinition def)
    {
        ArgumentNullException.ThrowIfNull(def);
        ArgumentException.ThrowIfNullOrWhiteSpace(def.Id);
        // Delays are clamped on the caller's object before cloning, so the stored copy holds
        // clamped values.
        def.VideoDelayMs = SinkDefinition.ClampDelayMs(def.VideoDelayMs);
        def.AudioDelayMs = SinkDefinition.ClampDelayMs(def.AudioDelayMs);
        lock (_gate)
            _sinkDefs[def.Id] = CloneSink(def);
    }

    /// <summary>
    /// Field-by-field copy; a property left out here is lost from clones, snapshots and the edits
    /// that work on clones.
    /// </summary>
    private static SourceDefinition CloneSource(SourceDefinition s) => new()
    {
        Id = s.Id,
        Kind = s.Kind,
        Label = s.Label,
        GeneratorId = s.GeneratorId,
        Width = s.Width,
        Height = s.Height,
        Fps = s.Fps,
        PatternKind = s.PatternKind,
        FrequencyHz = s.FrequencyHz,
        RingPath = s.RingPath,
        Url = s.Url,
        Username = s.Username,
        Password = s.Password,
        Name = s.Name,
        DeviceName = s.DeviceName,
        MulticastAddress = s.MulticastAddress,
        Port = s.Port,
        Channels = s.Channels,
        SampleRate = s.SampleRate,
        Listen = s.Listen,
        ScaleVideo = s.ScaleVideo,
        RoomName = s.RoomName,
        RtcUrl = s.RtcUrl,
        RtcToken = s.RtcToken,
        ShowServerSourceId = s.ShowServerSourceId,
        Identity = s.Identity,
        InteractiveId = s.InteractiveId,
        SurfaceId = s.SurfaceId,
        Enabled = s.Enabled,
    };

    /// <summary>
    /// Same copying rule as CloneSource; delays and identity are included so a sink rebuilt from a
    /// clone keeps them.
    /// </summary>
    private static SinkDefinition CloneSink(SinkDefinition s) => new()
    {
        Id = s.Id,
        Kind = s.Kind,
        Label = s.Label,
        Name = s.Name,
        Width = s.Width,
        Height = s.Height,
        Fps = s.Fps,
        Url = s.Url,
        DeviceName = s.DeviceName,
        MulticastAddress = s.MulticastAddress,
        Port = s.Port,
        Channels = s.Channels,
        SampleRate = s.SampleRate,
        Listen = s.Listen,
        Keyed = s.Keyed,
        DisplayName = s.DisplayName,
        Identity = s.Identity,
        AutoNdi = s.AutoNdi,
        VideoDelayMs = s.VideoDelayMs,
        AudioDelayMs = s.AudioDelayMs,
        Enabled = s.Enabled,
    };

    /// <summary>
    /// Returns true when a slot id refers to a sink (out-) or source (in-).
    /// When ambiguous, falls back to the kind: known sink kinds → sink.
    /// </summary>
    private bool LooksLikeSink(string id, string kind)
    {
        // The prefix wins, ignoring case, so "OUT-3" is a sink. Otherwise the current state
        // decides, sinks checked first, and then the kind. That last kind check is case-sensitive
        // on the trimmed text, so an unknown id with kind "webrtc" becomes a sink.
        if (id.StartsWith("out-", StringComparison.OrdinalIgnoreCase)) return true;
        if (id.StartsWith("in-", StringComparison.OrdinalIgnoreCase)) return false;
        lock (_gate)
        {
            if (_sinkDefs.ContainsKey(id) || _sinks.ContainsKey(id)) return true;
            if (_sourceDefs.ContainsKey(id) || _sources.ContainsKey(id)) return false;
        }
        return kind is "omt" or "inspect" or "webrtc";
    }

    /// <summary>
    /// Compare two sink definitions ignoring runtime-only fields (Enabled). Used
    /// to detect whether UpsertSinkAsync is a no-op rename or a real reconfigure.
    /// </summary>
    private static bool SameSinkIo(SinkDefinition a, SinkDefinition b)
    {
        // Delays and Enabled are not compared, so a delay-only change keeps the running sink.
        if (!string.Equals(a.Kind, b.Kind, StringComparison.OrdinalIgnoreCase)) return false;
        var webrtc = string.Equals(a.Kind, "webrtc", StringComparison.OrdinalIgnoreCase);
        if (!webrtc)
        {
            // For WebRTC, Name/Label/DisplayName do not affect the publish transport.
            if (a.Name != b.Name) return false;
            if (a.Label != b.Label) return false;
            if (a.DisplayName != b.DisplayName) return false;
        }
        if (a.Width != b.Width || a.Height != b.Height || a.Fps != b.Fps) return false;
        if (a.Url != b.Url || a.DeviceName != b.DeviceName) return false;
        if (a.MulticastAddress != b.MulticastAddress || a.Port != b.Port) return false;
        if (a.Channels != b.Channels || a.SampleRate != b.SampleRate) return false;
        if (a.Listen != b.Listen) return false;
        if (a.Keyed != b.Keyed) return false;
        if (a.AutoNdi != b.AutoNdi) return false;
        // Non-webrtc sinks need an exact identity match, where null equals null.
        if (!webrtc) return a.Identity == b.Identity;
        // A missing identity on either side must not tear down a live publish.
        return string.IsNullOrWhiteSpace(b.Identity)
               || string.IsNullOrWhiteSpace(a.Identity)
               || string.Equals(a.Identity, b.Identity, StringComparison.Ordinal);
    }

    /// <summary>
    /// The weights sum to 1 and are shared by the tick average and the per-slot averages.
    /// </summary>
    const double EwmaKeep = 0.80;
    const double EwmaNew = 0.20;

    private static void TouchEwma(
        Dictionary<string, SlotEwma> map,
        string id,
        string? kind,
        string role,
        double ms,
        double intervalMs)
    {
        // An entry is created on its first sample with the given role; the role never changes
        // afterwards.
        if (!map.TryGetValue(id, out var e))
        {
            e = new SlotEwma { Id = id, Role = role, Kind = kind };
            map[id] = e;
        }
        // A null kind keeps the previous one.
        e.Kind = kind ?? e.Kind;
        // A stored value of 0 or less seeds from the current sample, so a slot that has only
        // reported 0 ms jumps straight to its first real sample.
        e.EwmaMs = e.EwmaMs <= 0 ? ms : e.EwmaMs * EwmaKeep + ms * EwmaNew;
        // EwmaMs 4 over a 40 ms interval gives 10%.
        e.CpuPercent = intervalMs > 0 ? 100.0 * e.EwmaMs / intervalMs : 0;
    }

    public async ValueTask DisposeAsync()
    {
        // Repeated calls do nothing.
        if (_disposed)
            return;
        _disposed = true;
        // Clearing first disposes every slot before discovery and the session they were built with
        // are released.
        await ClearAsync().ConfigureAwait(false);
        _ndiDiscovery?.Dispose();
        _ndiDiscovery = null;
        // Only a session this graph created is disposed; one passed in through the options is left
        // to its owner.
        if (_ownsShowServer)
            await ShowServer.DisposeAsync().ConfigureAwait(false);
    }
}
