using System.Net;
using Makaretu.Dns;
using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Io.Network.Mdns;

namespace TelreLia.Tests.Network;

// The multicast side of MdnsService is left to a network namespace; these cover the bookkeeping and
// record parsing with the listener suppressed, so nothing here touches a network interface.
public sealed class NetworkMdnsTests
{
    [Fact]
    public void Watches_and_advertisements_are_tracked_by_normalised_type_until_disposed()
    {
        using var mdns = new MdnsService(NullLogger<MdnsService>.Instance) { SuppressNetworkForTests = true };

        var watch = mdns.Watch("_osc._udp.local.", _ => { });
        using var second = mdns.Watch("_OSC._udp", _ => { });
        var ad = mdns.Advertise(new MdnsAdvertisement("Stage", "_osc._udp.local", 9000, new Dictionary<string, string>()));
        mdns.Query("  ");

        Assert.Equal(["_osc._udp"], mdns.WatchedServiceTypes);
        Assert.Equal(1, mdns.AdvertisementCount);
        Assert.False(mdns.IsListenerRunning);
        Assert.Throws<ArgumentException>(() => mdns.Watch(".local", _ => { }));
        Assert.Throws<ArgumentException>(() => mdns.Advertise(new MdnsAdvertisement(" ", "_osc._udp", 1, new Dictionary<string, string>())));

        watch.Dispose();
        watch.Dispose();
        ad.Dispose();
        Assert.Equal(["_OSC._udp"], mdns.WatchedServiceTypes);
        Assert.Equal(0, mdns.AdvertisementCount);
    }

    [Fact]
    public void Announcements_become_instances_only_with_an_address()
    {
        var name = new DomainName("Stage Left._osc._udp.local");
        var records = new ResourceRecord[]
        {
            new SRVRecord { Name = name, Port = 9000, Target = new DomainName("stage-left.local") },
            new TXTRecord { Name = name, Strings = ["Role=fx", "role=ignored", "flag"] },
            new ARecord { Name = new DomainName("stage-left.local"), Address = IPAddress.Parse("192.0.2.10") },
        };

        var instance = MdnsService.TryParseInstance(name.ToString(), "_osc._udp", records);

        Assert.NotNull(instance);
        Assert.Equal(("Stage Left", "stage-left.local", 9000), (instance.InstanceName, instance.Hostname, instance.Port));
        Assert.Equal([IPAddress.Parse("192.0.2.10")], instance.Addresses);
        Assert.Equal("fx", instance.TxtRecords["ROLE"]);
        Assert.Single(instance.TxtRecords);
        Assert.Null(MdnsService.TryParseInstance(name.ToString(), "_osc._udp", records[..2]));
    }
}
