/*
 * Keeps every playback zone and every connected socket in two lists guarded by one lock, and turns
 * client commands and renderer callbacks into changes of a ZoneSession. Each socket gets its own
 * Browser zone on connect; when it disconnects, that zone is removed and announced as zoneRemoved.
 * Commands are read in HandleSocketAsync and applied in Handle under the lock. Every change goes
 * through Changed, which bumps the zone's Version and queues its full state on each client's
 * outbox. A separate send loop per client drains that outbox to the socket, so nothing waits on
 * the network while holding the lock.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Cylevio.Server.Data;

namespace Cylevio.Server.Core;

/// <summary>
/// The playback zones and the /ws sockets that drive them. Each socket owns a Browser zone (its
/// tab plays the audio itself); Server zones play through an IZoneRenderer on this host. Clients
/// send JSON commands { type, zoneId, … }; every socket is sent a zone's state whenever it changes.
/// </summary>
public sealed class PlaybackHub
{
    /// <summary>
    /// Web defaults give camelCase property names, and the converter sends enums such as PlayState
    /// as camelCase strings rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>
    /// Session holds the state clients see. Renderer stays null for Browser zones, whose tab plays
    /// the audio, which is why every renderer call below uses ?.
    /// </summary>
    private sealed class Zone
    {
        public required ZoneSession Session { get; init; }
        public IZoneRenderer? Renderer { get; set; }
        /// <summary>The queue in the order it was given, so shuffle can be turned off again.</summary>
        public List<long> Natural { get; set; } = new();
    }

    private sealed class Client
    {
        public required string ZoneId { get; init; }
        /// <summary>
        /// An unbounded queue of serialized messages. It is written under the hub lock and read
        /// only by this client's SendLoopAsync, so writes never block.
        /// </summary>
        public Channel<string> Outbox { get; } = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
    }

    private readonly LibraryRepository _repo;
    private readonly ILogger<PlaybackHub> _log;
    private readonly object _lock = new();
    private readonly List<Zone> _zones = new();
    private readonly List<Client> _clients = new();
    private readonly Random _rng = new();
    /// <summary>
    /// Counter behind the server-1, server-2, … ids. It is incremented atomically because that
    /// happens before the lock is taken.
    /// </summary>
    private int _serverZones;

    public PlaybackHub(LibraryRepository repo, ILogger<PlaybackHub> log)
    {
        _repo = repo;
        _log = log;
    }

    /// <summary>A zone that plays on this host, through the renderer the factory makes.</summary>
    public void RegisterServerZone(string name, Func<ZoneSession, PlaybackHub, IZoneRenderer> factory)
    {
        // The renderer is built outside the lock, before the zone is listed. The factory is handed
        // both the session and the hub, which offers RendererPosition and OnTrackEnded for
        // renderer callbacks.
        var session = new ZoneSession { ZoneId = $"server-{Interlocked.Increment(ref _serverZones)}", Name = name, Kind = ZoneKind.Server };
        var zone = new Zone { Session = session };
        zone.Renderer = factory(session, this);
        lock (_lock)
        {
            _zones.Add(zone);
            Publish(zone);
        }
    }

    public async Task HandleSocketAsync(WebSocket socket, CancellationToken ct)
    {
        // The id is the first 12 hex digits of a new GUID, for example browser-3f2a9c0d1b7e; the
        // client and its zone share it.
        var client = new Client { ZoneId = "browser-" + Guid.NewGuid().ToString("N")[..12] };
        lock (_lock)
        {
            var zone = new Zone { Session = new ZoneSession { ZoneId = client.ZoneId, Name = "This browser", Kind = ZoneKind.Browser } };
            _zones.Add(zone);
            _clients.Add(client);
            // hello is queued before the new zone's state is broadcast, so this client first
            // learns its own zone id and every zone, including its own. The other clients only get
            // the state message from Publish.
            client.Outbox.Writer.TryWrite(JsonSerializer.Serialize(new { type = "hello", zoneId = client.ZoneId, zones = _zones.Select(z => StateOf(z.Session)) }, Json));
            Publish(zone);
        }

        // Sending runs alongside the receive loop below. It is awaited only after the outbox has
        // been completed on disconnect.
        var sender = SendLoopAsync(socket, client, ct);
        try
        {
            // Frames are gathered in message until EndOfMessage, so a command split over several
            // frames is decoded whole; 16 KB is only the size of each read.
            var buffer = new byte[16 * 1024];
            using var message = new MemoryStream();
            while (!ct.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                var r = await socket.ReceiveAsync(buffer, ct);
                if (r.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                // GetBuffer avoids a copy, and Length bounds the read because the underlying
                // buffer may be larger. SetLength(0) readies the same stream for the next message.
                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                // An error goes back to the sender only. Because Handle returned before Changed,
                // no state is broadcast for a failed command.
                if (Handle(client, text) is { } error)
                    client.Outbox.Writer.TryWrite(JsonSerializer.Serialize(new { type = "error", message = error }, Json));
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException) { }
        finally
        {
            // Every way out (close frame, cancellation, socket error) lands here. The client is
            // removed before the broadcast, so only the others hear zoneRemoved. The outbox is
            // completed afterwards, outside the lock, and the send loop flushes what is already
            // queued and then ends.
            lock (_lock)
            {
                _clients.Remove(client);
                _zones.RemoveAll(z => z.Session.ZoneId == client.ZoneId);
                Broadcast(JsonSerializer.Serialize(new { type = "zoneRemoved", zoneId = client.ZoneId }, Json));
            }
            client.Outbox.Writer.TryComplete();
            await sender;
            // The socket is closed here only if the peer has not finished closing it already; any
            // error at this stage is ignored.
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                try { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); }
                catch (Exception) { }
            }
        }
    }

    /// <summary>
    /// Sends each queued message as one complete text frame, in queue order. The loop ends when the
    /// outbox is completed or the token is cancelled.
    /// </summary>
    private static async Task SendLoopAsync(WebSocket socket, Client client, CancellationToken ct)
    {
        try
        {
            await foreach (var msg in client.Outbox.Reader.ReadAllAsync(ct))
                await socket.SendAsync(Encoding.UTF8.GetBytes(msg), WebSocketMessageType.Text, true, ct);
        }
        catch (Exception) { /* the receive side sees the socket go too */ }
    }

    /// <summary>A server renderer's clock; the zone's position as the clients see it.</summary>
    public void RendererPosition(string zoneId, long positionMs)
    {
        lock (_lock)
        {
            var zone = Find(zoneId);
            // An unchanged position is dropped so that a steady clock does not flood the clients.
            // Each real change bumps Version through Changed.
            if (zone is null || zone.Session.PositionMs == positionMs) return;
            zone.Session.PositionMs = positionMs;
            Changed(zone);
        }
    }

    /// <summary>A server renderer reached the end of its track: on to the next one, or stop.</summary>
    public void OnTrackEnded(string zoneId)
    {
        lock (_lock)
        {
            // An id that is no longer listed, for example a zone already removed, is ignored.
            if (Find(zoneId) is { } zone) Ended(zone);
        }
    }

    /// <summary>Runs one command; the error to send back, or null.</summary>
    private string? Handle(Client client, string text)
    {
        JsonElement cmd;
        try
        {
            using var doc = JsonDocument.Parse(text);
            // Clone detaches the root from the JsonDocument, which is disposed when the using
            // block ends.
            cmd = doc.RootElement.Clone();
        }
        catch (JsonException) { return "That message isn't JSON."; }
        if (cmd.ValueKind != JsonValueKind.Object) return "That message isn't a command.";

        var type = Str(cmd, "type");
        lock (_lock)
        {
            // The zone comes from the command's own zoneId, so any client may drive any zone. An
            // unknown or missing id fails before the type is even looked at.
            var zone = Find(Str(cmd, "zoneId"));
            if (zone is null) return "Unknown zone.";
            var z = zone.Session;
            switch (type)
            {
                case "play":
                    // trackIds takes precedence over crateId. Non-number items in the array are
                    // dropped, so [5, "x", 7] plays 5 and 7. With neither property, the list is
                    // empty and the command fails.
                    var ids = cmd.TryGetProperty("trackIds", out var t) && t.ValueKind == JsonValueKind.Array
                        ? t.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Number).Select(e => e.GetInt64()).ToList()
                        : Num(cmd, "crateId") is { } crateId ? _repo.GetCrateTrackIds(crateId) : new List<long>();
                    if (ids.Count == 0) return "There is nothing to play.";
                    // Natural keeps the order given for a later shuffle-off. Queue is a separate
                    // copy, so reshuffling it never disturbs Natural.
                    zone.Natural = ids;
                    z.Queue = new List<long>(ids);
                    // index is clamped into the queue. With 3 tracks, 7 plays the third and -2
                    // plays the first.
                    z.Index = (int)Math.Clamp(Num(cmd, "index") ?? 0, 0, ids.Count - 1);
                    // With shuffle on, the track chosen by index becomes the first of a freshly
                    // shuffled order.
                    if (z.Shuffle) Reshuffle(zone);
                    Start(zone, 0);
                    break;
                case "pause":
                    // Pausing a zone that is not playing is a silent no-op: the null return skips
                    // Changed, so nothing is sent.
                    if (z.State != PlayState.Playing) return null;
                    z.State = PlayState.Paused;
                    zone.Renderer?.Pause();
                    break;
                case "resume":
                    // A stopped zone restarts its track from the stored position, which is 0 after
                    // Stop, and that counts as a new play. A paused zone continues in place, and
                    // Record does not count it again.
                    if (z.CurrentTrackId is null || z.State == PlayState.Playing) return null;
                    if (z.State == PlayState.Stopped) { Start(zone, z.PositionMs); break; }
                    z.State = PlayState.Playing;
                    zone.Renderer?.Resume();
                    Record(z);
                    break;
                case "stop":
                    Stop(zone);
                    break;
                case "next":
                    // When Advance reports there is nothing further, the zone stops instead.
                    if (z.Advance(fromEnded: false)) Start(zone, 0); else Stop(zone);
                    break;
                case "previous":
                    if (z.Queue.Count == 0) return null;
                    z.Previous();
                    Start(zone, 0);
                    break;
                case "jump":
                    // The index refers to the current Queue, which is the shuffled order while
                    // shuffle is on.
                    if (Num(cmd, "index") is not { } i || i < 0 || i >= z.Queue.Count) return "That place isn't in the queue.";
                    z.Index = (int)i;
                    Start(zone, 0);
                    break;
                case "seek":
                    // Negative positions become 0, and there is no upper bound against the track
                    // length. SeekNonce changes on every seek, so two seeks to the same position
                    // still differ in the state sent out.
                    z.PositionMs = Math.Max(0, Num(cmd, "positionMs") ?? 0);
                    z.SeekNonce++;
                    zone.Renderer?.Seek(z.PositionMs);
                    break;
                case "volume":
                    // A missing volume keeps the current value; anything else is clamped to 0–100,
                    // so 140 gives 100.
                    z.Volume = (int)Math.Clamp(Num(cmd, "volume") ?? z.Volume, 0, 100);
                    zone.Renderer?.SetVolume(z.Volume);
                    break;
                case "shuffle":
                    // Only a JSON true turns shuffle on. false, a missing "on", or the string
                    // "true" all mean off.
                    var on = cmd.TryGetProperty("on", out var o) && o.ValueKind == JsonValueKind.True;
                    if (on == z.Shuffle) return null;
                    z.Shuffle = on;
                    if (on) Reshuffle(zone);
                    else
                    {
                        var current = z.CurrentTrackId;
                        z.Queue = new List<long>(zone.Natural);
                        // Natural order resumes at the playing track's place. If that track is not
                        // in Natural, IndexOf gives -1, which is clamped to the first place.
                        z.Index = current is { } c ? Math.Max(0, z.Queue.IndexOf(c)) : 0;
                    }
                    break;
                case "repeat":
                    // Letters only: a numeric string such as "1", which Enum.TryParse would
                    // otherwise accept, is refused.
                    if (Str(cmd, "mode") is not { } m || !m.All(char.IsLetter) || !Enum.TryParse<RepeatMode>(m, ignoreCase: true, out var mode)) return "Repeat is off, all or one.";
                    z.Repeat = mode;
                    break;
                case "position" or "ended":
                    // Only a Browser zone's own tab plays it, so only that tab reports its clock.
                    if (z.Kind != ZoneKind.Browser || z.ZoneId != client.ZoneId) return "Only this zone's own tab reports its playback.";
                    // ended returns here because Ended publishes by itself.
                    if (type == "ended") { Ended(zone); return null; }
                    z.PositionMs = Math.Max(0, Num(cmd, "positionMs") ?? 0);
                    break;
                default:
                    return $"Unknown command '{type}'.";
            }
            // Every command that gets this far sends the zone's whole state, with Version one
            // higher than before.
            Changed(zone);
            return null;
        }
    }

    /// <summary>Plays the current track from startMs, counting it in the history.</summary>
    private void Start(Zone zone, long startMs)
    {
        // Clearing LastRecordedTrackId makes Record count this start even when it is the same
        // track again. With no current track, the zone is marked Playing but nothing is loaded.
        var z = zone.Session;
        z.State = PlayState.Playing;
        z.PositionMs = startMs;
        z.LastRecordedTrackId = 0;
        Record(z);
        // A track with no known path is loaded with an empty path, and one with no known duration
        // with 0.
        if (zone.Renderer is { } r && z.CurrentTrackId is { } id)
            r.Load(id, _repo.GetTrackPath(id) ?? "", startMs, _repo.GetTrack(id)?.DurationMs ?? 0, play: true);
    }

    private void Stop(Zone zone)
    {
        zone.Session.State = PlayState.Stopped;
        zone.Session.PositionMs = 0;
        zone.Session.LastRecordedTrackId = 0;
        zone.Renderer?.Stop();
    }

    private void Ended(Zone zone)
    {
        // Publishes by itself because neither caller runs Changed after this.
        if (zone.Session.Advance(fromEnded: true)) Start(zone, 0);
        else Stop(zone);
        Changed(zone);
    }

    /// <summary>RecordPlay once per start of a track; a resume of the same one doesn't count again.</summary>
    private void Record(ZoneSession z)
    {
        // A failed RecordPlay is only logged, and the track still counts as recorded, so it is not
        // retried during this start.
        if (z.CurrentTrackId is not { } id || z.LastRecordedTrackId == id) return;
        z.LastRecordedTrackId = id;
        try { _repo.RecordPlay(id); }
        catch (Exception ex) { _log.LogDebug(ex, "RecordPlay failed for {Track}", id); }
    }

    /// <summary>PlayQueue's shuffle rule: a random order with the playing track first.</summary>
    private void Reshuffle(Zone zone)
    {
        var z = zone.Session;
        // The walk begins at the playing track's place in Natural and collects the order PlayQueue
        // yields from Current through Next. The count cap keeps the walk to one pass, and the
        // playing track comes out first, so Index becomes 0.
        var queue = new PlayQueue(zone.Natural, z.CurrentTrackId is { } c ? zone.Natural.IndexOf(c) : 0);
        queue.SetShuffle(true, _rng);
        var order = new List<long>();
        for (var id = queue.Current; id is not null && order.Count < zone.Natural.Count; id = queue.Next())
            order.Add(id.Value);
        z.Queue = order;
        z.Index = 0;
    }

    private void Changed(Zone zone)
    {
        zone.Session.Version++;
        Publish(zone);
    }

    /// <summary>
    /// Every client receives every zone's state. Callers hold the lock, so all outboxes get
    /// messages in the same order.
    /// </summary>
    private void Publish(Zone zone) => Broadcast(JsonSerializer.Serialize(StateOf(zone.Session), Json));

    private void Broadcast(string msg)
    {
        foreach (var c in _clients) c.Outbox.Writer.TryWrite(msg);
    }

    private static object StateOf(ZoneSession z) => new
    {
        type = "state",
        zoneId = z.ZoneId, name = z.Name, kind = z.Kind, queue = z.Queue, index = z.Index,
        currentTrackId = z.CurrentTrackId, nextTrackId = z.NextTrackId, state = z.State,
        positionMs = z.PositionMs, volume = z.Volume, shuffle = z.Shuffle, repeat = z.Repeat,
        version = z.Version, seekNonce = z.SeekNonce,
    };

    /// <summary>
    /// A linear search by id; a null id matches nothing.
    /// </summary>
    private Zone? Find(string? zoneId) => _zones.FirstOrDefault(z => z.Session.ZoneId == zoneId);

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Only whole numbers in long range are read: 2.5 or a quoted "3" gives null, just like a
    /// missing property.
    /// </summary>
    private static long? Num(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : null;
}
