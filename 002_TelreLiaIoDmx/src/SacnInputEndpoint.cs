/*
 * Receives sACN DMX data, sharing one UDP socket on port 5568 among all input endpoints that use
 * the same bind-address string. OpenAsync looks up or creates a receiver in a static registry and
 * registers the endpoint with it. The first registration binds the socket and starts a background
 * receive loop. Multicast groups are joined per universe with a reference count. The loop hands
 * each datagram to a snapshot of the registered endpoints, and each endpoint filters by universe,
 * drops a repeated sequence number, and updates its 512-channel buffer before raising
 * DataReceived. CloseAsync unregisters the endpoint and disposes the receiver once no endpoints
 * remain.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using TelreLia.Core.Endpoints;

namespace TelreLia.Io.Dmx;

public class SacnInputEndpoint : EndpointBase, IDmxInputEndpoint
{
    /// <summary>
    /// Held across the whole lookup-and-register and unregister-and-remove sequences, so a receiver
    /// cannot be removed from the registry while another endpoint is registering with it.
    /// </summary>
    private static readonly object ReceiversLock = new();
    /// <summary>
    /// Keys are bind-address strings compared case-insensitively; the first endpoint opened on an
    /// address creates the entry, and the last one closed removes it.
    /// </summary>
    private static readonly Dictionary<string, SacnInputReceiver> Receivers = new(StringComparer.OrdinalIgnoreCase);
    
    private readonly bool _useMulticast;
    private readonly string _bindAddress;
    private readonly ILogger<SacnInputEndpoint>? _logger;
    
    /// <summary>
    /// Non-null only between a successful OpenAsync and CloseAsync; CloseAsync uses it to decide
    /// whether there is anything to unregister.
    /// </summary>
    private SacnInputReceiver? _receiver;
    
    private const int SacnPort = 5568;

    private sealed class SacnInputReceiver : IDisposable
    {
        private readonly string _bindAddress;
        private readonly ILogger<SacnInputEndpoint>? _logger;
        
        private UdpClient? _udp;
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Guards the endpoint set, the subscription counts and the socket and token fields, which
        /// are touched by both callers and the receive loop.
        /// </summary>
        private readonly object _lock = new();
        
        private readonly HashSet<SacnInputEndpoint> _endpoints = new();
        /// <summary>
        /// Maps a universe to the number of registered multicast endpoints on it; the group is
        /// joined when the count goes from 0 to 1 and dropped when it falls back to 0.
        /// </summary>
        private readonly Dictionary<int, int> _multicastSubscriptions = new();

        public SacnInputReceiver(string bindAddress, ILogger<SacnInputEndpoint>? logger)
        {
            _bindAddress = bindAddress;
            _logger = logger;
        }

        public bool IsEmpty
        {
            get
            {
                lock (_lock) return _endpoints.Count == 0;
            }
        }

        public void Register(SacnInputEndpoint endpoint)
        {
            lock (_lock)
            {
                // A second registration of the same endpoint returns here, so it never adds a
                // second multicast reference.
                if (!_endpoints.Add(endpoint)) return;
                
                try
                {
                    // Start UDP if this is the first endpoint
                    if (_udp == null)
                    {
                        _udp = new UdpClient();
                        // Address reuse is set before Bind so that other sockets can also bind
                        // port 5568.
                        _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                        _udp.ExclusiveAddressUse = false;
                        _udp.Client.Bind(new IPEndPoint(IPAddress.Parse(_bindAddress), SacnPort));
                        
                        _cts = new CancellationTokenSource();
                        // The loop is not awaited; it receives the client and token as arguments,
                        // so it keeps working on its own references after Dispose nulls the
                        // fields.
                        _ = ReceiveLoopAsync(_udp, _cts.Token);
                    }

                    // Join multicast group if needed
                    if (endpoint._useMulticast)
                    {
                        AddMulticastSubscription(endpoint.Universe);
                    }
                }
                catch
                {
                    // Rolls back the registration when binding or joining throws, so the caller
                    // can see the receiver is empty and discard it.
                    _endpoints.Remove(endpoint);
                    throw;
                }
            }
        }

        public void Unregister(SacnInputEndpoint endpoint)
        {
            lock (_lock)
            {
                if (!_endpoints.Remove(endpoint)) return;

                if (endpoint._useMulticast)
                {
                    RemoveMulticastSubscription(endpoint.Universe);
                }
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _cts?.Cancel();
                _udp?.Dispose();
                _cts?.Dispose();
                _cts = null;
                _udp = null;
                _multicastSubscriptions.Clear();
            }
        }

        private void AddMulticastSubscription(int universe)
        {
            // Already joined for this universe, so only the count is raised.
            if (_multicastSubscriptions.TryGetValue(universe, out var count))
            {
                _multicastSubscriptions[universe] = count + 1;
                return;
            }

            try
            {
                // A failed join is logged, not thrown, and no count is stored; the endpoint stays
                // registered, and its later Unregister finds no entry and skips the drop.
                _udp!.JoinMulticastGroup(GetMulticastAddress(universe));
                _multicastSubscriptions[universe] = 1;
            }
            catch (Exception ex)
            {
                 _logger?.LogWarning(ex, "Failed to join sACN multicast group for universe {Universe}", universe);
            }
        }

        private void RemoveMulticastSubscription(int universe)
        {
             // Returns with nothing to do when the group was never joined, including after a
             // failed join.
             if (!_multicastSubscriptions.TryGetValue(universe, out var count)) return;
             
             if (count > 1)
             {
                 _multicastSubscriptions[universe] = count - 1;
             }
             else
             {
                 _multicastSubscriptions.Remove(universe);
                 try
                 {
                     _udp?.DropMulticastGroup(GetMulticastAddress(universe));
                 }
                 catch { }
             }
        }

        private async Task ReceiveLoopAsync(UdpClient udp, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var result = await udp.ReceiveAsync(ct);
                    
                    // Dispatch to all endpoints - they will filter by their own universe
                    SacnInputEndpoint[] targets;
                    lock (_lock)
                    {
                        // Snapshot taken under the lock so ProcessPacket runs outside it, and a
                        // Register or Unregister during dispatch does not alter the collection
                        // being iterated.
                        targets = _endpoints.ToArray();
                    }
                    
                    foreach (var endpoint in targets)
                    {
                        endpoint.ProcessPacket(result.Buffer);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from Dispose ends the loop.
                    break;
                }
                catch (ObjectDisposedException)
                {
                    // The socket was disposed by Dispose while a receive was pending.
                    break;
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.Interrupted)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Any other error, including an exception thrown by a DataReceived handler, is
                    // logged and the loop keeps receiving; the remaining endpoints in that
                    // snapshot miss the packet.
                    _logger?.LogWarning(ex, "Error receiving sACN packet");
                }
            }
        }
    }

    /// <summary>
    /// Gets the endpoint kind (always Input).
    /// </summary>
    public override EndpointKind Kind => EndpointKind.Input;

    /// <summary>
    /// Gets the direction (always Input).
    /// </summary>
    public override EndpointDirection Direction => EndpointDirection.Input;

    /// <summary>
    /// Gets the provider type identifier.
    /// </summary>
    public override string ProviderType => "sacn-in";

    /// <summary>
    /// The target universe this endpoint is listening on.
    /// </summary>
    public int Universe { get; }

    /// <summary>
    /// Number of packets received.
    /// </summary>
    public long PacketCount { get; private set; }

    /// <summary>
    /// Timestamp of last received data.
    /// </summary>
    public DateTime? LastDataReceived { get; private set; }

    public event EventHandler<DmxDataEventArgs>? DataReceived;

    public SacnInputEndpoint(
        int universe,
        bool useMulticast = true,
        string bindAddress = "0.0.0.0",
        string? name = null,
        ILogger<SacnInputEndpoint>? logger = null)
        : base(name ?? $"sACN In Universe {universe}")
    {
        Universe = universe;
        _useMulticast = useMulticast;
        // A blank address falls back to binding on all interfaces.
        _bindAddress = string.IsNullOrWhiteSpace(bindAddress) ? "0.0.0.0" : bindAddress;
        _logger = logger;
    }

    public override Task OpenAsync(CancellationToken ct = default)
    {
        lock (ReceiversLock)
        {
            if (!Receivers.TryGetValue(_bindAddress, out var receiver))
            {
                receiver = new SacnInputReceiver(_bindAddress, _logger);
                Receivers.Add(_bindAddress, receiver);
            }
            
            try
            {
                receiver.Register(this);
            }
            catch
            {
                // Cleanup if receiver is now empty (failed at startup)
                if (receiver.IsEmpty)
                {
                    // Reached only when registration failed and left the receiver with no
                    // endpoints. It is taken out of the registry before disposal so the next
                    // OpenAsync builds a fresh one.
                    Receivers.Remove(_bindAddress);
                    receiver.Dispose();
                }
                throw;
            }
            // Assigned only after Register succeeded, so a failed open leaves the endpoint
            // unattached.
            _receiver = receiver;
        }

        _logger?.LogInformation("sACN input listening on {Bind}:{Port} for universe {Universe} (multicast: {Multicast})", 
            _bindAddress, SacnPort, Universe, _useMulticast);

        return base.OpenAsync(ct);
    }

    public override async Task CloseAsync(CancellationToken ct = default)
    {
        SacnInputReceiver? receiverToDispose = null;

        lock (ReceiversLock)
        {
            if (_receiver != null)
            {
                receiverToDispose = _receiver;
                // Also releases this endpoint's multicast reference for its universe.
                receiverToDispose.Unregister(this);
                
                _receiver = null;
                
                if (receiverToDispose.IsEmpty)
                {
                     Receivers.Remove(_bindAddress);
                     // Disposing cancels the token and closes the socket, which ends that
                     // receiver's loop.
                     receiverToDispose.Dispose();
                }
            }
        }

        await base.CloseAsync(ct);
    }

    /// <summary>
    /// Gets a copy of the current channel values (512 channels).
    /// </summary>
    public byte[] GetChannelsCopy() => (byte[])_current.Clone();

    #region Private Methods

    private static IPAddress GetMulticastAddress(int universe)
    {
        var highByte = (universe >> 8) & 0xFF;
        var lowByte = universe & 0xFF;
        return IPAddress.Parse($"239.255.{highByte}.{lowByte}");
    }

    private void ProcessPacket(byte[] data)
    {
        var packet = SacnPacket.Parse(data);
        // A null result means SacnPacket.Parse did not accept the datagram.
        if (packet == null) return;

        // Filter by universe
        if (packet.Universe != Universe) return;

        // Only process DMX data packets
        if (!packet.IsValidDmxData) return;
        
        // Check sequence number to reject repeated packets
        string key = $"{packet.Cid}:{packet.Universe}";
        // Sequence state is kept per source CID and universe. Only an exact repeat of the previous
        // number is dropped: after 255, a 0 is accepted, and so is an older number that arrives
        // out of order.
        lock (_seqLock) 
        {
            if (_lastSequence.TryGetValue(key, out byte lastSeq))
            {
                // sACN sequence numbers can wrap around 256
                // We consider a packet "new" if it's not the same as the last one
                if (packet.SequenceNumber == lastSeq) return;
            }
            _lastSequence[key] = packet.SequenceNumber;
        }

        // Update current channels
        var source = packet.DmxData.AsSpan(0, Math.Min(packet.DmxData.Length, 512));
        // Copies up to 512 bytes starting at channel 0. A 100-byte payload overwrites channels 0
        // to 99 and leaves 100 to 511 holding earlier values.
        source.CopyTo(_current);
        
        PacketCount++;
        LastDataReceived = DateTime.UtcNow;

        // Handlers run on the receive loop's thread and each one gets its own clone of the buffer.
        DataReceived?.Invoke(this, new DmxDataEventArgs
        {
            Universe = Universe,
            Data = (byte[])_current.Clone()
        });
    }

    // Track sequence numbers per Source CID + Universe
    private readonly Dictionary<string, byte> _lastSequence = new();
    /// <summary>
    /// Guards the sequence dictionary.
    /// </summary>
    private readonly object _seqLock = new();
    /// <summary>
    /// Holds the latest channel image; all 512 channels start at zero.
    /// </summary>
    private readonly byte[] _current = new byte[512];

    #endregion
}
