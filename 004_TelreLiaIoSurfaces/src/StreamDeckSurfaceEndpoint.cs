/*
 * Binds a Stream Deck, opened over USB or through a network dock, to one deck so that key presses,
 * encoder presses and rotations become trigger calls on the IDeckSurfaceHost. The host's deck,
 * view and feedback events drive repaints of the key images and the encoder LCD strip. OpenAsync
 * wires the device and host events, waits a bounded time for a connection, resolves the key grid
 * and renders; CloseAsync undoes this. Every visual change goes through RequestRender, which
 * coalesces requests into one RenderAllAsync pass. An optional PIN lock replaces page keys with a
 * keypad and blocks page input.
 */
using System.Reactive;
using Haukcode.StreamDeck;
using Haukcode.StreamDeck.Imaging;
using Haukcode.StreamDeck.Models;
using Haukcode.StreamDeck.Network;
using Microsoft.Extensions.Logging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using TelreLia.Core.Decks;
using TelreLia.Core.Endpoints;

namespace TelreLia.Io.Surfaces;

/// <summary>
/// A physical Elgato Stream Deck bound to a deck page. Press a key → trigger the
/// page control mapped there (down/up/longPress); the appliance stays authoritative,
/// the device is just input + a render target for live feedback. PIN lock: the
/// surface can auto-lock on inactivity, showing a keypad on the keys.
/// </summary>
public class StreamDeckSurfaceEndpoint : EndpointBase, ILockableSurface
{
    /// <summary>
    /// Configuration strings from the property bag, each trimmed and empty when missing; an empty
    /// serial means the first USB deck found is used, and an empty host makes a network open fail.
    /// </summary>
    private readonly string _serial, _host, _deckId;
    /// <summary>
    /// When non-empty, encoder controls and the LCD strip come from the primary page of this deck
    /// instead of the current page of the surface's own deck.
    /// </summary>
    private readonly string _stickyRotaryDeckId;
    private readonly string _providerType;
    private readonly IDeckSurfaceHost _deckHost;
    private readonly ILogger? _logger;
    private readonly int _port;
    private readonly string _initialPage;
    private readonly byte _brightness;
    /// <summary>
    /// True only when "imageRotate" held a valid 0, 90, 180 or 270; in that case the 36-key network
    /// profile in ResolveDeviceGrid leaves the rotation alone.
    /// </summary>
    private readonly bool _imageRotateExplicit;

    /// <summary>
    /// Hash and salt passed to SurfacePin.Verify; an empty hash makes the constructor turn PIN lock
    /// off.
    /// </summary>
    private readonly string _pinHash;
    private readonly string _pinSalt;
    private readonly int _pinLength;
    private readonly TimeSpan _lockTimeout;

    /// <summary>
    /// Null while closed or after teardown; RenderAllAsync copies it into a local once per pass.
    /// </summary>
    private IStreamDeckDevice? _device;
    private CancellationTokenSource? _lifeCts;
    /// <summary>
    /// Device observable subscriptions, all disposed in TearDownDeviceAsync so callbacks from a
    /// released device stop reaching this endpoint.
    /// </summary>
    private readonly List<IDisposable> _subscriptions = new();

    /// <summary>
    /// Last button snapshot; OnButtons compares each report against it to find edges, and keys
    /// beyond a shorter previous array count as up.
    /// </summary>
    private bool[] _prevButtons = Array.Empty<bool>();
    private bool[] _prevEncoderPresses = Array.Empty<bool>();
    /// <summary>
    /// Per-key token for the pending long-press delay; cancelling it on release keeps longPress
    /// from firing.
    /// </summary>
    private readonly Dictionary<int, CancellationTokenSource> _longPress = new();
    private static readonly TimeSpan LongPressThreshold = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(12);
    private ActionDeck? _deck;
    /// <summary>
    /// Both are replaced from thread-pool tasks by view and sticky-page refreshes while input
    /// handlers and rendering read them on other threads.
    /// </summary>
    private volatile DeckSurfaceView? _view;
    private volatile DeckPage? _stickyRotaryPage;
    /// <summary>
    /// Set to 1 while a render is queued but not yet started; RequestRender exchanges it to
    /// collapse bursts of requests into one pass.
    /// </summary>
    private int _renderRequested;
    /// <summary>
    /// Refreshed by every button, encoder press and rotation report, locked or not, and compared
    /// with _lockTimeout by CheckInactivity.
    /// </summary>
    private DateTime _lastInputAt = DateTime.UtcNow;
    /// <summary>
    /// Key grid size, zero until ResolveDeviceGrid runs; key index i maps to row i / columns and
    /// column i % columns, so 15 keys at 5 columns put key 7 at row 1, column 2.
    /// </summary>
    private int _deviceCols;
    private int _deviceRows;
    /// <summary>
    /// Fallback capabilities used only where the device reports zero or an unusable size; set for
    /// 36-key devices and reset to 0 on every grid resolve.
    /// </summary>
    private int _encoderCountOverride;
    private int _lcdWidthOverride;
    private int _lcdHeightOverride;
    private int _keyImageWidthOverride;
    private int _keyImageHeightOverride;
    /// <summary>
    /// Software rotation applied to each rendered key image before it is sent; values other than
    /// 90, 180 and 270 leave the image unrotated.
    /// </summary>
    private int _imageRotateDegrees;
    private System.Threading.Timer? _meterTimer;

    // Press-feedback: keys currently held + the brief bright flash after release.
    // A per-key generation counter makes a stale fade's completion a no-op when a
    // new press has since taken over the key (otherwise a late fade step would
    // zero the newer press's glow and freeze it until the next release).
    private bool[] _pressedKeys = Array.Empty<bool>();
    /// <summary>
    /// Per-key glow level taken from ReleaseFlashFrames, 0 when idle; it enters the key signature
    /// with two decimals, so each frame step causes a repaint.
    /// </summary>
    private float[] _releaseGlow = Array.Empty<float>();
    private readonly Dictionary<int, CancellationTokenSource> _releaseFx = new();
    /// <summary>
    /// Each entry is a glow level and its hold time in milliseconds, so a full flash lasts 55 + 70
    /// + 60 = 185 ms before the glow returns to 0.
    /// </summary>
    private static readonly (float glow, int ms)[] ReleaseFlashFrames =
        { (1.00f, 55), (0.45f, 70), (0.15f, 60) };

    // Repaint a key only when its visual state changes: the rendered image is keyed
    // by a signature (color/label/runtime overrides + press/glow state) and pushed
    // again only when that signature differs from the last one.
    private readonly System.Threading.SemaphoreSlim _renderGate = new(1, 1);
    /// <summary>
    /// Last signature pushed for each key; clearing an entry forces that key to be repainted on the
    /// next pass, as the reconnect path does for all keys.
    /// </summary>
    private string[] _keySignatures = Array.Empty<string>();
    // Full LCD strip repaint only when encoder panels or the LCD size change.
    private string _lcdSignature = "";

    private SurfacePinPad? _pinPad;
    private bool _locked;
    /// <summary>
    /// Consecutive wrong PIN count, reset by a correct PIN or by UnlockOverride.
    /// </summary>
    private int _pinFailures;
    /// <summary>
    /// Pad key presses are ignored until this time; DateTime.MinValue means no backoff.
    /// </summary>
    private DateTime _pinDelayUntil = DateTime.MinValue;
    private System.Threading.Timer? _inactivityTimer;

    /// <summary>
    /// Raised by SetLocked with the new state, only when the state actually changes.
    /// </summary>
    public event Action<bool>? LockChanged;

    public StreamDeckSurfaceEndpoint(string name, string providerType,
        IReadOnlyDictionary<string, string> properties, IDeckSurfaceHost deckHost,
        ILogger? logger = null) : base(name)
    {
        _providerType = providerType;
        _deckHost = deckHost;
        _logger = logger;
        _serial = Get(properties, "serial");
        _host = Get(properties, "host");
        // The port must parse to a positive integer, otherwise 5343 is used; "0", "-1" and "abc"
        // all give 5343.
        _port = int.TryParse(Get(properties, "port"), out var p) && p > 0 ? p : 5343;
        _deckId = Get(properties, "deckId");
        _stickyRotaryDeckId = Get(properties, "stickyRotaryDeckId");
        _initialPage = Get(properties, "initialPage");
        // Brightness is accepted from 0 to 100; byte.TryParse already rejects negatives and values
        // over 255, and 101 to 255 also fall back to 80.
        _brightness = byte.TryParse(Get(properties, "brightness"), out var b) && b <= 100 ? b : (byte)80;

        // Rotation precedence: a valid "imageRotate" wins, then "rotate180" set to true or false,
        // then the provider default of 180 for network docks and 0 for USB. For example
        // imageRotate "45" is ignored and rotate180 "TRUE" then gives 180.
        var imageRotateStr = Get(properties, "imageRotate");
        var rotate180 = Get(properties, "rotate180");
        _imageRotateDegrees = 0;
        if (!string.IsNullOrEmpty(imageRotateStr) && int.TryParse(imageRotateStr, out var degrees)
            && degrees is 0 or 90 or 180 or 270)
        {
            _imageRotateDegrees = degrees;
            _imageRotateExplicit = true;
        }
        else
        {
            _imageRotateExplicit = false;
            if (string.Equals(rotate180, "true", StringComparison.OrdinalIgnoreCase))
                _imageRotateDegrees = 180;
            else if (string.Equals(rotate180, "false", StringComparison.OrdinalIgnoreCase))
                _imageRotateDegrees = 0;
            else
                _imageRotateDegrees = providerType == "streamdeck-network" ? 180 : 0;
        }

        PinLockEnabled = string.Equals(Get(properties, "pinLockEnabled"), "true", StringComparison.OrdinalIgnoreCase);
        _pinHash = Get(properties, "pinHash");
        _pinSalt = Get(properties, "pinSalt");
        // An unparsable pinLength becomes 0, which turns the lock off below.
        _pinLength = int.TryParse(Get(properties, "pinLength"), out var pl) ? pl : 0;
        // Minutes may be fractional; a missing, unparsable or negative value gives 10. Zero is
        // kept and means the surface locks as soon as it opens and the inactivity check never
        // locks it.
        var tMin = double.TryParse(Get(properties, "lockTimeoutMinutes"), out var t) && t >= 0 ? t : 10.0;
        _lockTimeout = TimeSpan.FromMinutes(tMin);

        // If lock is on but no PIN was set, disable to avoid a surface nobody can unlock.
        if (PinLockEnabled && (string.IsNullOrEmpty(_pinHash) || _pinLength == 0))
        {
            _logger?.LogWarning("Surface {Name}: PIN lock enabled but no PIN is set — lock disabled", name);
            PinLockEnabled = false;
        }
    }

    /// <summary>
    /// Missing keys and null values both read as an empty string and values are trimmed, so callers
    /// only need to test for empty.
    /// </summary>
    private static string Get(IReadOnlyDictionary<string, string> props, string key)
        => props.TryGetValue(key, out var v) ? (v?.Trim() ?? "") : "";

    public override EndpointKind Kind => EndpointKind.ControlSurface;
    public override EndpointDirection Direction => EndpointDirection.Bidirectional;
    public override string ProviderType => _providerType;

    // ==================== PIN lock ====================

    public bool PinLockEnabled { get; private set; }
    public bool IsLocked => _locked;

    public void LockNow()
    {
        // Ignored while closed; SetLocked also ignores it when already locked.
        if (!IsOpen) return;
        SetLocked(true, "admin override");
    }

    public void UnlockOverride()
    {
        if (!IsOpen) return;
        // Failures and backoff are cleared before unlocking so the next lock starts without a
        // delay.
        _pinFailures = 0; _pinDelayUntil = DateTime.MinValue;
        SetLocked(false, "admin override");
    }

    // ==================== lifecycle ====================

    public override async Task OpenAsync(CancellationToken ct = default)
    {
        // Each failure path below sets Failed health and returns before IsOpen becomes true, so a
        // later OpenAsync call can try again.
        if (IsOpen) return;
        _lifeCts = new CancellationTokenSource();
        try
        {
            _device = _providerType == "streamdeck-network" ? OpenNetworkDevice() : OpenUsbDevice();
            if (_device is null)
            {
                SetHealth(EndpointHealth.Failed(_providerType == "streamdeck-network"
                    ? "No dock host configured"
                    : string.IsNullOrEmpty(_serial) ? "No Stream Deck found on USB" : $"Stream Deck with serial '{_serial}' not found on USB"));
                return;
            }
            // RunContinuationsAsynchronously keeps the rest of the open sequence from running
            // inline on the device's connection callback.
            var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Subscribed before Start so the Connected notification cannot be missed; every state
            // also goes to OnConnectionState, which ignores it until IsOpen is set.
            _subscriptions.Add(_device.Connection.Subscribe(state =>
            {
                if (state == ConnectionState.Connected)
                    connected.TrySetResult();
                OnConnectionState(state);
            }));
            _subscriptions.Add(_device.ButtonStates.Subscribe(OnButtons));
            _subscriptions.Add(_device.EncoderPresses.Subscribe(OnEncoderPresses));
            _subscriptions.Add(_device.EncoderRotations.Subscribe(OnEncoderRotations));

            _device.Start();
            // Bound the connect wait so a bad host self-recovers like a bad serial
            // instead of hanging forever.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                timeout.CancelAfter(ConnectTimeout);
                try { await connected.Task.WaitAsync(timeout.Token); }
                catch (OperationCanceledException)
                {
                    SetHealth(EndpointHealth.Failed("Stream Deck connect timed out"));
                    await TearDownDeviceAsync();
                    return;
                }
            }
            // The grid and the per-key arrays need a connected device; the arrays are sized from
            // KeyCount, clamped at 0.
            ResolveDeviceGrid();
            _keySignatures = new string[Math.Max(0, _device.KeyCount)];
            _pressedKeys = new bool[Math.Max(0, _device.KeyCount)];
            _releaseGlow = new float[Math.Max(0, _device.KeyCount)];
            await _device.SetBrightnessAsync(_brightness, ct);

            // The deck, the optional initial page and the surface's view are loaded before host
            // events are attached, so the first render already has a page.
            _deck = await _deckHost.GetDeckAsync(_deckId);
            if (!string.IsNullOrEmpty(_initialPage))
                await _deckHost.NavigateToPageAsync(_deckId, Id, _initialPage);
            _view = await _deckHost.GetViewAsync(_deckId, Id);
            if (HasStickyRotaryDeck)
                await RefreshStickyRotaryPageAsync();
            _deckHost.DeckChanged += OnDeckDocChanged;
            _deckHost.SurfaceViewChanged += OnSurfaceViewChanged;
            _deckHost.FeedbackChanged += OnFeedbackChanged;
            IsOpen = true;
            _lastInputAt = DateTime.UtcNow;

            if (PinLockEnabled)
            {
                // The pad is sized to the device grid; the timer polls CheckInactivity every 5
                // seconds, and a zero timeout locks at once.
                _pinPad = new SurfacePinPad(_deviceCols, _deviceRows);
                _inactivityTimer = new System.Threading.Timer(_ => CheckInactivity(), null,
                    TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
                if (_lockTimeout <= TimeSpan.Zero) SetLocked(true, "connect");
            }

            SetHealth(EndpointHealth.Healthy(
                $"{_device.Model} · {_device.KeyCount} keys"
                + (EffectiveEncoderCount > 0 ? $" · {EffectiveEncoderCount} encoders" : "")
                + (HasEffectiveTouchDisplay ? $" · LCD {EffectiveLcdWidth}x{EffectiveLcdHeight}" : "")
                + (_locked ? " · locked" : "")));
            // The meter timer needs the capabilities resolved above to decide whether an LCD strip
            // exists.
            StartMeterTimer();
            RequestRender();
        }
        catch (Exception ex)
        {
            // Any exception in the sequence, including from host calls, ends with the device
            // released by TearDownDeviceAsync.
            _logger?.LogWarning(ex, "Stream Deck surface {Name} failed to open", Name);
            SetHealth(EndpointHealth.Failed(ex.Message));
            await TearDownDeviceAsync();
        }
    }

    private IStreamDeckDevice? OpenUsbDevice()
    {
        // Returns the first enumerated deck when no serial is configured, otherwise the one whose
        // serial matches ignoring case; each skipped candidate is disposed, and null means none
        // matched.
        foreach (var candidate in StreamDeckLocator.EnumerateUsb(null))
        {
            if (string.IsNullOrEmpty(_serial) || string.Equals(candidate.SerialNumber, _serial, StringComparison.OrdinalIgnoreCase))
                return candidate;
            candidate.DisposeAsync();
        }
        return null;
    }

    private IStreamDeckDevice? OpenNetworkDevice()
    {
        // Without a host there is nothing to connect to; OpenAsync turns the null into a "No dock
        // host configured" failure.
        if (string.IsNullOrEmpty(_host))
            return null;
        return new StreamDeckNetworkDock(Name, _host, _port).CreateDevice(null, _brightness);
    }

    public override async Task CloseAsync(CancellationToken ct = default)
    {
        // Host events and timers are stopped first so no new render or lock starts during
        // teardown; clearing _lcdSignature makes the next open repaint the strip.
        _deckHost.DeckChanged -= OnDeckDocChanged;
        _deckHost.SurfaceViewChanged -= OnSurfaceViewChanged;
        _deckHost.FeedbackChanged -= OnFeedbackChanged;
        _inactivityTimer?.Dispose(); _inactivityTimer = null;
        _meterTimer?.Dispose(); _meterTimer = null;
        _lcdSignature = "";
        _lifeCts?.Cancel(); _lifeCts = null;
        await TearDownDeviceAsync();
        // The lock is cleared directly rather than through SetLocked, so LockChanged is not raised
        // on close.
        _locked = false;
        IsOpen = false;
        SetHealth(EndpointHealth.Offline(null));
    }

    private async Task TearDownDeviceAsync()
    {
        // Pending long-press and release-flash tokens are cancelled and press state cleared before
        // the device is reset and disposed; exceptions from reset or dispose are swallowed so
        // _device is still cleared.
        foreach (var s in _subscriptions) s.Dispose();
        _subscriptions.Clear();
        foreach (var cts in _longPress.Values) cts.Cancel();
        _longPress.Clear();
        foreach (var cts in _releaseFx.Values) cts.Cancel();
        _releaseFx.Clear();
        Array.Clear(_pressedKeys);
        Array.Clear(_releaseGlow);
        if (_device is not null)
        {
            try { await _device.ResetAsync(); } catch { }
            try { await _device.DisposeAsync(); } catch { }
            _device = null;
        }
    }

    // Reflect connection changes in health so operators see them, and repaint once
    // the device is back.
    private void OnConnectionState(ConnectionState state)
    {
        if (!IsOpen) return;
        if (state == ConnectionState.Disconnected)
        {
            SetHealth(EndpointHealth.Failed("Stream Deck connection lost"));
            return;
        }
        if (state == ConnectionState.Connected)
        {
            ResolveDeviceGrid();   // grid dims + encoder/LCD capability probe (model can change on reconnect)
            // Every key signature is cleared so the next render repaints all keys on the
            // reconnected device.
            Array.Clear(_keySignatures);
            SetHealth(EndpointHealth.Healthy($"{_device?.Model} reconnected"));
            RequestRender();
        }
    }

    private void ResolveDeviceGrid()
    {
        // Each resolve resets the overrides and the LCD signature first, so values from a previous
        // model never carry over.
        if (_device is null) return;
        _encoderCountOverride = _lcdWidthOverride = _lcdHeightOverride = 0;
        _keyImageWidthOverride = _keyImageHeightOverride = 0;
        _lcdSignature = "";

        var info = DeviceCatalog.All.FirstOrDefault(d => d.Model == _device.Model);
        if (info is not null)
        {
            _deviceCols = info.Columns;
            _deviceRows = info.Rows;
        }
        else
        {
            // Unknown models derive columns from the key count and round rows up: 15 keys give 5
            // columns and 3 rows, 10 keys give 4 columns and ceil(10 / 4) = 3 rows, 6 keys give 3
            // columns and 2 rows.
            _deviceCols = _device.KeyCount switch
            {
                36 => 9,
                >= 32 => 8,
                >= 15 => 5,
                >= 8 => 4,
                _ => 3
            };
            _deviceRows = Math.Max(1, (int)Math.Ceiling(_device.KeyCount / (double)_deviceCols));
        }

        // For 36-key devices, encoder count, LCD size and key image size fall back to fixed values
        // wherever the device reports none or an unusable key size.
        if (_device.KeyCount == 36)
        {
            if (_device.EncoderCount <= 0) _encoderCountOverride = 6;
            if (_device.LcdStripWidth <= 0)
            {
                _lcdWidthOverride = 1200;
                _lcdHeightOverride = 100;
            }
            if (!IsSaneKeyImageSize(_device.KeyImageWidth, _device.KeyImageHeight))
            {
                _keyImageWidthOverride = 96;
                _keyImageHeightOverride = 96;
            }

            // Plus XL on a network dock: rotate frame content 270° in software after
            // render, unless a rotation was set explicitly.
            if (_providerType == "streamdeck-network" && !_imageRotateExplicit)
                _imageRotateDegrees = 270;

            // This can replace the catalog grid with the dimensions the dock reports.
            TryLogCapabilities();

            _logger?.LogInformation(
                "Surface {Name}: Stream Deck + XL profile — keys {Kw}x{Kh} (device reported {Dw}x{Dh}), {Enc} encoders, LCD {Lw}x{Lh}, imageRotate={Rot}",
                Name, EffectiveKeyImageWidth, EffectiveKeyImageHeight, _device.KeyImageWidth, _device.KeyImageHeight,
                EffectiveEncoderCount, EffectiveLcdWidth, EffectiveLcdHeight, _imageRotateDegrees);
        }
    }

    /// <summary>
    /// Accepts sides from 48 to 256 pixels that differ by at most 8: 72x72 and 96x100 pass, 120x60
    /// and 300x300 fail.
    /// </summary>
    private static bool IsSaneKeyImageSize(int w, int h)
        => w >= 48 && h >= 48 && w <= 256 && h <= 256 && Math.Abs(w - h) <= 8;

    /// <summary>
    /// Device-reported values win whenever they are positive; overrides only fill gaps, and
    /// everything reads 0 without a device.
    /// </summary>
    private int EffectiveEncoderCount => _device is null ? 0
        : _device.EncoderCount > 0 ? _device.EncoderCount : _encoderCountOverride;

    private bool HasEffectiveTouchDisplay
        => _device is not null && (_device.HasTouchDisplay || _lcdWidthOverride > 0);

    private int EffectiveLcdWidth => _device is null ? 0
        : _device.LcdStripWidth > 0 ? _device.LcdStripWidth : _lcdWidthOverride;

    private int EffectiveLcdHeight => _device is null ? 0
        : _device.LcdStripHeight > 0 ? _device.LcdStripHeight : _lcdHeightOverride;

    /// <summary>
    /// The override is checked first because it is only set when the reported key size failed
    /// IsSaneKeyImageSize.
    /// </summary>
    private int EffectiveKeyImageWidth => _keyImageWidthOverride > 0 ? _keyImageWidthOverride : _device?.KeyImageWidth ?? 0;
    private int EffectiveKeyImageHeight => _keyImageHeightOverride > 0 ? _keyImageHeightOverride : _device?.KeyImageHeight ?? 0;

    private void ApplyImageRotation(Image<Rgba32> image)
    {
        switch (_imageRotateDegrees)
        {
            case 90: image.Mutate(ctx => ctx.Rotate(RotateMode.Rotate90)); break;
            case 180: image.Mutate(ctx => ctx.Rotate(RotateMode.Rotate180)); break;
            case 270: image.Mutate(ctx => ctx.Rotate(RotateMode.Rotate270)); break;
        }
    }

    /// <summary>
    /// Reads the non-public "client" field and its "lastCapabilities" by reflection, mainly for
    /// logging. Bytes 3 and 4 of the raw body are read as rows and columns and adopted only when
    /// their product equals KeyCount; any exception is logged at debug and the grid is left
    /// unchanged.
    /// </summary>
    private void TryLogCapabilities()
    {
        try
        {
            if (_device is null) return;
            var client = _device.GetType()
                .GetField("client", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?.GetValue(_device);
            if (client is null) return;
            var model = client.GetType().GetProperty("Model")?.GetValue(client) as string;
            var pid = client.GetType().GetProperty("ProductId")?.GetValue(client);
            var caps = client.GetType().GetField("lastCapabilities",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?.GetValue(client);
            byte[]? raw = null;
            if (caps is not null)
                raw = caps.GetType().GetProperty("RawBody")?.GetValue(caps) as byte[];
            // Both require at least 5 bytes; otherwise they are 0 and fail the product check
            // below.
            var rows = raw is { Length: >= 5 } ? raw[3] : 0;
            var cols = raw is { Length: >= 5 } ? raw[4] : 0;
            _logger?.LogInformation(
                "Surface {Name}: dock capabilities model='{Model}' pid={Pid} grid={Cols}x{Rows} (cols×rows) rawLen={Len}",
                Name, model, pid, cols, rows, raw?.Length ?? 0);
            if (cols > 0 && rows > 0 && cols * rows == _device.KeyCount)
            {
                _deviceCols = cols;
                _deviceRows = rows;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Surface {Name}: could not read dock capabilities", Name);
        }
    }

    // The page currently displayed — from the authoritative DeckSurfaceView,
    // refreshed on navigation and document change. Input + rendering both read it.
    private DeckPage? CurrentPage() => _view?.Page;

    private bool HasStickyRotaryDeck => !string.IsNullOrEmpty(_stickyRotaryDeckId);

    private string RotaryDeckId => HasStickyRotaryDeck ? _stickyRotaryDeckId! : _deckId;

    private DeckPage? CurrentRotaryPage() => HasStickyRotaryDeck ? _stickyRotaryPage : CurrentPage();

    private void RefreshView()
    {
        // The view is fetched on the thread pool; on failure the previous view stays, and a render
        // is requested either way.
        _ = Task.Run(async () =>
        {
            try { _view = await _deckHost.GetViewAsync(_deckId, Id); }
            catch (Exception ex) { _logger?.LogWarning(ex, "Surface {Name}: view refresh failed", Name); }
            RequestRender();
        });
    }

    /// <summary>
    /// The page with the lowest Order; null for a null deck or a deck with no pages.
    /// </summary>
    private static DeckPage? PrimaryPage(ActionDeck? deck)
        => deck?.Pages.OrderBy(p => p.Order).FirstOrDefault();

    private async Task RefreshStickyRotaryPageAsync()
    {
        if (!HasStickyRotaryDeck) return;
        try
        {
            // Reuses the cached deck when the sticky deck is the surface's own deck, otherwise
            // fetches it; on failure the old sticky page stays and a render is still requested.
            var deck = _stickyRotaryDeckId == _deckId
                ? _deck ?? await _deckHost.GetDeckAsync(_stickyRotaryDeckId!)
                : await _deckHost.GetDeckAsync(_stickyRotaryDeckId!);
            _stickyRotaryPage = PrimaryPage(deck);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Surface {Name}: sticky rotary page refresh failed", Name);
        }
        RequestRender();
    }

    private void RefreshStickyRotaryPage()
        => _ = Task.Run(RefreshStickyRotaryPageAsync);

    private void OnDeckDocChanged(string deckId)
    {
        // A change to the surface's own deck reloads it and its view, and also the sticky page
        // when both IDs name the same deck; a change to only the sticky deck refreshes just the
        // sticky page.
        if (deckId == _deckId)
        {
            _ = Task.Run(async () =>
            {
                _deck = await _deckHost.GetDeckAsync(_deckId);
                RefreshView();
                if (HasStickyRotaryDeck && deckId == _stickyRotaryDeckId)
                    await RefreshStickyRotaryPageAsync();
            });
            return;
        }

        if (HasStickyRotaryDeck && deckId == _stickyRotaryDeckId)
            RefreshStickyRotaryPage();
    }

    private void OnSurfaceViewChanged(string deckId, string surfaceId)
    {
        // "*" addresses every surface; view changes for other decks are ignored.
        if (surfaceId != Id && surfaceId != "*") return;
        if (deckId == _deckId)
            RefreshView();
    }

    private void OnFeedbackChanged(string deckId, string pageId, int row, int col, DeckStyleOverride style)
    {
        // Page and position are not checked: any feedback on either deck queues a full pass, and
        // unchanged keys are skipped by their signatures.
        if (deckId == _deckId || (HasStickyRotaryDeck && deckId == _stickyRotaryDeckId))
            RequestRender();
    }

    // ==================== input ====================

    private void OnButtons(bool[] states)
    {
        // The snapshot is stored before the lock and grid checks, so edges are always measured
        // against the previous report even when input is dropped.
        var prev = _prevButtons;
        _prevButtons = (bool[])states.Clone();
        TouchInput();
        // Key input arriving while connecting, before the grid is resolved, cannot be mapped and is dropped.
        if (_deviceCols == 0) return;
        // Only keys whose state changed are handled; while locked only presses reach the pad and
        // releases are ignored.
        for (var i = 0; i < states.Length; i++)
        {
            var wasDown = i < prev.Length && prev[i];
            if (states[i] == wasDown) continue;
            if (_locked) { if (states[i]) HandlePinKey(i); /* swallow release */ }
            else if (states[i]) OnKeyDown(i);
            else OnKeyUp(i);
        }
    }

    private void OnKeyDown(int keyIndex)
    {
        // Only keys mapped to a button on the current page react. "down" is dispatched for any
        // such button, while "up" and "longPress" are sent only when the control defines that
        // event.
        var row = keyIndex / _deviceCols;
        var col = keyIndex % _deviceCols;
        var control = FindButton(row, col);
        if (control is null) return;

        Dispatch(row, col, "down");

        // Press-down visual: hold the key down immediately (and drop any in-flight
        // release flash) so the light tracks the physical finger, not the trigger.
        if (keyIndex < _pressedKeys.Length)
        {
            _pressedKeys[keyIndex] = true;
            if (keyIndex < _releaseGlow.Length) _releaseGlow[keyIndex] = 0f;
            if (_releaseFx.Remove(keyIndex, out var prevFx)) prevFx.Cancel();
            RequestRender();
        }

        // Detect longPress: fires after the threshold unless the key is released first.
        var cts = new CancellationTokenSource();
        _longPress[keyIndex] = cts;
        // A cancelled delay yields a canceled task, which skips the dispatch; the check uses the
        // control captured at press time.
        _ = Task.Delay(LongPressThreshold, cts.Token).ContinueWith(t =>
        {
            if (!t.IsCanceled && control.Events.ContainsKey("longPress"))
                Dispatch(row, col, "longPress");
        }, TaskScheduler.Default);
    }

    private void OnKeyUp(int keyIndex)
    {
        // Cancelling first means a release within 500 ms never produces longPress.
        if (_longPress.Remove(keyIndex, out var cts)) cts.Cancel();

        // Release visual: finish the press-hold into a brief bright flash that
        // decays, so a key activation is visible even when the trigger does nothing
        // observable. Only after a recorded down — a stray "up" for a key we never
        // saw pressed must not start a flash.
        var wasDown = keyIndex < _pressedKeys.Length && _pressedKeys[keyIndex];
        if (keyIndex < _pressedKeys.Length) _pressedKeys[keyIndex] = false;
        if (wasDown) _ = PlayReleaseFlashAsync(keyIndex);

        // The release flash above runs even when the key no longer maps to a button, for example
        // after a page change during the hold.
        var row = keyIndex / _deviceCols;
        var col = keyIndex % _deviceCols;
        var control = FindButton(row, col);
        if (control is null) return;
        if (control.Events.ContainsKey("up")) Dispatch(row, col, "up");
    }

    /// <summary>
    /// The release bounce: light up at full glow, then a couple of fading steps so
    /// the key reads as "a press happened" rather than flicking off. A newer press
    /// (or a second release) replaces this fade via a generation token.
    /// </summary>
    private async Task PlayReleaseFlashAsync(int keyIndex)
    {
        // Replacing the previous token is what lets the older fade's finally block see that it is
        // no longer current.
        if (_releaseFx.Remove(keyIndex, out var prev)) prev.Cancel();
        var cts = new CancellationTokenSource();
        _releaseFx[keyIndex] = cts;
        try
        {
            // With the frame table the glow steps 1.00, 0.45, 0.15, and the finally block then
            // sets it to 0.
            foreach (var (glow, ms) in ReleaseFlashFrames)
            {
                if (keyIndex < _releaseGlow.Length) _releaseGlow[keyIndex] = glow;
                RequestRender();
                await Task.Delay(ms, cts.Token);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Only the still-current fade tears down: if a new press took the key
            // over (or a second release re-started the flash), it owns the glow now
            // and zeroing/repainting here would kill its state.
            if (_releaseFx.TryGetValue(keyIndex, out var current) && ReferenceEquals(current, cts))
            {
                _releaseFx.Remove(keyIndex);
                if (keyIndex < _releaseGlow.Length) _releaseGlow[keyIndex] = 0f;
                RequestRender();
            }
        }
    }

    /// <summary>
    /// The first button control at that position on the current page; null without a page or a
    /// match.
    /// </summary>
    private DeckControl? FindButton(int row, int col)
        => CurrentPage()?.Controls.FirstOrDefault(c => c.Row == row && c.Col == col && c.Type == "button");

    /// <summary>
    /// Rotary controls sorted by row then column, so encoder i drives the i-th control; extra
    /// encoders or controls are ignored, and the list is empty without a page.
    /// </summary>
    private List<DeckControl> RotaryControls()
        => CurrentRotaryPage()?.Controls
               .Where(c => c.Type == "rotary")
               .OrderBy(c => c.Row).ThenBy(c => c.Col)
               .ToList()
           ?? new();

    // ----- Encoders -----

    private void OnEncoderPresses(bool[] pressed)
    {
        TouchInput();
        var prev = _prevEncoderPresses;
        _prevEncoderPresses = (bool[])pressed.Clone();
        // This edge scan only decides whether to log; the loop below repeats it per encoder and
        // fires "press" on the down edge only, so releases send nothing.
        var transition = false;
        for (var i = 0; i < pressed.Length; i++)
        {
            var was = i < prev.Length && prev[i];
            if (pressed[i] == was) continue;
            transition = true;
            break;
        }
        if (transition)
            _logger?.LogInformation("Surface {Name}: encoder presses [{Presses}] (deviceEnc={Dev} effective={Eff})",
                Name, string.Join(',', pressed.Select(p => p ? "1" : "0")), _device?.EncoderCount, EffectiveEncoderCount);
        if (_locked) return;
        var rotaries = RotaryControls();
        for (var i = 0; i < pressed.Length && i < rotaries.Count; i++)
        {
            var was = i < prev.Length && prev[i];
            if (pressed[i] && !was)
                DispatchRotary(rotaries[i].Row, rotaries[i].Col, "press");
        }
    }

    private void OnEncoderRotations(sbyte[] deltas)
    {
        TouchInput();
        if (deltas.Any(d => d != 0))
            _logger?.LogInformation("Surface {Name}: encoder deltas [{Deltas}] (deviceEnc={Dev} effective={Eff})",
                Name, string.Join(',', deltas), _device?.EncoderCount, EffectiveEncoderCount);
        if (_locked) return;
        var rotaries = RotaryControls();
        // Each nonzero delta becomes one event carrying its magnitude as steps; a delta of -3
        // sends rotateCcw with steps 3.
        for (var i = 0; i < deltas.Length && i < rotaries.Count; i++)
        {
            if (deltas[i] == 0) continue;
            var evt = deltas[i] > 0 ? "rotateCw" : "rotateCcw";
            DispatchRotary(rotaries[i].Row, rotaries[i].Col, evt, Math.Abs(deltas[i]));
        }
    }

    // ----- triggering -----

    private void Dispatch(int row, int col, string evt, double? steps = null)
        => Dispatch(_deckId, row, col, evt, steps);

    private void Dispatch(string deckId, int row, int col, string evt, double? steps = null)
    {
        // No trigger is sent before a view is loaded; the host call runs on the thread pool and a
        // returned error string is only logged.
        if (_view is null) return;
        _ = Task.Run(async () =>
        {
            var error = await _deckHost.TriggerAsync(deckId, Id, row, col, evt, steps);
            if (error is not null)
                _logger?.LogWarning("Surface {Name} trigger ({Row},{Col}) {Event}: {Error}", Name, row, col, evt, error);
        });
    }

    private void DispatchRotary(int row, int col, string evt, double? steps = null)
    {
        // Sticky mode triggers the sticky deck's primary page by its ID through
        // TriggerStaticPageAsync; otherwise the normal surface trigger on the surface's deck is
        // used. Either way nothing is sent until the needed page or view exists.
        if (HasStickyRotaryDeck && _stickyRotaryPage is null) return;
        if (!HasStickyRotaryDeck && _view is null) return;
        _ = Task.Run(async () =>
        {
            var error = HasStickyRotaryDeck
                ? await _deckHost.TriggerStaticPageAsync(RotaryDeckId, _stickyRotaryPage!.Id, Id, row, col, evt, steps)
                : await _deckHost.TriggerAsync(_deckId, Id, row, col, evt, steps);
            if (error is not null)
                _logger?.LogWarning("Surface {Name} trigger ({Row},{Col}) {Event}: {Error}", Name, row, col, evt, error);
        });
    }

    private void TouchInput() => _lastInputAt = DateTime.UtcNow;

    private void CheckInactivity()
    {
        // Called from the timer every 5 seconds, so a lock can land up to one timer period after
        // the timeout has passed.
        if (!PinLockEnabled || _locked || !IsOpen) return;
        if (_lockTimeout > TimeSpan.Zero && DateTime.UtcNow - _lastInputAt >= _lockTimeout)
            SetLocked(true, "inactivity timeout");
    }

    private void SetLocked(bool locked, string reason)
    {
        // A repeat of the current state does nothing; otherwise the pad entry is reset, listeners
        // are told and both keys and LCD are repainted to show the pad or the page.
        if (_locked == locked) return;
        _locked = locked;
        _pinPad?.Reset();
        _logger?.LogInformation("Surface {Name} {State} ({Reason})", Name, locked ? "locked" : "unlocked", reason);
        LockChanged?.Invoke(locked);
        RequestRender();
    }

    private void HandlePinKey(int keyIndex)
    {
        if (_pinPad is null) return;
        // During backoff presses are dropped, not queued, so digits typed then are lost.
        if (DateTime.UtcNow < _pinDelayUntil) return; // brute-force backoff
        var key = _pinPad.KeyAt(keyIndex);
        switch (key.Kind)
        {
            case SurfacePinPad.PadKeyKind.Digit:
                _pinPad.Append(key.Digit);
                // Reaching the configured length verifies at once; VerifyPin clears the buffer, so
                // each attempt starts empty.
                if (_pinPad.Buffer.Length >= _pinLength) VerifyPin();
                else RequestRender();
                break;
            case SurfacePinPad.PadKeyKind.Clear:
                _pinPad.Clear(); RequestRender();
                break;
            case SurfacePinPad.PadKeyKind.PageToggle:
                _pinPad.TogglePage(); RequestRender();
                break;
        }
    }

    private void VerifyPin()
    {
        if (_pinPad is null) return;
        var entered = _pinPad.Buffer;
        // The buffer is cleared before checking so the entered digits are not left on the pad.
        _pinPad.Clear();
        if (SurfacePin.Verify(entered, _pinSalt, _pinHash))
        {
            _logger?.LogInformation("Surface {Name} unlocked via PIN", Name);
            _pinFailures = 0; _pinDelayUntil = DateTime.MinValue;
            _ = FlashPadAsync("ok", unlockAfter: true);
        }
        else
        {
            _pinFailures++;
            _logger?.LogWarning("Surface {Name}: failed PIN attempt #{Count}", Name, _pinFailures);
            if (_pinFailures >= 5)
            {
                // Backoff starts at the fifth consecutive failure at 2^(failures - 4) seconds,
                // capped at 60: failures 5, 6 and 7 wait 2, 4 and 8 seconds, and from the tenth on
                // 60.
                var delaySec = Math.Min(60, Math.Pow(2, _pinFailures - 5 + 1)); // 2,4,8,16,32,60…
                _pinDelayUntil = DateTime.UtcNow.AddSeconds(delaySec);
            }
            _ = FlashPadAsync("fail", unlockAfter: false);
        }
    }

    private async Task FlashPadAsync(string flash, bool unlockAfter)
    {
        if (_pinPad is null) return;
        _pinPad.Flash = flash;
        RequestRender();
        // The result shows for 600 ms; on success _lastInputAt is refreshed before unlocking so
        // the inactivity check does not relock straight away.
        await Task.Delay(600);
        _pinPad.Flash = null;
        if (unlockAfter)
        {
            _lastInputAt = DateTime.UtcNow;
            SetLocked(false, "PIN entry");
        }
        else RequestRender();
    }

    // ==================== rendering ====================

    public void RequestRender()
    {
        // Only the caller that moves the flag from 0 to 1 starts a task; others rely on that
        // pending pass.
        if (Interlocked.Exchange(ref _renderRequested, 1) == 1) return;
        _ = Task.Run(RenderAllAsync);
    }

    private async Task RenderAllAsync()
    {
        await _renderGate.WaitAsync();
        try
        {
            // The flag is cleared inside the gate before any state is read, so a request arriving
            // during this pass starts another one that waits on the gate and sees the newer state.
            Interlocked.Exchange(ref _renderRequested, 0);
            var device = _device;
            // A missing device or one with no keys skips the LCD too.
            if (device is null || device.KeyCount == 0) return;
            var page = CurrentPage();

            var w = EffectiveKeyImageWidth;
            var h = EffectiveKeyImageHeight;
            if (w <= 0 || h <= 0)
            {
                _logger?.LogWarning("Surface {Name}: invalid key image size {W}x{H} — skipping key render", Name, w, h);
            }
            else
            {
                // A key is rendered and sent only when its signature differs; the signature is
                // stored after the send, so a send that throws ends the pass without storing it
                // and the key is retried next time.
                for (var i = 0; i < device.KeyCount; i++)
                {
                    var (signature, renderKey) = BuildKey(i, page, w, h);
                    // Rotation is applied after render — key it into the signature so a
                    // change always repaints.
                    signature += $"|{w}x{h}|r{_imageRotateDegrees}";
                    if (i < _keySignatures.Length && _keySignatures[i] == signature) continue; // unchanged — no USB traffic
                    using var image = renderKey();
                    ApplyImageRotation(image);
                    await device.SetKeyImageAsync(i, image);
                    if (i < _keySignatures.Length) _keySignatures[i] = signature;
                }
            }

            // The LCD uses the sticky deck and page when one is configured.
            await RenderEncoderLcdAsync(device, RotaryDeckId, CurrentRotaryPage());
        }
        catch (Exception ex)
        {
            // Errors are only logged at debug; the finally block still releases the gate so later
            // passes can run.
            _logger?.LogDebug(ex, "Surface {Name} render failed", Name);
        }
        finally
        {
            _renderGate.Release();
        }
    }

    private void StartMeterTimer()
    {
        _meterTimer?.Dispose();
        _meterTimer = null;
        // Only devices with an effective LCD get the 100 ms render tick; any earlier timer is
        // removed either way.
        if (_device is null || !HasEffectiveTouchDisplay || EffectiveLcdWidth <= 0) return;
        // Refresh LCD strips periodically; RenderAllAsync still skips unchanged bitmaps.
        _meterTimer = new System.Threading.Timer(
            _ => RequestRender(),
            null,
            TimeSpan.FromMilliseconds(100),
            TimeSpan.FromMilliseconds(100));
    }

    private async Task RenderEncoderLcdAsync(IStreamDeckDevice device, string deckId, DeckPage? page)
    {
        var encoders = EffectiveEncoderCount;
        var lcdW = EffectiveLcdWidth;
        var lcdH = EffectiveLcdHeight;
        if (!HasEffectiveTouchDisplay || lcdW <= 0 || lcdH <= 0 || encoders <= 0) return;
        // While locked or without a page, every panel is a blank placeholder, so the strip shows
        // no page content.
        IReadOnlyList<EncoderLcdPanel> panels = _locked || page is null
            ? Enumerable.Range(0, encoders).Select(_ => new EncoderLcdPanel("", false, null, null, "—", "empty")).ToList()
            : _deckHost.GetEncoderLcdPanels(deckId, page, encoders);
        var signature = SurfaceEncoderLcdRenderer.Signature(panels) + $"|{lcdW}x{lcdH}x{encoders}";
        // The strip is redrawn only when the panel signature, LCD size or encoder count changes;
        // the signature is stored only after a successful send, and the first paint after a reset
        // is logged.
        if (signature == _lcdSignature) return;
        using var strip = SurfaceEncoderLcdRenderer.RenderStrip(panels, lcdW, lcdH, encoders);
        try
        {
            await SetLcdStripAsync(device, strip, lcdW, lcdH);
            if (_lcdSignature.Length == 0)
                _logger?.LogInformation(
                    "Surface {Name}: LCD strip painted logical {W}x{H} for {Enc} encoders (Plus-family rotate+yFlip encode)",
                    Name, lcdW, lcdH, encoders);
            _lcdSignature = signature;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Surface {Name}: LCD strip update failed ({W}x{H}, {Enc} encoders)",
                Name, lcdW, lcdH, encoders);
        }
    }

    private async Task SetLcdStripAsync(IStreamDeckDevice device, Image<Rgba32> strip, int lcdW, int lcdH)
    {
        // Devices that report their own LCD strip take the image directly; the other branch covers
        // sizes that came from the fallback values.
        if (device.HasTouchDisplay && device.LcdStripWidth > 0)
        {
            await device.SetLcdImageAsync(strip);
            return;
        }

        // Otherwise rotate the strip and push it as JPEG through the client's raw LCD call.
        using var prepared = strip.Clone(ctx => ctx.Rotate(RotateMode.Rotate270));
        var jpeg = KeyImageEncoder.EncodeJpeg(prepared, prepared.Width, prepared.Height, 90, false);
        var clientField = device.GetType().GetField("client",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        // The non-public client and its four-argument SetLcdImageAsync are found by reflection; if
        // either is missing this throws, and RenderEncoderLcdAsync logs the failure.
        var client = clientField?.GetValue(device)
            ?? throw new InvalidOperationException("Stream Deck network client unavailable for LCD");
        var mi = client.GetType().GetMethod("SetLcdImageAsync",
            [typeof(int), typeof(int), typeof(byte[]), typeof(CancellationToken)])
            ?? throw new MissingMethodException(client.GetType().FullName, "SetLcdImageAsync");
        var task = (Task?)mi.Invoke(client, [lcdW, lcdH, jpeg, CancellationToken.None]);
        if (task is not null) await task;
        _logger?.LogDebug(
            "Surface {Name}: LCD JPEG {JpegW}x{JpegH} ({Bytes} bytes) → header {HdrW}x{HdrH}",
            Name, prepared.Width, prepared.Height, jpeg.Length, lcdW, lcdH);
    }

    /// <summary>
    /// A key's compose and the signature of the visible state it encodes (color,
    /// label, glyph, press flags, runtime overrides). Equal signatures mean the
    /// painted panel would be identical, so Render skips the USB repush.
    /// </summary>
    private (string Signature, Func<Image<Rgba32>> Render) BuildKey(int keyIndex, DeckPage? page, int w, int h)
    {
        // While locked the pad replaces page content; the signature holds the pad key, buffer
        // length and flash so typing and result flashes repaint.
        if (_locked && _pinPad is not null)
        {
            var pad = _pinPad;
            return ($"pin|{pad.KeyAt(keyIndex)}|{pad.Buffer.Length}|{pad.Flash}",
                () => pad.RenderKey(keyIndex, w, h));
        }
        var row = keyIndex / _deviceCols;
        var col = keyIndex % _deviceCols;
        var control = page?.Controls.FirstOrDefault(c => c.Row == row && c.Col == col && c.Type == "button");
        // Keys without a button, or with no page, share the "blank" signature and are repainted
        // once.
        if (control is null || page is null) return ("blank", () => SurfaceKeyRenderer.RenderBlank(w, h));
        var pressed = keyIndex < _pressedKeys.Length && _pressedKeys[keyIndex];
        var glow = keyIndex < _releaseGlow.Length ? _releaseGlow[keyIndex] : 0f;
        // The runtime feedback override for this position joins the base style in the signature,
        // followed by press state and glow, so any of them changing repaints the key.
        var feedback = _deckHost.GetFeedbackOverride(_deckId, page.Id, row, col);
        var signature = string.Join('|',
            "ctl", control.Style.Label, control.Style.BgColor, control.Style.TextColor,
            control.Style.Icon, control.Style.Badge, control.Style.Subtitle, control.Style.Warning ? "w1" : "w0",
            feedback?.Label, feedback?.BgColor, feedback?.TextColor, feedback?.Badge, feedback?.Subtitle,
            feedback?.Warning == true ? "fw1" : "fw0",
            pressed ? "p1" : "p0", glow.ToString("F2"));
        return (signature, () => SurfaceKeyRenderer.RenderControl(control.Style, feedback, w, h, pressed, glow));
    }

    public override async ValueTask DisposeAsync()
    {
        // Closing releases the device, timers and host event handlers.
        await CloseAsync();
        GC.SuppressFinalize(this);
    }
}
