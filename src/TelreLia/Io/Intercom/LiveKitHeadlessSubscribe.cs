/*
 * Makes a headless LiveKit room subscriber actually receive media by subscribing to remote
 * publications and sending FFI requests to enable them. For video, it also asks for 1920×1080 at
 * high quality. DemandAll goes through the participants, Demand filters each publication by kind,
 * and DemandProgramLayer sends the publication requests and then the track request. Handle ids
 * come from Handle properties found by reflection once, when the type is initialized. Every
 * failure is swallowed, so each call is best effort and does not report whether media was enabled.
 */
using System.Reflection;
using TelreLia.Core.Intercom;
using LiveKit.Proto;
using LiveKit.Rtc;
using LiveKit.Rtc.Internal;

namespace TelreLia.Io.Intercom;

/// <summary>
/// Headless LiveKit subscriber must demand media — the desktop app gets
/// <c>TrackSubscribed</c> handlers for free, but <c>VideoStream.FromTrack</c>
/// returning empty means the publication isn't enabled/subscribed on the FFI.
/// </summary>
internal static class LiveKitHeadlessSubscribe
{
    /// <summary>
    /// The size sent in the dimension request for each video publication.
    /// </summary>
    public const uint ProgramWidth = 1920;
    public const uint ProgramHeight = 1080;

    /// <summary>
    /// Finds the property whether it is public or non-public. If it is absent, this is null and
    /// TryHandleId skips every FFI request that needs it.
    /// </summary>
    private static readonly PropertyInfo? PublicationHandle =
        typeof(TrackPublication).GetProperty("Handle",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    private static readonly PropertyInfo? TrackHandle =
        typeof(Track).GetProperty("Handle",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    public static bool IsVideoPublication(RemoteTrackPublication? pub)
    {
        if (pub == null) return false;
        if (pub.Kind == TrackKind.KindVideo) return true;
        // Fallback check: any kind whose name contains "video" is treated as video.
        return (pub.Kind.ToString() ?? "").ToLowerInvariant().Contains("video", StringComparison.Ordinal);
    }

    public static bool IsLoopIdentity(string? identity)
        => IntercomSourceShare.IsLoopIdentity(identity);

    /// <summary>Subscribe + enable every non-internal remote publication.</summary>
    public static void DemandAll(Room room, bool video = true, bool audio = true)
    {
        foreach (var p in room.RemoteParticipants.Values)
        {
            // Loop identities, as defined by IntercomSourceShare, are never subscribed.
            if (IsLoopIdentity(p.Identity)) continue;
            foreach (var pub in p.TrackPublications.Values)
            {
                if (pub is RemoteTrackPublication r)
                    Demand(r, video, audio);
            }
        }
    }

    public static void Demand(RemoteTrackPublication? pub, bool video = true, bool audio = true)
    {
        if (pub == null) return;
        bool isVideo = IsVideoPublication(pub);
        // Anything that is not video is treated as audio, so each flag filters out one group.
        if (isVideo && !video) return;
        if (!isVideo && !audio) return;

        // Subscription errors are ignored; DemandProgramLayer tries the same call again for video.
        try { pub.SetSubscribed(true); } catch { }
        if (isVideo)
            DemandProgramLayer(pub);
    }

    /// <summary>Enable remote publication/track + program-size video downlink.</summary>
    public static void DemandProgramLayer(RemoteTrackPublication? pub)
    {
        if (pub == null || !IsVideoPublication(pub)) return;

        try { pub.SetSubscribed(true); } catch { }

        // The enable, dimension and quality requests are sent in this order, and only when a
        // nonzero publication handle can be read.
        if (TryHandleId(PublicationHandle, pub, out var pubHid))
        {
            Send(new FfiRequest
            {
                EnableRemoteTrackPublication = new EnableRemoteTrackPublicationRequest
                {
                    TrackPublicationHandle = pubHid,
                    Enabled = true
                }
            });
            Send(new FfiRequest
            {
                UpdateRemoteTrackPublicationDimension = new UpdateRemoteTrackPublicationDimensionRequest
                {
                    TrackPublicationHandle = pubHid,
                    Width = ProgramWidth,
                    Height = ProgramHeight
                }
            });
            Send(new FfiRequest
            {
                SetRemoteTrackPublicationQuality = new SetRemoteTrackPublicationQualityRequest
                {
                    TrackPublicationHandle = pubHid,
                    Quality = VideoQuality.QualityHigh
                }
            });
        }

        // The track request is skipped when the publication has no track yet.
        if (pub.Track is { } track && TryHandleId(TrackHandle, track, out var trackHid))
        {
            Send(new FfiRequest
            {
                EnableRemoteTrack = new EnableRemoteTrackRequest
                {
                    TrackHandle = trackHid,
                    Enabled = true
                }
            });
        }
    }

    private static bool TryHandleId(PropertyInfo? prop, object target, out ulong handleId)
    {
        handleId = 0;
        if (prop == null) return false;
        try
        {
            // A value that is not an FfiHandle, an invalid handle, or an id of 0 all give false.
            if (prop.GetValue(target) is not FfiHandle h || h.IsInvalid) return false;
            handleId = h.HandleId;
            return handleId != 0;
        }
        catch
        {
            return false;
        }
    }

    private static void Send(FfiRequest request)
    {
        // Errors from the FFI client are swallowed so that one failed request does not stop the
        // requests after it.
        try { FfiClient.Instance.SendRequest(request); }
        catch { /* ignore */ }
    }
}
