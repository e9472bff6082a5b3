namespace TelreLia.Core.Intercom;
using System.Linq;

/// <summary>
/// Pairs the latest `video` fill and `mask` frames from a true-alpha capture before
/// publishing composed BGRA. Thread-safe pair under concurrent WebRTC/NDI
/// frame events.
/// </summary>
public sealed class WebRtcAlphaCompositor
{
    private readonly object _gate = new();
    private byte[]? _fill;
    private byte[]? _mask;
    private int _fillWidth;
    private int _fillHeight;
    private int _maskWidth;
    private int _maskHeight;
    private bool _expectMask;

    public bool ExpectMask
    {
        get
        {
            lock (_gate)
            {
                return _expectMask;
            }
        }
        set
        {
            lock (_gate)
            {
                _expectMask = value;
            }
        }
    }

    /// <summary>
    /// Stash one split-track frame and return a BGRA frame once a fill is present:
    /// the fill as-is until a mask has arrived, then fill composed with the latest mask.
    /// Without a fill nothing is emitted.
    /// </summary>
    public bool TryPush(
        bool isMask,
        ReadOnlySpan<byte> bgra,
        int width,
        int height,
        out byte[] composed,
        out int outWidth,
        out int outHeight)
    {
        // Outputs are set before any early return, so callers always get defined values.
        composed = [];
        outWidth = 0;
        outHeight = 0;

        if (width <= 0 || height <= 0)
        {
            return false;
        }

        var expected = width * height * 4;
        if (bgra.Length < expected)
        {
            return false;
        }

        lock (_gate)
        {
            // The incoming span is copied, because the caller's buffer may be reused after the
            // event returns.
            var copy = bgra.Slice(0, expected).ToArray();
            if (isMask)
            {
                _mask = copy;
                _maskWidth = width;
                _maskHeight = height;
            }
            else
            {
                _fill = copy;
                _fillWidth = width;
                _fillHeight = height;
            }

            // A mask alone is stored but emits nothing until a fill arrives.
            if (_fill is null)
            {
                return false;
            }

            if (_mask is null)
            {
                // This hands out the stored array itself, not a copy; the next push replaces it
                // rather than writing into it.
                composed = _fill;
                outWidth = _fillWidth;
                outHeight = _fillHeight;
                return true;
            }

            // Composing inside the lock keeps the fill and mask pair consistent when pushes race;
            // output size always follows the fill.
            composed = WebRtcAlpha.Composite(
                _fill, _fillWidth, _fillHeight,
                _mask, _maskWidth, _maskHeight);
            outWidth = _fillWidth;
            outHeight = _fillHeight;
            return true;
        }
    }
}
