// Part of the stand-in for Haukcode.StreamDeck (the package is not served and the hardware can't be had
// here): a device connection to a VirtualStreamDeck found at a fixed address (USB serial or dock host
// and port). It connects whenever a deck is plugged at that address and drops when it is unplugged.
using System.Reactive.Subjects;
using Haukcode.StreamDeck.Models;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Haukcode.StreamDeck;

/// <summary>
/// A connection to the simulated deck plugged at one address.
/// </summary>
internal sealed class StreamDeckDevice : IStreamDeckDevice
{
    private readonly Func<VirtualStreamDeck?> _locate;
    private readonly byte? _initialBrightness;
    private readonly object _lock = new();
    private readonly Subject<ConnectionState> _connection = new();
    private readonly Subject<bool[]> _buttons = new();
    private readonly Subject<bool[]> _encoderPresses = new();
    private readonly Subject<sbyte[]> _encoderRotations = new();
    private DeviceInfo? _info;
    private string _serial;
    private VirtualStreamDeck? _attached;
    private bool _started;
    private bool _disposed;

    /// <param name="locate">Finds the deck plugged at this connection's address, or null.</param>
    /// <param name="known">The deck found when the connection was made, whose shape it reports before connecting.</param>
    /// <param name="initialBrightness">Backlight set on every connect, when given.</param>
    public StreamDeckDevice(Func<VirtualStreamDeck?> locate, VirtualStreamDeck? known, byte? initialBrightness = null)
    {
        _locate = locate;
        _info = known?.Info;
        _serial = known?.SerialNumber ?? "";
        _initialBrightness = initialBrightness;
    }

    public IObservable<ConnectionState> Connection => _connection;
    public IObservable<bool[]> ButtonStates => _buttons;
    public IObservable<bool[]> EncoderPresses => _encoderPresses;
    public IObservable<sbyte[]> EncoderRotations => _encoderRotations;

    public DeviceModel Model => _info?.Model ?? default;
    public string SerialNumber => _serial;
    public int KeyCount => _info?.KeyCount ?? 0;
    public int EncoderCount => _info?.EncoderCount ?? 0;
    public int LcdStripWidth => _info?.LcdWidth ?? 0;
    public int LcdStripHeight => _info?.LcdHeight ?? 0;
    public int KeyImageWidth => _info?.KeyImageSize ?? 0;
    public int KeyImageHeight => _info?.KeyImageSize ?? 0;
    public bool HasTouchDisplay => LcdStripWidth > 0;

    public void Start()
    {
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_started) return;
            _started = true;
        }
        VirtualStreamDeck.BusChanged += Reconnect;
        if (!ReconnectCore())
            _connection.OnNext(ConnectionState.Disconnected);
    }

    /// <summary>Follows the bus: attaches to the deck now plugged at the address, or drops a deck that left.</summary>
    private void Reconnect() => _ = ReconnectCore();

    private bool ReconnectCore()
    {
        VirtualStreamDeck? dropped = null, joined = null;
        lock (_lock)
        {
            if (_disposed) return false;
            var found = _locate();
            if (ReferenceEquals(found, _attached)) return found is not null;
            dropped = _attached;
            _attached = joined = found;
            if (found is not null)
            {
                _info = found.Info;
                _serial = found.SerialNumber;
            }
        }
        if (dropped is not null)
        {
            dropped.Detach(this);
            _connection.OnNext(ConnectionState.Disconnected);
        }
        if (joined is not null)
        {
            if (_initialBrightness is { } b) joined.SetBrightness(b);
            joined.Attach(this);
            _connection.OnNext(ConnectionState.Connected);
        }
        return joined is not null;
    }

    internal void OnButtons(bool[] states) => _buttons.OnNext(states);
    internal void OnEncoderPresses(bool[] states) => _encoderPresses.OnNext(states);
    internal void OnEncoderRotations(sbyte[] deltas) => _encoderRotations.OnNext(deltas);

    public Task SetBrightnessAsync(byte percent, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Deck().SetBrightness(percent);
        return Task.CompletedTask;
    }

    public Task SetKeyImageAsync(int keyIndex, Image<Rgba32> image)
    {
        Deck().ShowKey(keyIndex, image);
        return Task.CompletedTask;
    }

    public Task SetLcdImageAsync(Image<Rgba32> image)
    {
        Deck().ShowLcd(image);
        return Task.CompletedTask;
    }

    public Task ResetAsync()
    {
        Deck().Clear();
        return Task.CompletedTask;
    }

    private VirtualStreamDeck Deck()
    {
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _attached ?? throw new InvalidOperationException("Stream Deck is not connected");
        }
    }

    public ValueTask DisposeAsync()
    {
        VirtualStreamDeck? attached;
        lock (_lock)
        {
            if (_disposed) return ValueTask.CompletedTask;
            _disposed = true;
            attached = _attached;
            _attached = null;
        }
        VirtualStreamDeck.BusChanged -= Reconnect;
        attached?.Detach(this);
        _connection.OnCompleted();
        _buttons.OnCompleted();
        _encoderPresses.OnCompleted();
        _encoderRotations.OnCompleted();
        return ValueTask.CompletedTask;
    }
}
