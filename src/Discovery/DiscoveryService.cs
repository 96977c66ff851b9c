/*
 * Runs a background task that joins a UDP multicast group on the host's LAN IPv4 addresses, sends
 * a small JSON beacon describing this instance every 20 seconds, and records beacons from other
 * instances in a shared peer table. RunAsync must run first. It creates and saves the instance id,
 * then binds the socket, and only then starts the send and receive loops side by side on that one
 * socket. Peers returns the table after dropping stale entries, and Self describes this instance
 * in the same shape. StopAsync sends a version-0 beacon so listening peers remove this instance,
 * then disposes the socket.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Cylevio.Server.Core;

namespace Cylevio.Server.Discovery;

/// <summary>LAN discovery via multicast UDP.</summary>
public sealed class DiscoveryService : BackgroundService
{
    private const int DiscoveryPort = 54330;
    private const int ProtoVersion = 1;
    private static readonly IPAddress Group = IPAddress.Parse("239.255.77.77");
    /// <summary>
    /// The delay also runs while advertising is off, so the setting is checked again every 20
    /// seconds.
    /// </summary>
    private static readonly TimeSpan Announce = TimeSpan.FromSeconds(20);
    /// <summary>
    /// A peer silent for 10 minutes (about 30 missed 20-second beacons) is removed, but only the
    /// next time Peers is read.
    /// </summary>
    private static readonly TimeSpan Evict = TimeSpan.FromMinutes(10);

    private readonly SettingsStore _settings;
    private readonly ILogger<DiscoveryService> _log;
    private Socket? _sock;
    /// <summary>
    /// Keyed by instance id. The receive loop writes it while Peers reads and prunes it from other
    /// threads.
    /// </summary>
    private readonly ConcurrentDictionary<string, PeerInfo> _peers = new();
    private readonly string _version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
    private readonly string _platform = OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsLinux() ? "Linux" : OperatingSystem.IsMacOS() ? "macOS" : "Unknown";
    /// <summary>
    /// Set once by RunAsync. Until then Self and beacons carry no id.
    /// </summary>
    private string _instanceId = "";

    public DiscoveryService(SettingsStore settings, ILogger<DiscoveryService> log)
    {
        _settings = settings;
        _log = log;
    }

    /// <summary>Peers seen on the LAN (age-evicted). Thread-safe snapshot.</summary>
    public IReadOnlyList<PeerInfo> Peers
    {
        get
        {
            var cutoff = DateTime.UtcNow - Evict;
            // Eviction happens only here. Removing entries while enumerating a
            // ConcurrentDictionary is allowed.
            foreach (var kv in _peers) if (kv.Value.LastSeenUtc < cutoff) _peers.TryRemove(kv.Key, out _);
            // Copied into a list so callers get a snapshot that later receives can't change,
            // newest first.
            return _peers.Values.OrderByDescending(p => p.LastSeenUtc).ToList();
        }
    }

    /// <summary>This instance, in the same shape as a peer (for the Devices page).</summary>
    public PeerInfo Self => new()
    {
        InstanceId = _instanceId,
        DisplayName = DisplayName(),
        Ip = LanInterfaces.GetLanIPv4().FirstOrDefault()?.ToString() ?? "",
        Port = _settings.Current.Port,
        Version = _version,
        Platform = _platform,
        LastSeenUtc = DateTime.UtcNow,
    };

    private string DisplayName()
    {
        var n = _settings.Current.DiscoveryDisplayName;
        // A blank setting falls back to the machine name.
        return string.IsNullOrWhiteSpace(n) ? Environment.MachineName : n.Trim();
    }

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        // Cancellation at shutdown is expected and swallowed. Any other failure is logged, and
        // discovery is not restarted here.
        try { await RunAsync(stop); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _log.LogWarning(ex, "LAN discovery stopped after an error."); }
    }

    private async Task RunAsync(CancellationToken stop)
    {
        var s = _settings.Current;
        if (string.IsNullOrWhiteSpace(s.InstanceId))
        {
            // Generated once and persisted so the id stays the same across restarts, because peers
            // key their tables on it.
            s.InstanceId = Guid.NewGuid().ToString("N");
            _settings.Save(s);
        }
        _instanceId = s.InstanceId;

        var addrs = LanInterfaces.GetLanIPv4();
        // With no LAN address no socket is created, so StopAsync sends no goodbye.
        if (addrs.Count == 0)
        {
            _log.LogWarning("Discovery: no LAN IPv4 address found; not running.");
            return;
        }

        // Stored before Bind, so StopAsync disposes it even when binding fails.
        var sock = _sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
        {
            ExclusiveAddressUse = false,
        };
        // Together with ExclusiveAddressUse off, this lets another socket on the same host bind
        // the same port.
        sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        // Bound to all addresses so beacons arriving on any joined interface are received.
        sock.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
        foreach (var ip in addrs)
        {
            // A failure to join on one interface does not stop the joins on the others.
            try { sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(Group, ip)); }
            catch { /* best effort per interface */ }
        }
        // A TTL of 1 keeps beacons on the local subnet.
        sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
        // Outgoing beacons leave through the first LAN address only, while the other interfaces
        // only receive.
        try { sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, addrs[0].GetAddressBytes()); }
        catch { /* best effort */ }

        _log.LogInformation("LAN discovery on {Ips} (advertise={Adv})", string.Join(", ", addrs), _settings.Current.DiscoveryAdvertise);
        // Both loops share the socket and the token, and this returns only after both have exited.
        await Task.WhenAll(SendLoop(sock, stop), ReceiveLoop(sock, stop));
    }

    private async Task SendLoop(Socket sock, CancellationToken stop)
    {
        var target = new IPEndPoint(Group, DiscoveryPort);
        while (!stop.IsCancellationRequested)
        {
            try
            {
                // Read on every round, so turning advertising on or off takes effect within one
                // interval without a restart. Receiving continues either way.
                if (_settings.Current.DiscoveryAdvertise)
                    await sock.SendToAsync(BuildBeacon(), SocketFlags.None, target, stop);
            }
            catch (OperationCanceledException) { break; }
            catch { /* interface flaps etc. */ }
            // The delay follows failed sends too, so a failing interface does not make the loop
            // spin.
            try { await Task.Delay(Announce, stop); } catch (OperationCanceledException) { break; }
        }
    }

    private async Task ReceiveLoop(Socket sock, CancellationToken stop)
    {
        // Reused for every datagram, which works because Record finishes with the span before the
        // next receive starts.
        var buf = new byte[2048];
        var from = new IPEndPoint(IPAddress.Any, 0);
        while (!stop.IsCancellationRequested)
        {
            SocketReceiveFromResult res;
            try { res = await sock.ReceiveFromAsync(buf, SocketFlags.None, from, stop); }
            catch (OperationCanceledException) { break; }
            catch (SocketException) { continue; }
            if (res.ReceivedBytes <= 0) continue;
            // The peer address comes from the datagram's source, not from the beacon body.
            var ip = (res.RemoteEndPoint as IPEndPoint)?.Address?.ToString() ?? "";
            Record(buf.AsSpan(0, res.ReceivedBytes), ip);
        }
    }

    private void Record(ReadOnlySpan<byte> data, string srcIp)
    {
        Beacon? b;
        // Malformed or foreign datagrams are dropped silently.
        try { b = JsonSerializer.Deserialize<Beacon>(data); } catch { return; }
        if (b is null) return;
        var id = b.id;
        // This instance's own beacons can arrive back on this socket, so they are skipped by id.
        if (string.IsNullOrEmpty(id) || id == _instanceId) return; // ourselves

        // Version 0 is the goodbye sent by StopAsync, which removes the peer at once instead of
        // waiting for eviction.
        if (b.v == 0) { _peers.TryRemove(id, out _); return; }
        // Negative versions are ignored, while any version from 1 up is accepted.
        if (b.v < 1) return;
        // A repeat beacon replaces the entry, which refreshes LastSeenUtc and any changed name or
        // port.
        _peers[id] = new PeerInfo
        {
            InstanceId = id,
            DisplayName = string.IsNullOrWhiteSpace(b.name) ? "CYLEVIO" : b.name.Trim(),
            Ip = srcIp,
            Port = b.port,
            Version = b.ver ?? "",
            Platform = b.plat ?? "",
            LastSeenUtc = DateTime.UtcNow,
        };
    }

    /// <summary>
    /// Argument order must match Beacon's positional parameters.
    /// </summary>
    private byte[] BuildBeacon() => JsonSerializer.SerializeToUtf8Bytes(new Beacon(
        ProtoVersion, _instanceId, DisplayName(), _settings.Current.Port, _version, _platform));

    /// <summary>
    /// The goodbye is sent before base.StopAsync cancels the loops, and the socket is disposed only
    /// afterwards so the send still has it. CancellationToken.None keeps the shutdown token from
    /// aborting the send.
    /// </summary>
    public override async Task StopAsync(CancellationToken ct)
    {
        // Best-effort goodbye so peers drop us immediately instead of waiting for TTL.
        try
        {
            var sock = _sock;
            if (sock is not null && _settings.Current.DiscoveryAdvertise)
                await sock.SendToAsync(JsonSerializer.SerializeToUtf8Bytes(new Beacon(0, _instanceId, "", 0, "", "")),
                    SocketFlags.None, new IPEndPoint(Group, DiscoveryPort), CancellationToken.None);
        }
        catch { /* never blocks shutdown */ }
        await base.StopAsync(ct);
        try { _sock?.Dispose(); } catch { }
    }

    /// <summary>
    /// The lowercase parameter names are the JSON keys on the wire, so renaming one breaks exchange
    /// with other instances.
    /// </summary>
    private sealed record Beacon(int v, string id, string name, int port, string ver, string plat);
}

public sealed class PeerInfo
{
    public string InstanceId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Ip { get; init; } = "";
    public int Port { get; init; }
    public string Version { get; init; } = "";
    public string Platform { get; init; } = "";
    /// <summary>
    /// Unlike the other members it stays settable after construction.
    /// </summary>
    public DateTime LastSeenUtc { get; set; }
}
