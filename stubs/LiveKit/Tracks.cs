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

    public string Sid { get; private protected set; } = "";

    public string Name { get; }
}

/// <summary>A track this client publishes.</summary>
public abstract class LocalTrack : Track
{
    private protected LocalTrack(string name)
        : base(name)
    {
    }
}

/// <summary>A track received from another participant.</summary>
public abstract class RemoteTrack : Track
{
    private protected RemoteTrack(string name)
        : base(name)
    {
    }
}

/// <summary>A local video track, created through VideoSource.CreateTrack.</summary>
public sealed class LocalVideoTrack : LocalTrack
{
    internal LocalVideoTrack(string name)
        : base(name)
    {
    }
}

/// <summary>A local audio track fed by an AudioSource.</summary>
public sealed class LocalAudioTrack : LocalTrack
{
    private LocalAudioTrack(string name)
        : base(name)
    {
    }

    public static LocalAudioTrack Create(string name, AudioSource source)
        => throw new NotSupportedException("LiveKit audio tracks are not implemented yet (issue 11)");
}

/// <summary>A subscribed remote video track, read through VideoStream.</summary>
public sealed class RemoteVideoTrack : RemoteTrack
{
    private RemoteVideoTrack(string name)
        : base(name)
    {
    }
}

/// <summary>A subscribed remote audio track, read through AudioStream.</summary>
public sealed class RemoteAudioTrack : RemoteTrack
{
    private RemoteAudioTrack(string name)
        : base(name)
    {
    }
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
    private RemoteTrackPublication(string name, TrackKind kind)
        : base(name, kind)
    {
    }

    public void SetSubscribed(bool subscribed)
        => throw new NotSupportedException("LiveKit subscriptions are not implemented yet (issue 11)");
}

/// <summary>This client's publication of a local track.</summary>
public sealed class LocalTrackPublication : TrackPublication
{
    private LocalTrackPublication(string name, TrackKind kind)
        : base(name, kind)
    {
    }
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
