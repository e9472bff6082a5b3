/*
 * Plugin scripts open real sockets to a loopback peer run by the test itself. The LuaCapabilities
 * passed to StartAsync decide which of plugin.tcp and plugin.udp a script gets.
 * LuaRuntimeOptions.MaxOpenSockets limits how many sockets it may hold, and Stats.OpenSockets
 * reports the current count. Replies, and for TCP the remote close, come back on the script's
 * callbacks. The callbacks set variables that the test awaits with WaitForVariableAsync.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using TelreLia.Scripting.Runtime;

namespace TelreLia.Tests.Scripting;

public class LuaPluginNetworkTests
{
    [Fact]
    public async Task Tcp_ExchangesDataWithLoopbackServerAndReportsRemoteClose()
    {
        // Port 0 lets the operating system pick a free port, which is then read back from
        // LocalEndpoint.
        using var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var port = ((IPEndPoint)server.LocalEndpoint).Port;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // The fake server reads exactly the 4 bytes of "ping" and answers "pong". Leaving the
        // block disposes the client, which closes the connection and fires the script's on_close
        // callback.
        var serverTask = Task.Run(async () =>
        {
            using var client = await server.AcceptTcpClientAsync(cts.Token);
            var stream = client.GetStream();
            var buffer = new byte[4];
            await stream.ReadExactlyAsync(buffer, cts.Token);
            await stream.WriteAsync("pong"u8.ToArray(), cts.Token);
            return Encoding.ASCII.GetString(buffer);
        });
        // In a $$ raw string only double braces interpolate, so {{port}} is replaced and any
        // single Lua brace would stay literal.
        using var package = new TempLuaPackage($$"""
            function connect()
              local sock = plugin.tcp("127.0.0.1", {{port}})
              sock.on_data(function(data) plugin.set_variable("reply", data) end)
              sock.on_close(function(reason) plugin.set_variable("closed", reason) end)
              sock.send("ping")
            end
            """);
        var bindings = new RecordingLuaHostBindings();
        // Passing null keeps the default options, and only the Tcp capability is granted.
        await using var runtime = await package.StartAsync(bindings, null, LuaCapabilities.Tcp);

        await runtime.InvokeAsync("connect", []);

        Assert.Equal("ping", await serverTask);
        Assert.Equal("pong", await bindings.WaitForVariableAsync("reply"));
        Assert.Equal("connection closed by remote host", await bindings.WaitForVariableAsync("closed"));
        // Once the remote host has closed the connection, the socket no longer counts as open.
        Assert.Equal(0, runtime.Stats.OpenSockets);
    }

    [Fact]
    public async Task Udp_SendsToLoopbackServerAndReceivesItsReply()
    {
        using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)server.Client.LocalEndPoint!).Port;
        using var package = new TempLuaPackage($$"""
            function connect()
              local sock = plugin.udp("127.0.0.1", {{port}})
              sock.on_data(function(data) plugin.set_variable("reply", data) end)
              sock.send("hello")
            end
            """);
        var bindings = new RecordingLuaHostBindings();
        await using var runtime = await package.StartAsync(bindings, null, LuaCapabilities.Udp);

        await runtime.InvokeAsync("connect", []);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // The test receives first to learn which endpoint the script sent from, then replies to
        // that endpoint.
        var datagram = await server.ReceiveAsync(cts.Token);
        await server.SendAsync("world"u8.ToArray(), datagram.RemoteEndPoint, cts.Token);

        Assert.Equal("hello", Encoding.ASCII.GetString(datagram.Buffer));
        Assert.Equal("world", await bindings.WaitForVariableAsync("reply"));
        // The UDP socket has no close event, so it still counts as open.
        Assert.Equal(1, runtime.Stats.OpenSockets);
    }

    [Fact]
    public async Task Sockets_NeedTheCapabilityAndRespectMaxOpenSockets()
    {
        using var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var port = ((IPEndPoint)server.LocalEndpoint).Port;
        using var package = new TempLuaPackage($$"""
            function probe()
              local first = plugin.tcp("127.0.0.1", {{port}})
              local ok, err = pcall(plugin.tcp, "127.0.0.1", {{port}})
              return tostring(ok) .. " " .. err .. " udp=" .. tostring(plugin.udp)
            end
            """);
        var options = LuaRuntimeOptions.Default with { MaxOpenSockets = 1 };
        await using var runtime = await package.StartAsync(new RecordingLuaHostBindings(), options, LuaCapabilities.Tcp);

        var result = (await runtime.InvokeAsync("probe", [])).String;

        Assert.StartsWith("false ", result);
        Assert.Contains("MaxOpenSockets (1)", result);
        Assert.EndsWith("udp=nil", result);
    }
}
