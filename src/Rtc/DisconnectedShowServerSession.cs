/*
 * Status is the only state, and ConnectAsync and DisconnectAsync each replace it with a
 * not-connected record. Everything else answers from its arguments or with constants: listings
 * give empty arrays, contribution and preview throw, and URL resolution only merges what the
 * caller passes in.
 */
using System;
using System.Collections.Generic;
using TelreLia.MediaNode.ShowServer;

namespace TelreLia.MediaNode.Rtc;

/// <summary>
/// Inert ShowServer session used when no ShowServer is reachable. It keeps the
/// session contract intact: connecting only records a non-connected status,
/// listings come back empty, and starting a contribution or a preview fails
/// loudly instead of returning a fake join.
/// </summary>
internal sealed class DisconnectedShowServerSession : IShowServerSession
{
    /// <summary>
    /// Starts not connected with an empty base URL, so Status can be read before any ConnectAsync
    /// call.
    /// </summary>
    public ShowServerStatusDto Status { get; private set; } =
        new(false, "", null, null, null, false);

    public IReadOnlyList<string> DirectRtcUrls => Array.Empty<string>();

    public Task<ShowServerStatusDto> ConnectAsync(
        ShowServerConnectRequest request,
        CancellationToken ct = default)
    {
        Status = new ShowServerStatusDto(
            false, request.BaseUrl, request.Username, "not a real session", null, false);
        return Task.FromResult(Status);
    }

    public Task DisconnectAsync(CancellationToken ct = default)
    {
        // Keeps the base URL from the last connect but clears the username and the other optional
        // fields.
        Status = new ShowServerStatusDto(false, Status.BaseUrl, null, null, null, false);
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<WebRtcSourceInfo>> ListSourcesAsync(
        CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<WebRtcSourceInfo>>(Array.Empty<WebRtcSourceInfo>());

    public Task<IReadOnlyList<InteractiveInfo>> ListInteractivesAsync(
        CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<InteractiveInfo>>(Array.Empty<InteractiveInfo>());

    /// <summary>
    /// This method is expression-bodied and not async, so it throws at the call itself rather than
    /// returning a faulted task; PreviewAsync does the same.
    /// </summary>
    public Task<ContributeJoinInfo> StartContributeAsync(
        StartContributeArgs args,
        CancellationToken ct = default) =>
        throw new InvalidOperationException("ShowServer is not connected");

    public Task StopContributeAsync(string sessionId, CancellationToken ct = default)
        => Task.CompletedTask;

    public Task<ListenerJoinInfo> PreviewAsync(string sourceId, CancellationToken ct = default)
        => throw new InvalidOperationException("ShowServer is not connected");

    /// <summary>
    /// Direct URLs come first, then rtcUrl if it is not blank: ["a","b"] with "c" gives
    /// ["a","b","c"], while null with " " gives an empty list.
    /// </summary>
    public IReadOnlyList<string> ResolveRtcUrls(
        string rtcUrl,
        IReadOnlyList<string>? sessionDirect)
    {
        var rtc = new List<string>();
        if (sessionDirect is not null) rtc.AddRange(sessionDirect);
        if (!string.IsNullOrWhiteSpace(rtcUrl)) rtc.Add(rtcUrl);
        return rtc;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
