using TelreLia.Io.Dmx;

namespace TelreLia.Tests.Dmx;

public class HueClientTests
{
    [Fact]
    public async Task HueClient_PairsListsAreasAndStartsStopsStreaming()
    {
        await using var bridge = await HueBridgeStandIn.StartAsync();
        bridge.AddArea("ent-1", "Stage", 3, 0, 1);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var client = new HueClient(bridge.HostAndPort);

        var refused = await client.PairAsync(ct: cts.Token);
        Assert.False(refused.Success);
        Assert.True(refused.LinkButtonNotPressed);
        Assert.Null(refused.AppKey);
        Assert.Equal("link button not pressed", refused.Error);

        bridge.LinkButtonPressed = true;
        var paired = await client.PairAsync(ct: cts.Token);
        Assert.True(paired.Success);
        Assert.False(string.IsNullOrEmpty(paired.AppKey));
        Assert.False(string.IsNullOrEmpty(paired.ClientKey));

        var area = Assert.Single(await client.GetEntertainmentAreasAsync(paired.AppKey!, cts.Token));
        Assert.Equal(("ent-1", "Stage", "inactive"), (area.Id, area.Name, area.Status));
        Assert.Equal(new byte[] { 0, 1, 3 }, area.ChannelIds);

        await client.SetEntertainmentActiveAsync(paired.AppKey!, "ent-1", true, cts.Token);
        Assert.Equal("active", (await client.GetEntertainmentAreasAsync(paired.AppKey!, cts.Token))[0].Status);
        await client.SetEntertainmentActiveAsync(paired.AppKey!, "ent-1", false, cts.Token);
        Assert.Equal("inactive", (await client.GetEntertainmentAreasAsync(paired.AppKey!, cts.Token))[0].Status);
    }

    [Fact]
    public async Task HueClient_RefusedKeyOrUnknownAreaThrows()
    {
        await using var bridge = await HueBridgeStandIn.StartAsync();
        bridge.AddArea("ent-1", "Stage", 0);
        bridge.LinkButtonPressed = true;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var client = new HueClient(bridge.HostAndPort);
        var paired = await client.PairAsync(ct: cts.Token);

        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetEntertainmentAreasAsync("not-a-key", cts.Token));
        await Assert.ThrowsAsync<HttpRequestException>(() => client.SetEntertainmentActiveAsync(paired.AppKey!, "missing", true, cts.Token));
    }
}
