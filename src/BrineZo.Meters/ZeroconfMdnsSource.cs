using System.Net.Sockets;
using Makaretu.Dns;

namespace BrineZo.Meters;

/// <summary>
/// Browses mDNS for WLED's <c>_wled._tcp.local</c> and resolves each instance through its SRV and
/// A records to <c>http://ipv4:port/</c>. Never throws: a network that won't multicast, or a
/// cancelled browse, just finds what it found.
/// </summary>
public sealed class ZeroconfMdnsSource : IMdnsSource
{
    private static readonly DomainName Service = new("_wled._tcp.local");

    public async Task<IReadOnlyList<Uri>> BrowseAsync(TimeSpan scanTime, CancellationToken ct)
    {
        List<ResourceRecord> records = [];
        try
        {
            using var mdns = new MulticastService { UseIpv6 = false };
            mdns.AnswerReceived += (_, e) =>
            {
                lock (records)
                    records.AddRange(e.Message.Answers.Concat(e.Message.AdditionalRecords));
            };
            mdns.Start();
            mdns.SendQuery(Service, type: DnsType.PTR);
            await Task.Delay(scanTime / 2, ct);

            // Most meters answer the browse with their SRV and A records too; the rest are asked.
            lock (records)
            {
                List<DomainName> targets = [];
                foreach (var instance in Find<PTRRecord>(records, Service).Select(p => p.DomainName).ToList())
                {
                    if (Find<SRVRecord>(records, instance).FirstOrDefault() is { } srv)
                        targets.Add(srv.Target);
                    else
                        mdns.SendQuery(instance, type: DnsType.SRV);
                }
                foreach (var target in targets.Where(t => !Find<ARecord>(records, t).Any()))
                    mdns.SendQuery(target, type: DnsType.A);
            }
            await Task.Delay(scanTime / 2, ct);
        }
        catch (Exception)
        {
            // Sockets that can't be had, a network change mid-browse, a cancel: nothing more found.
        }

        lock (records)
            return Resolve(records);
    }

    /// <summary>Every announced instance that has a port and an IPv4 address, once each.</summary>
    internal static IReadOnlyList<Uri> Resolve(IReadOnlyList<ResourceRecord> records) =>
        Find<PTRRecord>(records, Service)
            .SelectMany(ptr => Find<SRVRecord>(records, ptr.DomainName))
            .SelectMany(srv => Find<ARecord>(records, srv.Target)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => new UriBuilder("http", a.Address.ToString(), srv.Port).Uri))
            .DistinctBy(u => u.AbsoluteUri)
            .ToList();

    private static IEnumerable<T> Find<T>(IEnumerable<ResourceRecord> records, DomainName name) where T : ResourceRecord =>
        records.OfType<T>().Where(r => r.Name == name);
}
