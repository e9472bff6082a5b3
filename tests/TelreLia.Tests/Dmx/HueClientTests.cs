using TelreLia.Io.Dmx;

namespace TelreLia.Tests.Dmx;

public class HueClientTests
{
    [Fact]
    public async Task HueClient_RefusedKeyOrUnknownAreaThrows()
    {
        await using var bridge = await HueBridgeStandIn.StartAsync();
        bridge.AddArea("ent-1", "Stage", 0);
        bridge.LinkButtonPressed = true;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var client = new HueClient(bridge.HostAndPort);
        // Pairing succeeds only because LinkButtonPressed was set above.
        var paired = await client.PairAsync(ct: cts.Token);

        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetEntertainmentAreasAsync("not-a-key", cts.Token));
        await Assert.ThrowsAsync<HttpRequestException>(() => client.SetEntertainmentActiveAsync(paired.AppKey!, "missing", true, cts.Token));
    }
}
