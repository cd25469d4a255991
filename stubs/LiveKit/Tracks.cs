// Stand-in for the LiveKit .NET SDK (namespace LiveKit.Rtc): tracks, publications and publish
// options. Only the members the engine calls are declared.
using LiveKit.Proto;

namespace LiveKit.Rtc;

/// <summary>A media track; Sid is empty until the track is published.</summary>
public abstract class Track
{
    private protected Track(string name)
    {
        Name = name;
    }

    public string Sid { get; internal set; } = "";

    public string Name { get; }
}

/// <summary>A track this client publishes.</summary>
public abstract class LocalTrack : Track
{
    private protected LocalTrack(string name)
        : base(name)
    {
    }

    internal abstract TrackKind Kind { get; }

    /// <summary>A new remote track that reads this track's media, for one subscriber.</summary>
    internal abstract RemoteTrack Remote();
}

/// <summary>A track received from another participant.</summary>
public abstract class RemoteTrack : Track
{
    private protected RemoteTrack(string name, string sid)
        : base(name)
    {
        Sid = sid;
    }

    internal bool Ended { get; private set; }

    /// <summary>Ends the streams reading this track (unpublish, unsubscribe or disconnect).</summary>
    internal void End()
    {
        Ended = true;
        CloseStreams();
    }

    private protected abstract void CloseStreams();
}

/// <summary>A local video track, created through VideoSource.CreateTrack.</summary>
public sealed class LocalVideoTrack : LocalTrack
{
    internal readonly Feed<VideoFrame> Feed = new();

    internal LocalVideoTrack(string name)
        : base(name)
    {
    }

    internal override TrackKind Kind => TrackKind.KindVideo;

    internal override RemoteTrack Remote() => new RemoteVideoTrack(Name, Sid, Feed);
}

/// <summary>A local audio track fed by an AudioSource.</summary>
public sealed class LocalAudioTrack : LocalTrack
{
    internal readonly Feed<AudioFrame> Feed = new();

    private LocalAudioTrack(string name)
        : base(name)
    {
    }

    internal override TrackKind Kind => TrackKind.KindAudio;

    public static LocalAudioTrack Create(string name, AudioSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var track = new LocalAudioTrack(name);
        source.Attach(track.Feed);
        return track;
    }

    internal override RemoteTrack Remote() => new RemoteAudioTrack(Name, Sid, Feed);
}

/// <summary>A subscribed remote video track, read through VideoStream.</summary>
public sealed class RemoteVideoTrack : RemoteTrack
{
    internal readonly Feed<VideoFrame> Feed;

    internal RemoteVideoTrack(string name, string sid, Feed<VideoFrame> feed)
        : base(name, sid)
    {
        Feed = feed;
    }

    private protected override void CloseStreams() => Feed.Close(this);
}

/// <summary>A subscribed remote audio track, read through AudioStream.</summary>
public sealed class RemoteAudioTrack : RemoteTrack
{
    internal readonly Feed<AudioFrame> Feed;

    internal RemoteAudioTrack(string name, string sid, Feed<AudioFrame> feed)
        : base(name, sid)
    {
        Feed = feed;
    }

    private protected override void CloseStreams() => Feed.Close(this);
}

/// <summary>A track as published into the room; Track is null until it is subscribed.</summary>
public abstract class TrackPublication
{
    private protected TrackPublication(string name, TrackKind kind)
    {
        Name = name;
        Kind = kind;
    }

    public string Name { get; }

    public TrackKind Kind { get; }

    public Track? Track { get; private protected set; }
}

/// <summary>Another participant's publication, which this client may subscribe to.</summary>
public sealed class RemoteTrackPublication : TrackPublication
{
    private readonly Room _room;
    private readonly RemoteParticipant _participant;
    private readonly LocalTrack _source;
    private bool _ended;

    internal RemoteTrackPublication(Room room, RemoteParticipant participant, LocalTrackPublication published)
        : base(published.Name, published.Kind)
    {
        _room = room;
        _participant = participant;
        _source = (LocalTrack)published.Track!;
    }

    public void SetSubscribed(bool subscribed)
    {
        RemoteTrack? track;
        lock (LiveKitServer.Gate)
        {
            if (!subscribed)
            {
                (Track as RemoteTrack)?.End();
                Track = null;
                return;
            }
            // Subscribing twice keeps the first track; the server raises TrackSubscribed once.
            if (_ended || Track != null)
                return;
            Track = track = _source.Remote();
        }
        _room.RaiseSubscribed(track, this, _participant);
    }

    /// <summary>The publisher unpublished or someone left: end the subscription (under the server lock).</summary>
    internal void End()
    {
        _ended = true;
        (Track as RemoteTrack)?.End();
    }
}

/// <summary>This client's publication of a local track.</summary>
public sealed class LocalTrackPublication : TrackPublication
{
    internal LocalTrackPublication(LocalTrack track)
        : base(track.Name, track.Kind)
    {
        Track = track;
    }

    internal string Sid => Track!.Sid;
}

/// <summary>How a track is published.</summary>
public sealed class TrackPublishOptions
{
    public bool Simulcast { get; set; }
    public VideoEncodingOptions? VideoEncoding { get; set; }
}

/// <summary>Encoder ceilings for a published video track.</summary>
public sealed class VideoEncodingOptions
{
    public uint MaxBitrate { get; set; }
    public uint MaxFramerate { get; set; }
}
