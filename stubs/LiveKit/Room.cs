// Stand-in for the LiveKit .NET SDK (namespace LiveKit.Rtc): the room, its options, participants
// and the events the engine subscribes to. Only the members the engine calls are declared.
using LiveKit.Proto;

namespace LiveKit.Rtc;

/// <summary>A connection to one LiveKit room.</summary>
public sealed class Room
{
    private const string NotYet = "LiveKit rooms are not implemented yet (issue 11)";

// The events are declared for the engine to subscribe to; nothing raises them until issue 11.
#pragma warning disable CS0067
    public event EventHandler<DisconnectReason>? Disconnected;
    public event EventHandler<ConnectionState>? ConnectionStateChanged;
    public event EventHandler<TrackSubscribedEventArgs>? TrackSubscribed;
    public event EventHandler<TrackPublishedEventArgs>? TrackPublished;
#pragma warning restore CS0067

    public bool IsConnected => throw new NotSupportedException(NotYet);

    public LocalParticipant? LocalParticipant => throw new NotSupportedException(NotYet);

    public IReadOnlyDictionary<string, RemoteParticipant> RemoteParticipants => throw new NotSupportedException(NotYet);

    public Task ConnectAsync(string url, string token, RoomOptions? options = null, CancellationToken ct = default)
        => throw new NotSupportedException(NotYet);

    public Task DisconnectAsync() => throw new NotSupportedException(NotYet);
}

/// <summary>Options for joining a room.</summary>
public sealed class RoomOptions
{
    public bool AutoSubscribe { get; set; }
    public bool Dynacast { get; set; }
    public bool AdaptiveStream { get; set; }
}

/// <summary>Someone in a room, local or remote.</summary>
public abstract class Participant
{
    private protected Participant()
    {
    }

    public string Identity { get; private protected set; } = "";

    public IReadOnlyDictionary<string, TrackPublication> TrackPublications { get; private protected set; } =
        new Dictionary<string, TrackPublication>();
}

/// <summary>Another participant in the room.</summary>
public sealed class RemoteParticipant : Participant
{
    private RemoteParticipant()
    {
    }
}

/// <summary>This client's own participant, which publishes tracks.</summary>
public sealed class LocalParticipant : Participant
{
    private LocalParticipant()
    {
    }

    public Task<LocalTrackPublication> PublishTrackAsync(
        LocalTrack track, TrackPublishOptions? options = null, CancellationToken ct = default)
        => throw new NotSupportedException("LiveKit publishing is not implemented yet (issue 11)");

    public Task UnpublishTrackAsync(string trackSid, CancellationToken ct = default)
        => throw new NotSupportedException("LiveKit publishing is not implemented yet (issue 11)");
}

/// <summary>Raised when a remote track has been subscribed and its media can be read.</summary>
public sealed class TrackSubscribedEventArgs : EventArgs
{
    public TrackSubscribedEventArgs(RemoteTrack track, RemoteTrackPublication publication, RemoteParticipant participant)
    {
        Track = track;
        Publication = publication;
        Participant = participant;
    }

    public RemoteTrack Track { get; }
    public RemoteTrackPublication Publication { get; }
    public RemoteParticipant Participant { get; }
}

/// <summary>Raised when a remote participant publishes a track.</summary>
public sealed class TrackPublishedEventArgs : EventArgs
{
    public TrackPublishedEventArgs(RemoteTrackPublication publication, RemoteParticipant participant)
    {
        Publication = publication;
        Participant = participant;
    }

    public RemoteTrackPublication Publication { get; }
    public RemoteParticipant Participant { get; }
}
