/*
 * Keeps one authenticated HTTP client to a ShowServer and tracks whether the caller still wants
 * the link. ConnectAsync logs in if needed, probes the sources endpoint, and only then installs
 * the client and starts a watchdog. Public calls go through WithShowServerHttpAsync or
 * ThrowIfAuthFailed, which hand failures to NoteDropped. NoteDropped drops the client and starts a
 * single background reconnect loop that replays the last request through ConnectAsync. All mutable
 * state sits behind _gate, connects are serialized by _connectGate, and DisconnectAsync clears the
 * intent flag first so both loops stand down.
 */
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Io.Media;

namespace TelreLia.MediaNode.ShowServer;

/// <summary>Engine-held ShowServer HTTP client + published-connection memory.</summary>
public sealed class ShowServerSession : IShowServerSession, IAsyncDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads for every request and response
    /// body here.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    private readonly Func<int, TimeSpan> _reconnectDelay;
    private readonly TimeSpan _watchdogPeriod;
    private readonly TimeSpan _requestTimeout;
    /// <summary>
    /// Guards every mutable field below; it is held only for short snapshots and updates, never
    /// across an await.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Allows one connect at a time, so a manual connect and the reconnect loop cannot install
    /// clients over each other.
    /// </summary>
    private readonly SemaphoreSlim _connectGate = new(1, 1);
    private HttpClient? _http;
    private bool _connected;
    /// <summary>
    /// The caller's intent, which differs from _connected. It stays true after a drop so the
    /// reconnect loop keeps trying, and only DisconnectAsync clears it.
    /// </summary>
    private bool _wantConnected;
    private bool _reconnecting;
    private string _baseUrl = "";
    private string? _username;
    private string? _error;
    private string? _rtcUrlOverride;
    private IReadOnlyList<string> _directOverride = Array.Empty<string>();
    /// <summary>
    /// The last successful request with the token that worked, which the reconnect loop and token
    /// refresh replay.
    /// </summary>
    private ShowServerConnectRequest? _lastRequest;
    /// <summary>
    /// Contribute session ids started through this object; DisconnectAsync deletes each of them on
    /// the server.
    /// </summary>
    private readonly HashSet<string> _sessions = new(StringComparer.Ordinal);
    private CancellationTokenSource? _reconnectCts;
    private CancellationTokenSource? _watchdogCts;
    /// <summary>
    /// 0 or 1, flipped with Interlocked so at most one reconnect loop and one watchdog run at a
    /// time.
    /// </summary>
    private int _reconnectLoopRunning;
    private int _watchdogRunning;

    public ShowServerSession(
        Microsoft.Extensions.Logging.ILogger? logger = null,
        Func<int, TimeSpan>? reconnectDelay = null,
        TimeSpan? watchdogPeriod = null,
        TimeSpan? requestTimeout = null)
    {
        _logger = logger ?? NullLogger.Instance;
        _reconnectDelay = reconnectDelay ?? ShowServerReconnect.Delay;
        // Zero or negative periods fall back to the defaults, so a bad setting cannot produce a
        // busy loop or an instant timeout.
        _watchdogPeriod = watchdogPeriod is { } wp && wp > TimeSpan.Zero
            ? wp
            : ShowServerReconnect.WatchdogPeriod;
        _requestTimeout = requestTimeout is { } rt && rt > TimeSpan.Zero ? rt : TimeSpan.FromSeconds(15);
    }

    public ShowServerStatusDto Status
    {
        get
        {
            // Builds the snapshot under the lock, so connected, error and reconnecting always come
            // from the same moment.
            lock (_gate)
                return new ShowServerStatusDto(_connected, _baseUrl, _username, _error, _rtcUrlOverride, _reconnecting);
        }
    }

    public IReadOnlyList<string> DirectRtcUrls
    {
        get
        {
            // The array is replaced on connect and never changed in place, so handing out the
            // reference is enough.
            lock (_gate)
                return _directOverride;
        }
    }

    public async Task<ShowServerStatusDto> ConnectAsync(ShowServerConnectRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        await _connectGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await ConnectCoreAsync(request, ct).ConfigureAwait(false);
        }
        finally
        {
            _connectGate.Release();
        }
    }

    /// <summary>
    /// Clears the intent flag before stopping the loops, so a NoteDropped or loop pass that races
    /// with this call sees it and does not restart anything.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            _wantConnected = false;
            _lastRequest = null;
            _reconnecting = false;
            _error = null;
        }
        StopWatchdog();
        StopReconnectLoop();
        // Waiting on the connect gate lets a connect that is already in progress finish before the
        // client is taken.
        await _connectGate.WaitAsync(ct).ConfigureAwait(false);
        string[] sessions;
        HttpClient? http;
        try
        {
            lock (_gate)
            {
                sessions = _sessions.ToArray();
                _sessions.Clear();
                http = _http;
                _http = null;
                _connected = false;
                _reconnecting = false;
            }
        }
        finally
        {
            _connectGate.Release();
        }

        // Deletes run after the gate is released with the detached client, so a slow server does
        // not block new connects. Each failure is only logged.
        foreach (var id in sessions)
        {
            try
            {
                if (http is not null)
                    await http.DeleteAsync($"/api/v1/webrtc/sessions/{Uri.EscapeDataString(id)}", ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Stop session {Id} on disconnect", id);
            }
        }
        // The client is disposed only after every delete has been sent on it.
        http?.Dispose();
    }

    public async Task<IReadOnlyList<WebRtcSourceInfo>> ListSourcesAsync(CancellationToken ct = default)
    {
        return await WithShowServerHttpAsync(async http =>
        {
            var arr = await http.GetFromJsonAsync<List<JsonElement>>("/api/v1/webrtc/sources", Json, ct)
                          .ConfigureAwait(false) ?? new List<JsonElement>();
            return arr.Select(ParseSource).ToList();
        }, ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<InteractiveInfo>> ListInteractivesAsync(CancellationToken ct = default)
    {
        return await WithShowServerHttpAsync(async http =>
        {
            var summaries = await ReadJsonArrayAsync(http, "/api/v1/interactives", ct).ConfigureAwait(false);
            if (summaries.Count == 0)
                return Array.Empty<InteractiveInfo>();
            // Detail fetches run in parallel, and Task.WhenAll keeps their results in summary
            // order.
            var full = await Task.WhenAll(summaries.Select(summary => FetchInteractiveAsync(http, summary, ct)))
                .ConfigureAwait(false);
            return (IReadOnlyList<InteractiveInfo>)full.ToList();
        }, ct).ConfigureAwait(false);
    }

    public async Task<ContributeJoinInfo> StartContributeAsync(StartContributeArgs args, CancellationToken ct = default)
    {
        return await WithShowServerHttpAsync(async http =>
        {
            // The identity is normalized against the same literal that is sent as mediaNodeId
            // below.
            var canonicalIdentity = TelreLia.Core.Intercom.ContributeIdentity.Normalize(args.Identity, "JalroLor");
            using var res = await http.PostAsJsonAsync("/api/v1/webrtc/sessions", new
            {
                displayName = args.DisplayName,
                identity = canonicalIdentity,
                mediaNodeId = "JalroLor",
                autoNdi = args.AutoNdi,
                alpha = args.Alpha,
            }, Json, ct).ConfigureAwait(false);
            // A 401 or 403 drops the link before EnsureSuccessStatusCode could report it as a
            // plain HTTP error.
            ThrowIfAuthFailed(res);
            res.EnsureSuccessStatusCode();

            var join = ParseContribute(await res.Content.ReadFromJsonAsync<JsonElement>(Json, ct).ConfigureAwait(false));
            // Recorded only after the server returned a session, so DisconnectAsync can delete it
            // later.
            lock (_gate)
                _sessions.Add(join.SessionId);
            return join;
        }, ct).ConfigureAwait(false);
    }

    public async Task StopContributeAsync(string sessionId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
            return;
        HttpClient? http;
        lock (_gate)
        {
            // Removed from the set before the delete, so a later DisconnectAsync will not delete
            // it again even if this request fails.
            _sessions.Remove(sessionId);
            http = _http;
        }
        if (http is null)
            return;
        try
        {
            await http.DeleteAsync($"/api/v1/webrtc/sessions/{Uri.EscapeDataString(sessionId)}", ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Stop contribute {Id}", sessionId);
        }
    }

    public async Task<ListenerJoinInfo> PreviewAsync(string sourceId, CancellationToken ct = default)
    {
        // Goes through ListSourcesAsync, so a dropped link fails here and starts a reconnect
        // before the preview post is attempted.
        var sources = await ListSourcesAsync(ct).ConfigureAwait(false);
        var source = sources.FirstOrDefault(s => string.Equals(s.Id, sourceId, StringComparison.Ordinal));
        if (source is null)
            throw new InvalidOperationException($"ShowServer source '{sourceId}' was not found");
        if (string.IsNullOrWhiteSpace(source.RoomName) || string.IsNullOrWhiteSpace(source.WebRtcServerId))
            throw new InvalidOperationException($"Source '{sourceId}' has no room/server for preview");

        var http = RequireHttp();
        // The prefix is 18 characters and the GUID is 32 hex digits, so slicing to 24 keeps the
        // prefix plus the first 6 hex digits.
        var identity = $"preview:medianode-{Guid.NewGuid():N}"[..24];
        using var res = await http.PostAsJsonAsync("/api/v1/webrtc/preview", new
        {
            webrtcServerId = source.WebRtcServerId,
            roomName = source.RoomName,
            identity,
        }, Json, ct).ConfigureAwait(false);
        ThrowIfAuthFailed(res);
        res.EnsureSuccessStatusCode();

        return ParseListener(await res.Content.ReadFromJsonAsync<JsonElement>(Json, ct).ConfigureAwait(false));
    }

    /// <summary>
    /// Merges candidate URLs in priority order: session direct URLs, configured direct URLs, the
    /// session rtcUrl, then the configured override. Each is trimmed, blanks are skipped, and later
    /// duplicates are dropped without regard to case. For example, sessionDirect [" A "], direct
    /// override ["a"] and rtcUrl "B" give ["A", "B"].
    /// </summary>
    public IReadOnlyList<string> ResolveRtcUrls(string? rtcUrl, IReadOnlyList<string>? sessionDirect)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<string>();
        void Add(string? u)
        {
            u = u?.Trim();
            if (string.IsNullOrWhiteSpace(u) || !seen.Add(u))
                return;
            list.Add(u);
        }

        lock (_gate)
        {
            if (sessionDirect is not null)
                foreach (var u in sessionDirect)
                    Add(u);
            foreach (var u in _directOverride)
                Add(u);
            Add(rtcUrl);
            Add(_rtcUrlOverride);
        }
        return list;
    }

    public async ValueTask DisposeAsync() => await DisconnectAsync().ConfigureAwait(false);

    private async Task<ShowServerStatusDto> ConnectCoreAsync(ShowServerConnectRequest request, CancellationToken ct)
    {
        // Trailing slashes are removed here because CreateClient appends exactly one.
        var baseUrl = (request.BaseUrl ?? "").Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl))
            return Fail("baseUrl is required");

        // Stored before validation so Status shows the target being tried even when this attempt
        // fails.
        lock (_gate)
        {
            _baseUrl = baseUrl;
            if (!string.IsNullOrWhiteSpace(request.Username))
                _username = request.Username!.Trim();
        }

        var token = request.Token?.Trim();
        var username = string.IsNullOrWhiteSpace(request.Username) ? null : request.Username!.Trim();
        // A supplied token is used as is. Without one, both username and password are needed to
        // log in.
        if (string.IsNullOrWhiteSpace(token))
        {
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(request.Password))
                return Fail("username and password, or token, is required");
            try { token = await LoginAsync(baseUrl, username, request.Password!, ct).ConfigureAwait(false); }
            catch (Exception ex) { return Fail(ex.Message); }
            if (string.IsNullOrWhiteSpace(token))
                return Fail("login failed");
        }

        var http = CreateClient(baseUrl, token);
        try
        {
            // Listing sources is the probe that proves both reachability and that the token is
            // accepted before anything is installed.
            using (var probe = await http.GetAsync("/api/v1/webrtc/sources", ct).ConfigureAwait(false))
            {
                if (!probe.IsSuccessStatusCode)
                {
                    int code = (int)probe.StatusCode;
                    http.Dispose();
                    bool probeAuthFailed = code == 401 || code == 403;
                    // A second login is tried only when a token was supplied and rejected and
                    // credentials are also present. A reconnect replaying _lastRequest with an
                    // expired token takes this path, logs in again, and retries the probe once.
                    if (probeAuthFailed && !string.IsNullOrWhiteSpace(username)
                        && !string.IsNullOrWhiteSpace(request.Password)
                        && !string.IsNullOrWhiteSpace(request.Token))
                    {
                        try { token = await LoginAsync(baseUrl, username, request.Password!, ct).ConfigureAwait(false); }
                        catch (Exception ex) { return Fail(ex.Message); }
                        if (string.IsNullOrWhiteSpace(token))
                            return Fail("login failed");
                        http = CreateClient(baseUrl, token);
                        using var retry = await http.GetAsync("/api/v1/webrtc/sources", ct).ConfigureAwait(false);
                        if (!retry.IsSuccessStatusCode)
                        {
                            http.Dispose();
                            return Fail($"ShowServer sources returned {(int)retry.StatusCode}");
                        }
                    }
                    else
                    {
                        return Fail($"ShowServer sources returned {code}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            http.Dispose();
            return Fail(ex.Message);
        }

        // Only after a good probe does the new client replace the old one. The request is stored
        // with the working token so later replays skip the login.
        lock (_gate)
        {
            _http?.Dispose();
            _http = http;
            _connected = true;
            _wantConnected = true;
            _reconnecting = false;
            _baseUrl = baseUrl;
            _username = username;
            _error = null;
            _lastRequest = request with { Token = token };
            _rtcUrlOverride = string.IsNullOrWhiteSpace(request.RtcUrl) ? null : request.RtcUrl!.Trim();
            // Blank entries are removed but the rest are kept untrimmed; ResolveRtcUrls trims them
            // when it merges.
            _directOverride = request.DirectRtcUrls?
                .Where(u => !string.IsNullOrWhiteSpace(u))
                .ToArray() ?? Array.Empty<string>();
        }

        _logger.LogInformation("ShowServer connected at {Url}", baseUrl);
        // Started here rather than in the constructor, so the watchdog only runs once a connection
        // has succeeded.
        EnsureWatchdogStarted();
        return Status;
    }

    /// <summary>
    /// Run a ShowServer HTTP call. If the call is refused because we are
    /// disconnected — or dies because the link dropped underneath us — start
    /// the reconnect loop and surface a connection fault instead of leaking a
    /// raw HTTP exception.
    /// </summary>
    private async Task<T> WithShowServerHttpAsync<T>(Func<HttpClient, Task<T>> call, CancellationToken ct)
    {
        try
        {
            var http = RequireHttp();
            return await call(http).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("not connected", StringComparison.OrdinalIgnoreCase))
        {
            EnsureReconnectStarted();
            throw;
        }
        catch (HttpRequestException ex)
        {
            // HttpRequestException carries a status only when it came from
            // EnsureSuccessStatusCode. Network errors have none and keep their own message.
            var msg = ex.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden
                ? "ShowServer login expired"
                : ex.Message;
            NoteDropped(msg);
            throw new InvalidOperationException("ShowServer is not connected", ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            NoteDropped("ShowServer request timed out");
            throw new InvalidOperationException("ShowServer is not connected", ex);
        }
    }

    /// <summary>ShowServer rejected our bearer token (login aged out server-side).</summary>
    private void ThrowIfAuthFailed(HttpResponseMessage res)
    {
        int code = (int)res.StatusCode;
        if (code == 401 || code == 403)
        {
            NoteDropped("ShowServer login expired");
            throw new InvalidOperationException("ShowServer is not connected");
        }
    }

    /// <summary>
    /// Record that the link to ShowServer went away. Drops the dead client and
    /// kicks off the reconnect loop for as long as the caller still wants the
    /// connection.
    /// </summary>
    private void NoteDropped(string? error)
    {
        HttpClient? dead = null;
        lock (_gate)
        {
            // After an explicit disconnect only the status is updated. No client is disposed and
            // no loop is started.
            if (!_wantConnected)
            {
                _connected = false;
                _error = error;
                return;
            }
            dead = _http;
            _http = null;
            _connected = false;
            _error = error;
            _reconnecting = true;
        }
        // Disposed outside the lock. A call still using this client will fail and route back here,
        // which is harmless.
        dead?.Dispose();
        EnsureReconnectStarted();
    }

    private void EnsureReconnectStarted()
    {
        CancellationToken ct;
        lock (_gate)
        {
            if (!_wantConnected || _lastRequest is null)
                return;
            // Marked as reconnecting even when a loop is already running, so Status reflects it at
            // once.
            _reconnecting = true;
            if (Interlocked.CompareExchange(ref _reconnectLoopRunning, 1, 0) != 0)
                return;
            // The flag was 0, so any earlier loop has ended and its token source can be replaced.
            _reconnectCts?.Dispose();
            _reconnectCts = new CancellationTokenSource();
            ct = _reconnectCts.Token;
        }
        // Started with CancellationToken.None, so the loop's life depends only on _reconnectCts
        // and not on whichever caller started it.
        _ = Task.Run(async () =>
        {
            try
            {
                await ReconnectLoopAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Explicit disconnect.
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "ShowServer reconnect loop ended");
            }
            finally
            {
                Interlocked.Exchange(ref _reconnectLoopRunning, 0);
            }
        }, CancellationToken.None);
    }

    private async Task ReconnectLoopAsync(CancellationToken ct)
    {
        int attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            ShowServerStatusDto result;
            ShowServerConnectRequest req;
            lock (_gate)
            {
                if (!_wantConnected || _lastRequest is null)
                {
                    _reconnecting = false;
                    break;
                }
                // Another path, such as a manual connect or a watchdog token refresh, may have
                // restored the link already.
                if (_connected)
                {
                    _reconnecting = false;
                    break;
                }
                req = _lastRequest;
                _reconnecting = true;
            }

            try
            {
                // Waits before every attempt, including the first, using the attempt index. The
                // first try waits _reconnectDelay(0).
                await Task.Delay(_reconnectDelay(attempt), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            attempt++;

            try
            {
                // Goes through the public ConnectAsync so it shares the connect gate. Its Fail
                // results call EnsureReconnectStarted, which returns early because this loop holds
                // the running flag.
                result = await ConnectAsync(req, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                lock (_gate)
                {
                    if (_wantConnected)
                    {
                        _connected = false;
                        _reconnecting = true;
                        _error = ex.Message;
                    }
                }
                continue;
            }

            if (result.Connected)
            {
                lock (_gate)
                    _reconnecting = false;
                _logger.LogInformation("ShowServer reconnected at {Url}", result.BaseUrl);
                return;
            }

            // The failed ConnectAsync returned a status instead of throwing, so the loop keeps the
            // flag set and tries again with the next delay.
            lock (_gate)
            {
                if (_wantConnected)
                    _reconnecting = true;
            }
        }
    }

    /// <summary>
    /// Errors from Cancel are swallowed so DisconnectAsync always goes on to tear down the client.
    /// </summary>
    private void StopReconnectLoop()
    {
        try
        {
            _reconnectCts?.Cancel();
        }
        catch { }
    }

    /// <summary>
    /// Returns the live client or throws with a "not connected" message. WithShowServerHttpAsync
    /// filters on that message text.
    /// </summary>
    private HttpClient RequireHttp()
    {
        lock (_gate)
        {
            if (_connected && _http != null)
                return _http;
        }
        // Surface "Not connected" to outbound callers while the background
        // loop restores the client.
        EnsureReconnectStarted();
        throw new InvalidOperationException("ShowServer is not connected");
    }

    /// <summary>
    /// Records the error and, only when a connection was wanted before, keeps reconnecting. A
    /// failed first manual connect does not start retries.
    /// </summary>
    private ShowServerStatusDto Fail(string error)
    {
        lock (_gate)
        {
            _connected = false;
            _error = error;
            if (_wantConnected)
                _reconnecting = true;
        }
        if (_wantConnected)
            EnsureReconnectStarted();
        // Starts from the locked snapshot, then overrides the fields this failure sets.
        return Status with { Connected = false, Error = error, Reconnecting = _reconnecting };
    }

    private void EnsureWatchdogStarted()
    {
        CancellationToken ct;
        lock (_gate)
        {
            // The check and the flag claim happen under the lock, so a concurrent disconnect
            // cannot slip between them.
            if (!_wantConnected)
                return;
            if (Interlocked.CompareExchange(ref _watchdogRunning, 1, 0) != 0)
                return;
            _watchdogCts?.Dispose();
            _watchdogCts = new CancellationTokenSource();
            ct = _watchdogCts.Token;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                await WatchdogLoopAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Explicit disconnect.
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "ShowServer watchdog ended");
            }
            finally
            {
                Interlocked.Exchange(ref _watchdogRunning, 0);
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Periodically confirm the link, so a dead connection is noticed without
    /// waiting for the next HTTP call.
    /// </summary>
    private async Task WatchdogLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(_watchdogPeriod, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            HttpClient? http;
            lock (_gate)
            {
                if (!_wantConnected)
                    break;
                // Skipped while a reconnect is in progress, so the watchdog never probes a client
                // that is being replaced.
                if (_reconnecting || !_connected || _http is null)
                    continue;
                http = _http;
            }

            try
            {
                // The same endpoint as the connect probe, so a pass here means the same as a
                // successful connect.
                using var probe = await http.GetAsync("/api/v1/webrtc/sources", ct).ConfigureAwait(false);
                int code = (int)probe.StatusCode;
                bool expired = code == 401 || code == 403;
                if (expired)
                {
                    // A rejected token first gets a fresh login with the stored credentials. Only
                    // if that fails is the link dropped.
                    if (await TryRefreshTokenAsync(ct).ConfigureAwait(false))
                        continue;
                    NoteDropped("ShowServer login expired");
                    continue;
                }
                if (!probe.IsSuccessStatusCode)
                    NoteDropped($"ShowServer sources returned {code}");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // A non-HTTP exception here is taken to be the client timeout, since the caller's
                // cancellation is handled above.
                NoteDropped(ex is HttpRequestException hre ? hre.Message : "ShowServer request timed out");
            }
        }
    }

    private void StopWatchdog()
    {
        try
        {
            _watchdogCts?.Cancel();
        }
        catch { }
    }

    /// <summary>Try to log in again with stored credentials; returns true if a new client was installed.</summary>
    private async Task<bool> TryRefreshTokenAsync(CancellationToken ct)
    {
        ShowServerConnectRequest? req;
        string baseUrl;
        lock (_gate)
        {
            if (!_wantConnected || _lastRequest is null)
                return false;
            req = _lastRequest;
            baseUrl = _baseUrl;
        }
        // Without stored credentials, a token-only connection cannot be refreshed and the caller
        // drops the link instead.
        var username = string.IsNullOrWhiteSpace(req.Username) ? null : req.Username!.Trim();
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(req.Password))
            return false;
        try
        {
            var token = await LoginAsync(baseUrl, username, req.Password!, ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(token))
                return false;
            var http = CreateClient(baseUrl, token);
            HttpResponseMessage response;
            try
            {
                response = await http.GetAsync("/api/v1/webrtc/sources", ct).ConfigureAwait(false);
            }
            catch
            {
                // A probe that times out or fails on the network drops the new client as well.
                http.Dispose();
                throw;
            }
            // Declared only after the probe succeeded, so the failure path above can dispose the
            // client without a response in scope.
            using var probe = response;
            if (!probe.IsSuccessStatusCode)
            {
                http.Dispose();
                return false;
            }
            lock (_gate)
            {
                // A disconnect may have happened during the login, so the new client is thrown
                // away instead of reviving the link.
                if (!_wantConnected)
                {
                    http.Dispose();
                    return false;
                }
                _http?.Dispose();
                _http = http;
                _connected = true;
                _reconnecting = false;
                _error = null;
                // Stores the new token, so later reconnects replay it rather than the expired one.
                _lastRequest = req with { Token = token };
            }
            _logger.LogInformation("ShowServer token refreshed at {Url}", baseUrl);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "ShowServer token refresh failed");
            return false;
        }
    }

    private HttpClient CreateClient(string baseUrl, string token)
    {
        // Each client carries the bearer token in its default headers, so a new token always means
        // a new client.
        return new HttpClient
        {
            BaseAddress = new Uri(baseUrl + "/"),
            Timeout = _requestTimeout,
            DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", token) },
        };
    }

    private async Task<string?> LoginAsync(string baseUrl, string username, string password, CancellationToken ct)
    {
        // Login uses a short-lived client without authorization that is disposed on return. A
        // non-success status or a missing "token" field yields null.
        using var http = new HttpClient { BaseAddress = new Uri(baseUrl + "/"), Timeout = _requestTimeout };
        using var res = await http.PostAsJsonAsync("/api/v1/auth/login", new { username, password }, Json, ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
            return null;
        var body = await res.Content.ReadFromJsonAsync<JsonElement>(Json, ct).ConfigureAwait(false);
        return body.TryGetProperty("token", out var t) ? t.GetString() : null;
    }

    /// <summary>
    /// Builds one entry from a summary plus its detail call. Any failure in the detail call gives
    /// an entry with no surfaces, so one bad interactive does not fail the whole list.
    /// </summary>
    private async Task<InteractiveInfo> FetchInteractiveAsync(HttpClient http, JsonElement summary, CancellationToken ct)
    {
        // Falls back from systemId to id, and the title falls back to that id. An entry with no id
        // at all skips the detail request.
        var systemId = Str(summary, "systemId");
        if (string.IsNullOrWhiteSpace(systemId))
            systemId = Str(summary, "id");
        var title = Str(summary, "title");
        if (string.IsNullOrWhiteSpace(title))
            title = systemId;
        var running = summary.TryGetProperty("running", out var runEl) && runEl.ValueKind == JsonValueKind.True;

        if (string.IsNullOrWhiteSpace(systemId))
            return new InteractiveInfo("", title, running, Array.Empty<InteractiveSurfaceInfo>());

        try
        {
            using var res = await http.GetAsync($"/api/v1/interactives/{Uri.EscapeDataString(systemId)}", ct).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode)
                return new InteractiveInfo(systemId, title, running, Array.Empty<InteractiveSurfaceInfo>());
            var full = await res.Content.ReadFromJsonAsync<JsonElement>(Json, ct).ConfigureAwait(false);
            return ParseInteractive(full, systemId, title, running);
        }
        catch
        {
            return new InteractiveInfo(systemId, title, running, Array.Empty<InteractiveSurfaceInfo>());
        }
    }

    private InteractiveInfo ParseInteractive(JsonElement el, string fallbackId, string fallbackTitle, bool fallbackRunning)
    {
        var systemId = Str(el, "systemId");
        if (string.IsNullOrWhiteSpace(systemId))
            systemId = fallbackId;
        var title = Str(el, "title");
        if (string.IsNullOrWhiteSpace(title))
            title = fallbackTitle;
        // The detail's running value wins when present; otherwise the summary's value is kept.
        var running = el.TryGetProperty("running", out var runEl)
            ? runEl.ValueKind == JsonValueKind.True
            : fallbackRunning;
        var key = Opt(el, "key");
        // Treated as required unless the server sends an explicit false, so a missing field is the
        // strict case.
        var keyRequired = !el.TryGetProperty("keyRequired", out var reqEl) || reqEl.ValueKind != JsonValueKind.False;

        var displays = new List<InteractiveSurfaceInfo>();
        if (el.TryGetProperty("displays", out var dispEl) && dispEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var d in dispEl.EnumerateArray())
            {
                var displayId = Str(d, "id");
                if (string.IsNullOrWhiteSpace(displayId))
                    continue;
                var label = Str(d, "label");
                if (string.IsNullOrWhiteSpace(label))
                    label = displayId;
                // Uses the current Status base URL, so capture URLs follow whichever server this
                // client is connected to.
                string captureUrl = InteractiveCaptureUrlBuilder.FromDto(Status.BaseUrl,
                    new InteractiveCaptureUrlBuilder.InteractiveDisplayDto(systemId, displayId, key,
                        keyRequired, Opt(d, "url"), Opt(d, "path")));
                // A server-supplied path wins; otherwise the builder derives it from the system
                // and display ids.
                var path = Opt(d, "path") ?? InteractiveCaptureUrlBuilder.DisplayPath(systemId, displayId);
                displays.Add(new InteractiveSurfaceInfo(displayId, label, captureUrl, path));
            }
        }

        return new InteractiveInfo(systemId, title, running, displays);
    }

    /// <summary>
    /// Accepts a bare array or an object wrapping it under interactives, items or value, tried in
    /// that order. Any other shape yields an empty list. Failing statuses throw, so
    /// WithShowServerHttpAsync treats them as a drop.
    /// </summary>
    private static async Task<List<JsonElement>> ReadJsonArrayAsync(HttpClient http, string route, CancellationToken ct)
    {
        using var res = await http.GetAsync(route, ct).ConfigureAwait(false);
        res.EnsureSuccessStatusCode();
        var body = await res.Content.ReadFromJsonAsync<JsonElement>(Json, ct).ConfigureAwait(false);
        if (body.ValueKind == JsonValueKind.Array)
            return body.EnumerateArray().ToList();
        if (body.ValueKind == JsonValueKind.Object)
        {
            foreach (var key in new[] { "interactives", "items", "value" })
            {
                if (body.TryGetProperty(key, out var inner) && inner.ValueKind == JsonValueKind.Array)
                    return inner.EnumerateArray().ToList();
            }
        }
        return new List<JsonElement>();
    }

    private static WebRtcSourceInfo ParseSource(JsonElement s) =>
        new(
            Id: Str(s, "id"),
            Kind: Str(s, "kind"),
            Name: Str(s, "name"),
            RoomName: Str(s, "roomName"),
            WebRtcServerId: Opt(s, "webRtcServerId") ?? Opt(s, "webrtcServerId"),
            Live: s.TryGetProperty("live", out var l) && l.ValueKind == JsonValueKind.True,
            Media: Str(s, "media"),
            Identity: Opt(s, "identity"),
            SubKind: Opt(s, "subKind"));

    private static ContributeJoinInfo ParseContribute(JsonElement body) =>
        new(
            SessionId: Str(body, "sessionId"),
            DisplayName: Str(body, "displayName"),
            Identity: Str(body, "identity"),
            RoomName: Str(body, "roomName"),
            RtcUrl: Str(body, "rtcUrl"),
            RtcToken: Str(body, "rtcToken"),
            DirectRtcUrls: StringList(body, "directRtcUrls"),
            SidecarReady: body.TryGetProperty("sidecarReady", out var sc) && sc.ValueKind == JsonValueKind.True,
            AutoNdi: body.TryGetProperty("autoNdi", out var ndi) && ndi.ValueKind == JsonValueKind.True,
            NdiName: Opt(body, "ndiName"),
            Alpha: body.TryGetProperty("alpha", out var a) && a.ValueKind == JsonValueKind.True,
            EgressId: Opt(body, "egressId"),
            EgressError: Opt(body, "egressError"));

    private static ListenerJoinInfo ParseListener(JsonElement body) =>
        new(
            RtcUrl: Str(body, "rtcUrl"),
            RtcToken: Str(body, "rtcToken"),
            RoomName: Str(body, "roomName"),
            Identity: Str(body, "identity"),
            Kind: Str(body, "kind"),
            DirectRtcUrls: StringList(body, "directRtcUrls"));

    /// <summary>
    /// Missing or non-string values become "", so required fields are never null.
    /// </summary>
    private static string Str(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Same lookup as Str, but a missing or non-string value stays null so optional fields can be
    /// told apart from empty ones.
    /// </summary>
    private static string? Opt(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Returns null when the field is absent or not an array. Otherwise it keeps only non-blank
    /// strings, so [1, " ", "x"] gives ["x"].
    /// </summary>
    private static IReadOnlyList<string>? StringList(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Array)
            return null;
        return v.EnumerateArray()
            .Where(x => x.ValueKind == JsonValueKind.String)
            .Select(x => x.GetString())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s!)
            .ToArray();
    }
}
