// Stand-in for the LiveKit .NET SDK (namespace LiveKit.Rtc): the room, its options, participants
// and the events the engine subscribes to. Only the members the engine calls are declared; the
// rooms themselves live in process (Server.cs).
using LiveKit.Proto;

namespace LiveKit.Rtc;

/// <summary>A connection to one LiveKit room.</summary>
public sealed class Room
{
    private readonly object _eventGate = new();
    private readonly Dictionary<string, RemoteParticipant> _remotes = new(StringComparer.Ordinal);
    private Task _eventTail = Task.CompletedTask;
    private List<Room>? _members;
    private bool _autoSubscribe;

    public event EventHandler<DisconnectReason>? Disconnected;
    public event EventHandler<ConnectionState>? ConnectionStateChanged;
    public event EventHandler<TrackSubscribedEventArgs>? TrackSubscribed;
    public event EventHandler<TrackPublishedEventArgs>? TrackPublished;

    public bool IsConnected
    {
        get { lock (LiveKitServer.Gate) return _members != null; }
    }

    public LocalParticipant? LocalParticipant { get; private set; }

    public IReadOnlyDictionary<string, RemoteParticipant> RemoteParticipants
    {
        get { lock (LiveKitServer.Gate) return new Dictionary<string, RemoteParticipant>(_remotes); }
    }

    public Task ConnectAsync(string url, string token, RoomOptions? options = null, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var (roomName, identity) = LiveKitServer.ReadToken(token);
        var members = LiveKitServer.Members(url, roomName);
        var subscribe = new List<RemoteTrackPublication>();
        lock (LiveKitServer.Gate)
        {
            if (_members != null)
                throw new InvalidOperationException("room is already connected");
            _autoSubscribe = options?.AutoSubscribe ?? true;
            var local = new LocalParticipant(this, identity);
            LocalParticipant = local;
            foreach (var peer in members)
            {
                var them = new RemoteParticipant(peer.LocalParticipant!.Identity);
                foreach (var pub in peer.LocalParticipant.Published)
                {
                    var remote = new RemoteTrackPublication(this, them, pub);
                    them.Pubs[pub.Sid] = remote;
                    subscribe.Add(remote);
                }
                _remotes[them.Identity] = them;
                peer._remotes[identity] = new RemoteParticipant(identity);
            }
            members.Add(this);
            _members = members;
        }
        Post(() => ConnectionStateChanged?.Invoke(this, ConnectionState.ConnConnected));
        // Tracks published before this join are subscribed as the server would on an auto-subscribe join.
        if (_autoSubscribe)
            foreach (var pub in subscribe)
                pub.SetSubscribed(true);
        return Task.CompletedTask;
    }

    public Task DisconnectAsync()
    {
        lock (LiveKitServer.Gate)
        {
            if (_members == null)
                return Task.CompletedTask;
            foreach (var sid in LocalParticipant!.Published.Select(p => p.Sid).ToList())
                LocalParticipant.Unpublish(sid);
            foreach (var pub in _remotes.Values.SelectMany(r => r.Pubs.Values).Cast<RemoteTrackPublication>())
                pub.End();
            _remotes.Clear();
            _members.Remove(this);
            foreach (var peer in _members)
                peer._remotes.Remove(LocalParticipant.Identity);
            _members = null;
        }
        Post(() => ConnectionStateChanged?.Invoke(this, ConnectionState.ConnDisconnected));
        Post(() => Disconnected?.Invoke(this, DisconnectReason.ClientInitiated));
        return Task.CompletedTask;
    }

    /// <summary>Peers in the same room, taken under the server lock.</summary>
    internal IEnumerable<Room> Peers => _members?.Where(m => m != this) ?? Enumerable.Empty<Room>();

    /// <summary>What this room's view holds of a peer's publication list (under the server lock).</summary>
    internal void OnPeerPublished(LocalParticipant publisher, LocalTrackPublication published)
    {
        if (!_remotes.TryGetValue(publisher.Identity, out var them))
            return;
        var remote = new RemoteTrackPublication(this, them, published);
        them.Pubs[published.Sid] = remote;
        Post(() => TrackPublished?.Invoke(this, new TrackPublishedEventArgs(remote, them)));
        if (_autoSubscribe)
            remote.SetSubscribed(true);
    }

    internal void OnPeerUnpublished(string identity, string sid)
    {
        if (_remotes.TryGetValue(identity, out var them) && them.Pubs.Remove(sid, out var pub))
            ((RemoteTrackPublication)pub).End();
    }

    internal void RaiseSubscribed(RemoteTrack track, RemoteTrackPublication pub, RemoteParticipant who)
        => Post(() => TrackSubscribed?.Invoke(this, new TrackSubscribedEventArgs(track, pub, who)));

    /// <summary>Raises events one after another on the pool, never under the server lock.</summary>
    private void Post(Action raise)
    {
        lock (_eventGate)
        {
            _eventTail = _eventTail.ContinueWith(_ =>
            {
                try { raise(); }
                catch { /* a handler's fault must not stop later events */ }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }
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
    internal readonly Dictionary<string, TrackPublication> Pubs = new(StringComparer.Ordinal);

    private protected Participant(string identity)
    {
        Identity = identity;
    }

    public string Identity { get; }

    public IReadOnlyDictionary<string, TrackPublication> TrackPublications
    {
        get { lock (LiveKitServer.Gate) return new Dictionary<string, TrackPublication>(Pubs); }
    }
}

/// <summary>Another participant in the room.</summary>
public sealed class RemoteParticipant : Participant
{
    internal RemoteParticipant(string identity)
        : base(identity)
    {
    }
}

/// <summary>This client's own participant, which publishes tracks.</summary>
public sealed class LocalParticipant : Participant
{
    private readonly Room _room;

    internal LocalParticipant(Room room, string identity)
        : base(identity)
    {
        _room = room;
    }

    internal IEnumerable<LocalTrackPublication> Published => Pubs.Values.Cast<LocalTrackPublication>();

    public Task<LocalTrackPublication> PublishTrackAsync(
        LocalTrack track, TrackPublishOptions? options = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(track);
        ct.ThrowIfCancellationRequested();
        lock (LiveKitServer.Gate)
        {
            if (!_room.IsConnected)
                throw new InvalidOperationException("room is not connected");
            track.Sid = LiveKitServer.NewSid("TR");
            var pub = new LocalTrackPublication(track);
            Pubs[track.Sid] = pub;
            foreach (var peer in _room.Peers)
                peer.OnPeerPublished(this, pub);
            return Task.FromResult(pub);
        }
    }

    public Task UnpublishTrackAsync(string trackSid, CancellationToken ct = default)
    {
        lock (LiveKitServer.Gate)
            Unpublish(trackSid);
        return Task.CompletedTask;
    }

    /// <summary>Removes the publication here and at every peer, ending their streams (under the server lock).</summary>
    internal void Unpublish(string sid)
    {
        if (!Pubs.Remove(sid))
            return;
        foreach (var peer in _room.Peers)
            peer.OnPeerUnpublished(Identity, sid);
    }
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
