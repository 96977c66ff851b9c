/*
 * Drives the /ws playback hub through ZoneSocket clients. Each socket is greeted with a hello
 * naming its own browser zone and listing all zones. It sends commands as JSON and waits for state
 * broadcasts that fit a predicate. The receive loop parses every message into one unbounded
 * channel, and WaitAsync reads that channel in order, discarding what doesn't fit, so a skipped
 * message is gone for later waits. The tests wait on broadcasts instead of sleeping, and they
 * share the server zone, so each test sets or ends the zone state it relies on.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Cylevio.Server.Tests;

/// <summary>A /ws client that keeps every message it is sent.</summary>
public sealed class ZoneSocket : IAsyncDisposable
{
    private readonly ClientWebSocket _ws = new();
    /// <summary>
    /// Unbounded, so TryWrite in the receive loop never fails or waits.
    /// </summary>
    private readonly Channel<JsonNode> _inbox = Channel.CreateUnbounded<JsonNode>();
    public JsonNode Hello { get; private set; } = null!;

    public static async Task<ZoneSocket> ConnectAsync(TestHost host)
    {
        var s = new ZoneSocket();
        await s._ws.ConnectAsync(new Uri($"ws://127.0.0.1:{host.Port}/ws"), CancellationToken.None);
        // The loop starts without being awaited, before the hello wait; otherwise nothing would
        // fill the inbox and the wait would time out.
        _ = s.ReceiveLoop();
        s.Hello = await s.WaitAsync(m => (string?)m["type"] == "hello");
        return s;
    }

    private async Task ReceiveLoop()
    {
        // A message longer than 64 KiB arrives in pieces with EndOfMessage false, and the pieces
        // are joined in sb until the last one.
        var buf = new byte[64 * 1024];
        var sb = new StringBuilder();
        try
        {
            while (_ws.State == WebSocketState.Open)
            {
                var r = await _ws.ReceiveAsync(buf, CancellationToken.None);
                // A close frame ends the loop, and a WebSocketException on abort or disposal also
                // ends it quietly, so the background task never faults.
                if (r.MessageType == WebSocketMessageType.Close) break;
                sb.Append(Encoding.UTF8.GetString(buf, 0, r.Count));
                if (!r.EndOfMessage) continue;
                _inbox.Writer.TryWrite(JsonNode.Parse(sb.ToString())!);
                sb.Clear();
            }
        }
        catch (WebSocketException) { }
    }

    public Task SendAsync(object command) => SendTextAsync(JsonSerializer.Serialize(command));

    public Task SendTextAsync(string text) =>
        _ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>The first message from now on that fits, within the time allowed.</summary>
    public async Task<JsonNode> WaitAsync(Func<JsonNode, bool> fits, int ms = 5000)
    {
        // The source cancels the read after ms milliseconds. The cancellation becomes a
        // TimeoutException that carries the last message seen, to show what arrived instead.
        using var cts = new CancellationTokenSource(ms);
        JsonNode? last = null;
        try
        {
            while (true)
            {
                last = await _inbox.Reader.ReadAsync(cts.Token);
                if (fits(last)) return last;
            }
        }
        catch (OperationCanceledException) { throw new TimeoutException("no such message; the last was " + last?.ToJsonString()); }
    }

    public Task<JsonNode> StateAsync(string zoneId, Func<JsonNode, bool> fits, int ms = 5000) =>
        WaitAsync(m => (string?)m["type"] == "state" && (string?)m["zoneId"] == zoneId && fits(m), ms);

    public async ValueTask DisposeAsync()
    {
        // The close handshake is sent only on an open socket; disposal happens either way.
        if (_ws.State == WebSocketState.Open)
            await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        _ws.Dispose();
    }
}

[Collection("library")]
public class PlaybackTests(LibraryFixture lib)
{
    private static string ServerZone(ZoneSocket s) =>
        (string)s.Hello["zones"]!.AsArray().First(z => (string)z!["kind"]! == "server")!["zoneId"]!;

    private async Task<long[]> Ids(string album) => (await lib.Tracks(album)).Select(t => (long)t["id"]!).ToArray();

    [Fact]
    public async Task EachSocketSeesItsOwnBrowserZoneAndTheServerZone()
    {
        await using var a = await ZoneSocket.ConnectAsync(lib.Host);
        var own = (string)a.Hello["zoneId"]!;
        var zones = a.Hello["zones"]!.AsArray();
        Assert.Contains(zones, z => (string)z!["zoneId"]! == own && (string)z["kind"]! == "browser");
        Assert.Contains(zones, z => (string)z!["name"]! == "Server output" && (string)z["kind"]! == "server");

        await using var b = await ZoneSocket.ConnectAsync(lib.Host);
        Assert.NotEqual(own, (string)b.Hello["zoneId"]!);
        // a receives state for b's zone, so a new zone is broadcast to other sockets. When b is
        // disposed, a is told the zone was removed.
        await a.StateAsync((string)b.Hello["zoneId"]!, _ => true);
        await b.DisposeAsync();
        await a.WaitAsync(m => (string?)m["type"] == "zoneRemoved" && (string?)m["zoneId"] == (string?)b.Hello["zoneId"]);
    }

    [Fact]
    public async Task ServerZonePlaysAnAlbumThroughAndRecordsTheHistory()
    {
        await using var s = await ZoneSocket.ConnectAsync(lib.Host);
        var zone = ServerZone(s);
        var ids = await Ids("Double Set");
        // Repeat is set off first because the server zone is shared, and another test sets repeat
        // "all", which would keep it from ever stopping.
        await s.SendAsync(new { type = "repeat", zoneId = zone, mode = "off" });
        await s.SendAsync(new { type = "play", zoneId = zone, trackIds = ids, index = 0 });
        // A position above 0 shows the server zone's clock is running.
        await s.StateAsync(zone, m => (long?)m["currentTrackId"] == ids[0] && (long)m["positionMs"]! > 0);
        // The renderer's clock reaches the end and the hub moves on by itself, then stops at the end.
        await s.StateAsync(zone, m => (long?)m["currentTrackId"] == ids[1] && (string)m["state"]! == "playing");
        await s.StateAsync(zone, m => (string)m["state"]! == "stopped");

        var history = (await lib.Host.GetJsonAsync("/api/history"))["items"]!.AsArray().Select(t => (long)t!["id"]!).ToList();
        // Both tracks played through appear in the history.
        Assert.Contains(ids[0], history);
        Assert.Contains(ids[1], history);
    }

    [Fact]
    public async Task CommandsChangeTheStateEverySocketSees()
    {
        await using var s = await ZoneSocket.ConnectAsync(lib.Host);
        await using var other = await ZoneSocket.ConnectAsync(lib.Host);
        var zone = ServerZone(s);
        var ids = (await Ids("First Light")).Concat(await Ids("Double Set")).ToArray();
        await s.SendAsync(new { type = "play", zoneId = zone, trackIds = ids, index = 2 });
        // Waiting on the other socket rather than s checks that every command's state reaches all
        // sockets.
        var playing = await other.StateAsync(zone, m => (long?)m["currentTrackId"] == ids[2]);

        await s.SendAsync(new { type = "pause", zoneId = zone });
        await other.StateAsync(zone, m => (string)m["state"]! == "paused");
        await s.SendAsync(new { type = "seek", zoneId = zone, positionMs = 500 });
        // A seek raises seekNonce by exactly one, which picks out the seek's state from earlier
        // ones; its position is the 500 sent.
        var seek = await other.StateAsync(zone, m => (long)m["seekNonce"]! == (long)playing["seekNonce"]! + 1);
        Assert.Equal(500, (long)seek["positionMs"]!);
        await s.SendAsync(new { type = "resume", zoneId = zone });
        await other.StateAsync(zone, m => (string)m["state"]! == "playing");
        await s.SendAsync(new { type = "volume", zoneId = zone, volume = 130 });
        // Volume 130 is clamped to 100.
        await other.StateAsync(zone, m => (int)m["volume"]! == 100);
        await s.SendAsync(new { type = "repeat", zoneId = zone, mode = "all" });
        await other.StateAsync(zone, m => (string)m["repeat"]! == "all");

        await s.SendAsync(new { type = "shuffle", zoneId = zone, on = true });
        var shuffled = await other.StateAsync(zone, m => (bool)m["shuffle"]!);
        // Turning shuffle on keeps the current track but moves it to index 0, with the same ids in
        // some order.
        Assert.Equal(ids[2], (long)shuffled["currentTrackId"]!);
        Assert.Equal(0, (int)shuffled["index"]!);
        Assert.Equal(ids.Order(), shuffled["queue"]!.AsArray().Select(x => (long)x!).Order());
        await s.SendAsync(new { type = "shuffle", zoneId = zone, on = false });
        var natural = await other.StateAsync(zone, m => !(bool)m["shuffle"]!);
        // Turning shuffle off restores the original order and puts the current track back at index
        // 2. The version has grown since playback began.
        Assert.Equal(ids, natural["queue"]!.AsArray().Select(x => (long)x!));
        Assert.Equal(2, (int)natural["index"]!);
        Assert.True((long)natural["version"]! > (long)playing["version"]!);

        // Stopping leaves the shared server zone idle for later tests.
        await s.SendAsync(new { type = "stop", zoneId = zone });
        await other.StateAsync(zone, m => (string)m["state"]! == "stopped");
    }

    [Fact]
    public async Task BrowserZonesFollowTheirOwnTab()
    {
        await using var tab = await ZoneSocket.ConnectAsync(lib.Host);
        await using var other = await ZoneSocket.ConnectAsync(lib.Host);
        var zone = (string)tab.Hello["zoneId"]!;
        var ids = await Ids("Double Set");
        // Another socket may start playback in this tab's zone, and the tab receives the state.
        await other.SendAsync(new { type = "play", zoneId = zone, trackIds = ids });
        await tab.StateAsync(zone, m => (long?)m["currentTrackId"] == ids[0]);

        // Only the tab that plays the zone reports its clock and its track's end.
        await other.SendAsync(new { type = "ended", zoneId = zone });
        // The non-owning socket's ended is refused with an error and doesn't advance the queue.
        await other.WaitAsync(m => (string?)m["type"] == "error");
        await tab.SendAsync(new { type = "position", zoneId = zone, positionMs = 900 });
        await other.StateAsync(zone, m => (long)m["positionMs"]! == 900);
        // Each ended from the owning tab advances one track; Double Set has two, so the second
        // ended stops the zone.
        await tab.SendAsync(new { type = "ended", zoneId = zone });
        await other.StateAsync(zone, m => (long?)m["currentTrackId"] == ids[1]);
        await tab.SendAsync(new { type = "ended", zoneId = zone });
        await other.StateAsync(zone, m => (string)m["state"]! == "stopped");
    }

    [Fact]
    public async Task BadMessagesGetAnErrorAndTheSocketGoesOn()
    {
        await using var s = await ZoneSocket.ConnectAsync(lib.Host);
        var own = (string)s.Hello["zoneId"]!;
        // The empty crate lets a play by crateId fail for having no tracks.
        var crate = (await lib.Host.PostJsonAsync("/api/crates", new { name = "Empty", trackIds = Array.Empty<long>() })).Body!["id"];
        // Eight bad messages: not JSON, an unknown type, an unknown zone, an empty track list, an
        // empty crate and three repeat values that aren't mode names. Each gets one error, so
        // exactly eight are awaited.
        await s.SendTextAsync("not json");
        await s.SendAsync(new { type = "dance", zoneId = own });
        await s.SendAsync(new { type = "pause", zoneId = "nowhere" });
        await s.SendAsync(new { type = "play", zoneId = own, trackIds = Array.Empty<long>() });
        await s.SendAsync(new { type = "play", zoneId = own, crateId = (long)crate! });
        // Only the mode names: numbers and flag lists are not modes.
        foreach (var mode in new[] { "7", "2", "off, all" })
            await s.SendAsync(new { type = "repeat", zoneId = own, mode });
        for (int i = 0; i < 8; i++)
            await s.WaitAsync(m => (string?)m["type"] == "error");

        // The socket still takes commands afterwards, and repeat is still "off", so no rejected
        // mode was applied.
        await s.SendAsync(new { type = "volume", zoneId = own, volume = 40 });
        var state = await s.StateAsync(own, m => (int)m["volume"]! == 40);
        Assert.Equal("off", (string?)state["repeat"]);
    }
}
