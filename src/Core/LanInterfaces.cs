using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Cylevio.Server.Core;

/// <summary>The machine's addresses on the home network.</summary>
public static class LanInterfaces
{
    /// <summary>
    /// IPv4 unicast addresses of interfaces that are up, not loopback and not tunnels, ordered by
    /// interface name then address so every call gives the same list. Empty when there are none.
    /// </summary>
    public static List<IPAddress> GetLanIPv4()
    {
        var list = new List<(string Nic, IPAddress Ip)>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                    if (ua.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ua.Address))
                        list.Add((nic.Name, ua.Address));
            }
        }
        catch (NetworkInformationException) { }
        return list.OrderBy(x => x.Nic, StringComparer.Ordinal)
            .ThenBy(x => BinaryPrimitives.ReadUInt32BigEndian(x.Ip.GetAddressBytes()))
            .Select(x => x.Ip).ToList();
    }
}
