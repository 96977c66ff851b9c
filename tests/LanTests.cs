/*
 * Starts several server instances on the test LAN and checks peer discovery and the mDNS responder
 * from the outside. StartWithAsync writes each instance a settings file holding its own port
 * before start. PeerAsync and WaitForPeerAsync poll another instance's peer list for that port,
 * and QueryMdnsAsync sends a raw multicast query and reads the addresses in the first answer. The
 * tests cover finding peers, a listener that does not advertise, a rename, removal on shutdown,
 * refusal of remote callers, and hostname answers only when mDNS is on.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Cylevio.Server.Tests;

/// <summary>
/// These need the LAN that tests/run makes: a veth pair inside the test's own network namespace.
/// </summary>
public class LanTests
{
    /// <summary>A host whose saved settings (what the beacons carry) hold its own port and these values.</summary>
    private static async Task<TestHost> StartWithAsync(string settings, object? mdns = null)
    {
        var root = TestHost.NewRoot();
        // One free port serves both the settings file and StartAsync, so the port carried in the
        // beacons is the one the host listens on.
        var port = TestHost.FreePort();
        Directory.CreateDirectory(Path.Combine(root, "data"));
        // settings is spliced in right after the port, so any fields it adds must begin with a
        // comma, as in ,"DiscoveryAdvertise":false.
        File.WriteAllText(Path.Combine(root, "data", "settings.json"), $"{{\"Port\":{port}{settings}}}");
        return await TestHost.StartAsync(root: root, mdns: mdns, port: port);
    }

    /// <summary>
    /// Matches a peer on its port alone; returns null when no listed peer has that port.
    /// </summary>
    private static async Task<JsonNode?> PeerAsync(TestHost host, int port) =>
        (await host.GetJsonAsync("/api/peers"))["peers"]!.AsArray().FirstOrDefault(p => (int)p!["port"]! == port);

    /// <summary>
    /// Polls every 200 ms until a peer on that port also passes fits, and throws TimeoutException
    /// once the given seconds run out.
    /// </summary>
    private static async Task<JsonNode> WaitForPeerAsync(TestHost host, int port, Func<JsonNode, bool> fits, int seconds)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; await Task.Delay(200))
            if (await PeerAsync(host, port) is { } p && fits(p)) return p;
        throw new TimeoutException($"no peer on port {port}");
    }

    [Fact]
    public async Task InstancesFindEachOtherRenameAndSayGoodbye()
    {
        await using var a = await StartWithAsync("");
        // b is not held with await using because it is disposed midway through, to test its
        // goodbye.
        var b = await StartWithAsync("");
        await using var quiet = await StartWithAsync(",\"DiscoveryAdvertise\":false");
        // One beacon interval (20 s) is the most either side waits for the other.
        var seen = await WaitForPeerAsync(a, b.Port, _ => true, 22);
        Assert.Equal("Linux", (string)seen["platform"]!);
        Assert.Equal("1.0.0", (string)seen["version"]!);
        Assert.StartsWith("10.77.0.", (string)seen["ip"]!);
        await WaitForPeerAsync(b, a.Port, _ => true, 22);
        // The quiet one listens but never announces itself.
        await WaitForPeerAsync(quiet, b.Port, _ => true, 22);
        // a never lists the quiet instance, which sends no beacon.
        Assert.Null(await PeerAsync(a, quiet.Port));

        Assert.Equal(HttpStatusCode.OK, (await b.PostJsonAsync("/api/discovery", new { displayName = "Kitchen" })).Status);
        await WaitForPeerAsync(a, b.Port, p => (string)p["displayName"]! == "Kitchen", 22);

        await b.DisposeAsync();
        await Task.Delay(500);
        // Half a second after b shuts down, it is already gone from a's list, far inside one 20 s
        // beacon interval.
        Assert.Null(await PeerAsync(a, b.Port));

        // The peer list is refused with 403 to a remote caller.
        var remote = await a.Http.SendAsync(a.Remote(HttpMethod.Get, "/api/peers"));
        Assert.Equal(HttpStatusCode.Forbidden, remote.StatusCode);
    }

    /// <summary>Asks for name.local over multicast; the addresses of the first answer, or none.</summary>
    private static async Task<List<IPAddress>> QueryMdnsAsync(string name)
    {
        using var sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        sock.Bind(new IPEndPoint(IPAddress.Any, 5353));
        var lan = IPAddress.Parse("10.77.0.1");
        sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(IPAddress.Parse("224.0.0.251"), lan));
        sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, lan.GetAddressBytes());

        var q = new MemoryStream();
        q.Write(new byte[] { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 });
        // The name goes out as length-prefixed ASCII labels. For example, den-music.local becomes
        // 9 "den-music" 5 "local".
        foreach (var label in (name + ".local").Split('.'))
        {
            q.WriteByte((byte)label.Length);
            q.Write(Encoding.ASCII.GetBytes(label));
        }
        q.Write(new byte[] { 0, 0, 1, 0, 1 });
        await sock.SendToAsync(q.ToArray(), new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353));

        var buf = new byte[2048];
        // Gives up after 3 s and returns an empty list, which is how the tests see no answer.
        using var cts = new CancellationTokenSource(3000);
        try
        {
            while (true)
            {
                var r = await sock.ReceiveAsync(buf, SocketFlags.None, cts.Token);
                // Skips our own query; an answer has the response bit set and one A record per address.
                if (r < 12 || (buf[2] & 0x80) == 0) continue;
                // Reads the answer count big-endian from bytes 6 and 7. For each record from
                // offset 12, it skips the name's labels, skips 11 more bytes, then takes four
                // bytes as an IPv4 address.
                var count = (buf[6] << 8) | buf[7];
                var ips = new List<IPAddress>();
                for (int i = 0, p = 12; i < count; i++)
                {
                    while (buf[p] != 0) p += buf[p] + 1;
                    p += 11;
                    ips.Add(new IPAddress(buf.AsSpan(p, 4)));
                    p += 4;
                }
                return ips;
            }
        }
        catch (OperationCanceledException) { return new(); }
    }

    [Fact]
    public async Task MdnsAnswersForItsHostNameOnlyWhenEnabled()
    {
        await using (var on = await StartWithAsync("", new { Enabled = true, HostName = "den-music" }))
        {
            await Task.Delay(2500);   // after its two announcements
            var ips = await QueryMdnsAsync("den-music");
            Assert.Contains(IPAddress.Parse("10.77.0.1"), ips);
            // A name the host does not own gets no answer within the 3 s.
            Assert.Empty(await QueryMdnsAsync("someone-else"));
        }
        // With Enabled false, the same name gets no answer at all.
        await using var off = await StartWithAsync("", new { Enabled = false, HostName = "den-music" });
        Assert.Empty(await QueryMdnsAsync("den-music"));
    }
}
