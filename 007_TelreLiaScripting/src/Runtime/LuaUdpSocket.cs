using System.Net;
using System.Net.Sockets;
using MoonSharp.Interpreter;

namespace TelreLia.Scripting.Runtime;

/// <summary>
/// A UDP socket owned by a Lua instance — the real implementation behind
/// sock.udp(host, port) and plugin.udp_listen(port, handler).
///
/// Same callback contract as LuaTcpSocket: all on_data/on_close callbacks
/// run on the instance's scheduling channel, never on the receive loop.
/// </summary>
internal sealed class LuaUdpSocket : ILuaSocket
{
    private readonly LuaInstanceRuntime _runtime;
    private readonly UdpClient _client;
    private readonly bool _listener;
    private readonly int _listenPort;
    private readonly CancellationTokenSource _cts = new();
    private long _registryId;
    private long _pendingSendBytes;
    private volatile Closure? _onData;
    private volatile Closure? _onClose;
    private int _closed;

    private LuaUdpSocket(LuaInstanceRuntime runtime, UdpClient client, bool listener,
        int listenPort = -1)
    {
        _runtime = runtime;
        _client = client;
        _listener = listener;
        _listenPort = listenPort;
    }

    /// <summary>
    /// sock.udp(host, port [, opts]). A connected UDP client: datagrams sent
    /// without an explicit endpoint go to host:port, and only datagrams from
    /// that endpoint are delivered (the OS filters on a connected socket).
    /// localInterface binds the socket AND pins the outgoing interface — a
    /// multicast join uses the OS default route otherwise, which on a
    /// multi-NIC machine is not where gear answering ArtPoll is attached.
    /// </summary>
    public static LuaUdpSocket Connect(LuaInstanceRuntime runtime, string host,
        int port, string? localInterface = null)
    {
        // Capacity is checked before the socket exists, so a refused request leaves nothing to
        // clean up.
        runtime.SocketRegistry.EnsureSocketCapacity("plugin.udp");
        var client = new UdpClient();
        try
        {
            if (localInterface is not null)
            {
                var local = IPAddress.Parse(localInterface);
                // Port 0 lets the OS pick an ephemeral local port on that interface.
                client.Client.Bind(new IPEndPoint(local, 0));
                // For multicast targets the outgoing interface is chosen
                // separately from the bind (IP_MULTICAST_IF); binding alone
                // does not redirect multicast egress on any OS.
                if (IPAddress.TryParse(host, out var target)
                    && target.AddressFamily == AddressFamily.InterNetwork
                    && IsIPv4Multicast(target))
                {
                    client.Client.SetSocketOption(
                        SocketOptionLevel.IP, SocketOptionName.MulticastInterface,
                        local.GetAddressBytes());
                }
            }
            // host is resolved here. A bad host or a parse failure of localInterface disposes the
            // client through the catch below.
            client.Connect(host, port);
        }
        catch
        {
            client.Dispose();
            throw;
        }
        var socket = new LuaUdpSocket(runtime, client, listener: false);
        socket.Start();
        return socket;
    }

    private static bool IsIPv4Multicast(IPAddress address)
    {
        byte first = address.GetAddressBytes()[0];
        return first >= 224 && first <= 239;
    }

    /// <summary>
    /// plugin.udp_listen(port, handler [, opts]). Binds to 0.0.0.0:port and
    /// delivers from every sender; handler receives (data, from_ip, from_port).
    /// ArtNet devices discover each other and controllers this way — clients
    /// broadcast ArtPoll to port 6454, and you must ListenUDP there to be
    /// seen.
    ///
    /// multicast_group additionally joins that IPv4 multicast group on
    /// multicast_interface (else on the OS default): ArtPollReply is a
    /// multicast destination under the Art-Net v4 discovery optimization, so
    /// a controller can only observe replies by joining 239.255.255.0:6454.
    /// Plain unicast listening observes nothing once the device has entered
    /// multicast reply mode.
    /// </summary>
    public static LuaUdpSocket Listen(LuaInstanceRuntime runtime, int port,
        Closure handler, string? multicastGroup = null,
        string? multicastInterface = null)
    {
        var registry = runtime.SocketRegistry;
        registry.EnsureSocketCapacity("plugin.udp_listen");
        // The port is reserved before binding, so any failure below must release it. The catch
        // does that, and so does CloseWithReason on a listener.
        registry.ReserveListenerPort(port);
        UdpClient? client = null;
        try
        {
            if (multicastGroup is not null)
            {
                // ReuseAddress: two processes may deliberately share
                // gear port 6454.
                client = new UdpClient();
                client.Client.SetSocketOption(SocketOptionLevel.Socket,
                    SocketOptionName.ReuseAddress, true);
                client.Client.Bind(new IPEndPoint(IPAddress.Any, port));
                // JoinMulticastGroup(group, iface) pins particular local NIC;
                // the single-arg overload lets the OS choose one.
                if (multicastInterface is not null)
                {
                    client.JoinMulticastGroup(IPAddress.Parse(multicastGroup),
                        IPAddress.Parse(multicastInterface));
                }
                else
                {
                    client.JoinMulticastGroup(IPAddress.Parse(multicastGroup));
                }
            }
            else
            {
                client = new UdpClient(new IPEndPoint(IPAddress.Any, port));
            }
        }
        catch
        {
            client?.Dispose();
            registry.ReleaseListenerPort(port);
            throw;
        }
        var socket = new LuaUdpSocket(runtime, client, listener: true, listenPort: port);
        // The handler is set before Start, so datagrams arriving as soon as the loop runs are not
        // dropped as early arrivals.
        socket._onData = handler;
        socket.Start();
        return socket;
    }

    private void Start()
    {
        _registryId = _runtime.SocketRegistry.Register(this);
        _ = ReceiveLoopAsync();
    }

    private async Task ReceiveLoopAsync()
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var result = await _client.ReceiveAsync(_cts.Token).ConfigureAwait(false);
                // The callback is read once into a local, so a concurrent OnData cannot change it
                // between the null check and the post.
                var onData = _onData;
                if (onData is null)
                    continue; // late subscription: datagrams before on_data drop (UDP semantics)

                if (_listener)
                {
                    // Only listeners pass the sender, because a connected client only receives
                    // datagrams from its one peer.
                    _runtime.PostClosure("udp on_data", onData, new object[]
                    {
                        result.Buffer,
                        result.RemoteEndPoint.Address.ToString(),
                        result.RemoteEndPoint.Port,
                    });
                }
                else
                {
                    _runtime.PostClosure("udp on_data", onData,
                        new object[] { result.Buffer });
                }
            }
        }
        catch (OperationCanceledException)
        {
            // close()
        }
        catch (ObjectDisposedException)
        {
            // close() disposed the client while a receive was pending
        }
        catch (Exception ex)
        {
            CloseWithReason(_cts.IsCancellationRequested ? null
                : $"receive failed: {ex.Message}");
        }
    }

    public void Send(byte[] payload)
    {
        if (Volatile.Read(ref _closed) != 0)
            throw new ScriptRuntimeException("sock.send: socket is closed");
        // A listener is not connected, so it has no default endpoint to send to.
        if (_listener)
            throw new ScriptRuntimeException(
                "sock.send: a udp_listen socket cannot send");
        if (Interlocked.Add(ref _pendingSendBytes, payload.Length)
            > _runtime.Options.MaxPendingSendBytes)
        {
            Interlocked.Add(ref _pendingSendBytes, -payload.Length);
            throw new ScriptRuntimeException(
                $"sock.send: MaxPendingSendBytes ({_runtime.Options.MaxPendingSendBytes}) exceeded");
        }
        // Sends are not queued. Each one is a fire-and-forget SendAsync, and the continuation
        // gives back its bytes whether it succeeded, failed or was cancelled.
        _ = _client.SendAsync(payload, _cts.Token).AsTask().ContinueWith(
            _ => Interlocked.Add(ref _pendingSendBytes, -payload.Length),
            TaskScheduler.Default);
    }

    public void OnData(Closure handler) => _onData = handler;

    public void OnClose(Closure handler) => _onClose = handler;

    public void Close() => CloseWithReason(null);

    public void ForceClose() => CloseWithReason(null);

    private void CloseWithReason(string? reason)
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0)
            return;

        _cts.Cancel();
        try { _client.Close(); }
        catch { /* already closing */ }

        _runtime.SocketRegistry.Remove(_registryId);
        // A connected client never reserves a port, so only listeners release one.
        if (_listener && _listenPort >= 0)
            _runtime.SocketRegistry.ReleaseListenerPort(_listenPort);

        var onClose = _onClose;
        // Unlike TCP, a reason that arrives before on_close is registered is not stored, so a late
        // handler never hears about it.
        if (reason is not null && onClose is not null)
            _runtime.PostClosure("udp on_close", onClose, new object[] { reason });
        _cts.Dispose();
    }
}
