using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using TelreLia.Core.Commands;
using TelreLia.Core.Modules;
using TelreLia.Core.Timecode;
using TelreLia.Io.Network;
using Tc = TelreLia.Core.Timecode.Timecode;

namespace TelreLia.Tests.Network;

public sealed class NetworkOscTests
{
    private sealed class AllowAll : IPermissionService
    {
        public bool HasPermission(string role, string permission) => true;
    }

    private static (ICommandBus Bus, ChannelReader<(string Id, Dictionary<string, object> Args)> Seen) BusWith(params string[] commandIds)
    {
        var registry = new CommandRegistry();
        var seen = Channel.CreateUnbounded<(string, Dictionary<string, object>)>();
        foreach (var id in commandIds)
        {
            registry.Register(new Command
            {
                Id = id,
                Summary = id,
                Handler = (_, args, _) =>
                {
                    seen.Writer.TryWrite((id, args));
                    return Task.FromResult(CommandResult.Ok());
                },
            });
        }

        return (new CommandBus(registry, new AllowAll()), seen.Reader);
    }

    private static int FreeUdpPort()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    private static byte[] Bundle(params OscMessage[] messages)
    {
        var bytes = new List<byte>(Encoding.ASCII.GetBytes("#bundle\0"));
        bytes.AddRange(new byte[] { 0, 0, 0, 0, 0, 0, 0, 1 }); // time tag "immediately"
        foreach (var element in messages.Select(m => m.ToBytes()))
        {
            var length = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(length, element.Length);
            bytes.AddRange(length);
            bytes.AddRange(element);
        }

        return bytes.ToArray();
    }

    [Fact]
    public async Task Osc_messages_and_bundles_over_udp_reach_the_command_bus_for_enabled_modules()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var (bus, seen) = BusWith("audio.volume", "timecode.goto", "dmx.virtual.set");
        var port = FreeUdpPort();
        await using var endpoint = new OscEndpoint(port, bus, bindAddress: "127.0.0.1",
            enabledModules: [OscEndpoint.Modules.Audio, OscEndpoint.Modules.Timecode], throwOnBindFailure: true);
        await endpoint.OpenAsync(cts.Token);
        using var sender = new UdpClient();
        var target = new IPEndPoint(IPAddress.Loopback, port);

        // The dmx module is not enabled on this endpoint, so this one is dropped.
        var dmx = OscMessage.Create("/bpss/dmx/virtual/v1/set", 1, 255).ToBytes();
        await sender.SendAsync(dmx, target, cts.Token);
        var single = OscMessage.Create("/bpss/audio/player/7/volume", 0.5f).ToBytes();
        await sender.SendAsync(single, target, cts.Token);
        var bundle = Bundle(
            OscMessage.Create("/bpss/timecode/Main/goto", "01:00:00:00"),
            OscMessage.Create("/script/house-lights"));
        await sender.SendAsync(bundle, target, cts.Token);

        var first = await seen.ReadAsync(cts.Token);
        var second = await seen.ReadAsync(cts.Token);
        var byId = new[] { first, second }.ToDictionary(c => c.Id, c => c.Args);
        Assert.Equal(["audio.volume", "timecode.goto"], byId.Keys.Order());
        Assert.Equal("7", byId["audio.volume"]["playerId"]);
        Assert.Equal(0.5f, byId["audio.volume"]["volume"]);
        Assert.Equal("Main", byId["timecode.goto"]["arg0"]);
        Assert.Equal("01:00:00:00", byId["timecode.goto"]["arg1"]);
        Assert.False(seen.TryRead(out _));
    }

    [Fact]
    public void Messages_with_standard_argument_types_parse_in_step()
    {
        var data = new List<byte>();
        data.AddRange("/cue\0\0\0\0"u8.ToArray());
        data.AddRange(",dhbNitS\0\0\0\0"u8.ToArray());
        var buffer = new byte[8];
        BinaryPrimitives.WriteDoubleBigEndian(buffer, 1.5);
        data.AddRange(buffer);
        BinaryPrimitives.WriteInt64BigEndian(buffer, 42L);
        data.AddRange(buffer);
        data.AddRange(new byte[] { 0, 0, 0, 3, 7, 8, 9, 0 }); // blob of 3 bytes, padded to 4
        data.AddRange(new byte[] { 0, 0, 0, 5 });
        BinaryPrimitives.WriteInt64BigEndian(buffer, 1L << 32); // time tag: one second past the epoch
        data.AddRange(buffer);
        data.AddRange("go\0\0"u8.ToArray());

        var message = OscMessage.Parse(data.ToArray());

        Assert.NotNull(message);
        Assert.Equal(1.5, message.Arguments[0]);
        Assert.Equal(42L, message.Arguments[1]);
        Assert.Equal(new byte[] { 7, 8, 9 }, message.Arguments[2]);
        Assert.Equal(5, message.GetInt(3));
        Assert.Equal(1L << 32, message.Arguments[4]);
        Assert.Equal("go", message.GetString(5));
        Assert.Equal(6, message.Arguments.Count);
    }

    [Fact]
    public async Task Timecode_output_sends_each_slot_update_to_the_udp_target()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var slots = new TimecodeSlotManager();
        var slot = slots.CreateSlot("Main", FrameRate.Fps25);
        await using var output = new OscTimecodeOutputEndpoint(slots, (IPEndPoint)listener.Client.LocalEndPoint!);
        await output.OpenAsync(cts.Token);

        slots.GotoTimecode(slot.Id, new Tc(1, 2, 3, 4));

        var received = await listener.ReceiveAsync(cts.Token);
        var message = OscMessage.Parse(received.Buffer);
        Assert.NotNull(message);
        Assert.Equal($"/bpss/timecode/{slot.Id}/current", message.Address);
        Assert.Equal(new object[] { 1, 2, 3, 4 }, message.Arguments);

        await output.CloseAsync(cts.Token);
        slots.GotoTimecode(slot.Id, new Tc(1, 2, 3, 5));
        Assert.Equal(0, listener.Available);
    }

    [Theory]
    [InlineData("timecode.setframerate", "/bpss/timecode/Main/framerate")]
    [InlineData("timecode.gotoAndPlay", "/bpss/timecode/Main/gotoAndPlay")]
    [InlineData("audio.cartwall.trigger", "/bpss/audio/cartwall/P1/2/3/down")]
    [InlineData("audio.playlist.playItem", "/bpss/audio/playlist/P1/item/I9/play")]
    [InlineData("audio.tone.start", "/bpss/audio/E1/tone/start")]
    [InlineData("intercom.llm.listen", "/bpss/intercom/llm/B1/ptl-down")]
    [InlineData("lighting.scene.recall", "/bpss/lighting/scene/recall")]
    public void Catalogued_addresses_resolve_back_to_their_command(string commandId, string concrete)
    {
        var info = OscAddressCatalog.Describe(commandId);

        var values = concrete.Split('/');
        var pattern = info.Address.Split('/');
        Assert.Equal(pattern.Length, values.Length);
        var captured = pattern.Zip(values).Where(p => p.First.StartsWith('{')).Select(p => p.First.Trim('{', '}'));
        Assert.Equal(info.PathArgs, captured);
        Assert.Equal(commandId, OscEndpoint.ResolveOscCommand(OscMessage.Create(concrete)).commandId);
    }
}
