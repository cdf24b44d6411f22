// Part of the stand-in meter (MeterStandIn.cs): its mDNS announcement of _wled._tcp, which the
// program's ZeroconfMdnsSource browses for.
using System.Net;
using System.Net.NetworkInformation;
using Makaretu.Dns;

namespace StandIns.Meter;

/// <summary>
/// Announces the meter as a <c>_wled._tcp</c> instance at 127.0.0.1 and its port, and answers
/// browses for it. Only loopback interfaces are used; run it in a network namespace that has only
/// loopback (README) all the same, as the program's browse goes to every interface.
/// </summary>
public sealed class MeterMdns : IDisposable
{
    private readonly MulticastService _mdns;
    private readonly ServiceDiscovery _discovery;

    public MeterMdns(MeterOptions options, int port)
    {
        _mdns = new MulticastService(nics => nics.Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback))
        {
            UseIpv6 = false,
        };
        _discovery = new ServiceDiscovery(_mdns);
        _discovery.Advertise(new ServiceProfile($"brinezo-{options.Mac[^6..]}", "_wled._tcp", (ushort)port, [IPAddress.Loopback]));
        _mdns.Start();
    }

    public void Dispose()
    {
        _discovery.Dispose();
        _mdns.Dispose();
    }
}
