using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Cylevio.Server.Core;

namespace Cylevio.Server;

/// <summary>
/// A small mDNS (RFC 6762) responder: it answers ONLY for "&lt;name&gt;.local"
/// (A records → every LAN IPv4), and only for the standard A/ANY question types so other
/// queries on the network stay unanswered. It is NOT a general mDNS stack and registers no
/// service.
/// </summary>
public sealed class MdnsResponder : BackgroundService
{
    private const int MdnsPort = 5353;
    private static readonly IPAddress MulticastV4 = IPAddress.Parse("224.0.0.251");

    private readonly ILogger<MdnsResponder> _log;
    private readonly bool _enabled;
    private readonly string _fqdn;
    private List<IPAddress> _ips = new();
    private Socket? _sock;

    public MdnsResponder(IConfiguration cfg, ILogger<MdnsResponder> log)
    {
        _log = log;
        _enabled = cfg.GetValue<bool>("Mdns:Enabled", true);
        string host = (cfg["Mdns:HostName"] ?? "cylevio").Trim().TrimEnd('.');
        // A trailing ".local" (any case) is stripped so "media.local" and "media" both yield
        // "media.local" rather than "media.local.local".
        if (host.EndsWith(".local", StringComparison.OrdinalIgnoreCase)) host = host[..^".local".Length];
        // A name that is empty after trimming falls back to the default, so the responder never
        // answers for a bare ".local".
        _fqdn = (host.Length == 0 ? "cylevio" : host) + ".local";
    }

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        if (!_enabled) { _log.LogInformation("mDNS responder disabled (Mdns:Enabled=false)."); return; }
        try { await RunAsync(stop); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _log.LogWarning(ex, "mDNS responder stopped after an error."); }
    }

    private async Task RunAsync(CancellationToken stop)
    {
        _ips = LanInterfaces.GetLanIPv4();
        if (_ips.Count == 0)
        {
            _log.LogWarning("mDNS: no LAN IPv4 address found; not advertising {Fqdn}.", _fqdn);
            return;
        }

        // ReuseAddress and non-exclusive use let this socket share UDP 5353 with other mDNS
        // listeners on the host; Bind would otherwise fail when one is already running.
        // Stored before Bind, so StopAsync disposes it even when binding fails.
        var sock = _sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ExclusiveAddressUse = false };
        sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        sock.Bind(new IPEndPoint(IPAddress.Any, MdnsPort));
        foreach (var ip in _ips)
        {
            // Joining on each LAN address makes queries arriving on every interface reach this
            // socket.
            try { sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(MulticastV4, ip)); }
            catch { /* joined from another NIC: fine */ }
        }
        // TTL 255 is what mDNS receivers expect on multicast packets.
        sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);
        // Outgoing multicast leaves through the first LAN address when the OS accepts it.
        try { sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, _ips[0].GetAddressBytes()); }
        catch { /* multi-homed: OS default is acceptable */ }

        var target = new IPEndPoint(MulticastV4, MdnsPort);
        _log.LogInformation("mDNS responder advertising {Fqdn} -> {Ips}", _fqdn, string.Join(", ", _ips));

        try
        {
            // Two unsolicited announcements one second apart let peers cache the name before
            // anyone asks.
            var announce = BuildResponse(_ips, 120);
            for (int i = 0; i < 2 && !stop.IsCancellationRequested; i++)
            {
                try { await sock.SendToAsync(announce, SocketFlags.None, target, stop); } catch { }
                await Task.Delay(1000, stop);
            }

            var buf = new byte[4096];
            var from = new IPEndPoint(IPAddress.Any, 0);
            while (!stop.IsCancellationRequested)
            {
                SocketReceiveFromResult r;
                // The endpoint passed in is only a template; the sender's address comes back in
                // the result and is never used, since every answer goes to the multicast group.
                try { r = await sock.ReceiveFromAsync(buf, SocketFlags.None, from, stop); }
                catch (OperationCanceledException) { break; }
                catch (SocketException) { continue; }   // stray ICMP etc — keep going
                // A zero-byte datagram carries no header, so it is skipped before parsing.
                if (r.ReceivedBytes <= 0) continue;
                if (!QueryMatches(buf, r.ReceivedBytes)) continue;

                // Replies are multicast rather than sent to the querier, so every cache on the
                // segment refreshes at once.
                try { await sock.SendToAsync(BuildResponse(_ips, 120), SocketFlags.None, target, stop); } catch { }
            }
        }
        finally
        {
            // Goodbye: re-announce the record with TTL 0 so peers drop the name without
            // waiting out the 120 s TTL (RFC 6762 §10.1).
            try { await sock.SendToAsync(BuildResponse(_ips, 0), SocketFlags.None, target, CancellationToken.None); } catch { }
        }
    }

    public override async Task StopAsync(CancellationToken ct)
    {
        // The base stop cancels ExecuteAsync first, letting the goodbye packet go out before the
        // socket is disposed.
        await base.StopAsync(ct);
        try { _sock?.Dispose(); } catch { }
    }

    // ---- DNS packet parsing (query) -----------------------------------------------

    private bool QueryMatches(byte[] b, int len)
    {
        try
        {
            // 12 bytes is the fixed DNS header; anything shorter cannot hold a question.
            if (len < 12) return false;
            int flags = (b[2] << 8) | b[3];
            bool isResponse = (flags & 0x8000) != 0;
            if (isResponse) return false;                       // ignore responses
            // QDCOUNT is read as sent; a count larger than the packet ends in an out-of-range read
            // or a short ReadName, both of which fall through to false.
            int qd = (b[4] << 8) | b[5];
            int p = 12;
            for (int i = 0; i < qd; i++)
            {
                string name = ReadName(b, len, ref p);
                if (p + 4 > len) return false;
                int qtype  = (b[p] << 8) | b[p + 1];
                // The top bit of QCLASS is the unicast-response request; masking it lets QU
                // queries match the same as QM ones.
                int qclass = ((b[p + 2] << 8) | b[p + 3]) & 0x7FFF;  // strip QU bit
                p += 4;
                // Non-matching questions are still fully consumed so the cursor stays aligned for
                // the next question.
                if (!name.Equals(_fqdn, StringComparison.OrdinalIgnoreCase)) continue;
                if ((qtype == 1 || qtype == 255)                                  // A/ANY
                    && (qclass == 1 || qclass == 255))                            // IN/ANY
                    return true;
            }
        }
        catch { /* malformed packet: ignore */ }
        return false;
    }

    private static string ReadName(byte[] b, int len, ref int pos)
    {
        var sb = new StringBuilder();
        // resume records where the caller continues after the first compression pointer, because
        // the name's bytes in place end right after that two-byte pointer.
        int cursor = pos, resume = -1, guard = 0;
        // The 128-step guard stops a pointer loop, such as a pointer to itself, from spinning
        // forever; such names come back truncated.
        while (++guard <= 128 && cursor < len)
        {
            int l = b[cursor];
            if (l == 0) { cursor++; break; }
            if ((l & 0xC0) == 0xC0)                              // compression pointer
            {
                if (cursor + 1 >= len) break;
                // A pointer is a 14-bit offset from the packet start, e.g. bytes C0 0C point to
                // offset 12.
                int target = ((l & 0x3F) << 8) | b[cursor + 1];
                if (resume < 0) resume = cursor + 2;
                cursor = target;
                continue;
            }
            cursor++;
            // A label running past the received length ends the name early instead of reading
            // stale buffer bytes.
            if (cursor + l > len) break;
            if (sb.Length > 0) sb.Append('.');
            sb.Append(Encoding.ASCII.GetString(b, cursor, l));
            cursor += l;
        }
        // Without a pointer, the position is just past the terminating zero byte.
        pos = resume >= 0 ? resume : cursor;
        return sb.ToString();
    }

    // ---- DNS packet building (response) --------------------------------------------

    private byte[] BuildResponse(List<IPAddress> ips, int ttl)
    {
        using var ms = new MemoryStream();
        void U16(int v) { ms.WriteByte((byte)(v >> 8)); ms.WriteByte((byte)v); }
        void U32(long v) { ms.WriteByte((byte)(v >> 24)); ms.WriteByte((byte)(v >> 16)); ms.WriteByte((byte)(v >> 8)); ms.WriteByte((byte)v); }

        U16(0);                 // ID (0 for mDNS)
        // 0x8400 sets QR (response) and AA (authoritative) with every other flag clear.
        U16(0x8400);            // flags: QR=1, AA=1
        U16(0);                 // QDCOUNT
        // One A answer per LAN address, all under the same name.
        U16(ips.Count);         // ANCOUNT
        U16(0); U16(0);         // NS, AR

        byte[] name = EncodeName(_fqdn);
        foreach (var ip in ips)
        {
            ms.Write(name, 0, name.Length);
            U16(1);             // TYPE  A
            // 0x8001 is class IN with the cache-flush bit, telling peers to replace rather than
            // add to older records for this name.
            U16(0x8001);        // CLASS IN + cache-flush bit
            // TTL 120 s for normal answers; 0 marks the goodbye.
            U32(ttl);
            U16(4);
            ms.Write(ip.GetAddressBytes(), 0, 4);
        }
        return ms.ToArray();
    }

    private static byte[] EncodeName(string fqdn)
    {
        using var ms = new MemoryStream();
        // Empty labels are dropped so a stray dot never emits a zero length byte that would end
        // the name early.
        foreach (string label in fqdn.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            byte[] l = Encoding.ASCII.GetBytes(label);
            // The length is one byte, so each label is limited to 255 ASCII bytes before it wraps.
            ms.WriteByte((byte)l.Length);
            ms.Write(l, 0, l.Length);
        }
        ms.WriteByte(0);
        return ms.ToArray();
    }
}
