/*
 * Decides whether channel audio is passed on to a voice LLM session. LlmListenModes reduces any
 * mode text to open or ptl, and LlmListenGate keeps a latch and a held flag under one lock. The
 * gate is open while either flag is set; Apply sets the flags by action name, and SetMode resets
 * both when the mode changes.
 */
using System.Text.Json;

namespace TelreLia.Core.Intercom;

public static class LlmListenModes
{
    public const string Open = "open";
    public const string Ptl = "ptl";

    /// <summary>
    /// Only a case-insensitive, untrimmed match of "ptl" selects ptl; null, blank and unknown text
    /// mean open.
    /// </summary>
    public static string Normalize(string? mode)
        => string.Equals(mode, Ptl, StringComparison.OrdinalIgnoreCase) ? Ptl : Open;
}

/// <summary>
/// Forwarding gate for <see cref="VoiceLlmBinding"/> realtime input.
/// <c>open</c> forwards always; <c>ptl</c> holds until the latched toggle or held button.
/// </summary>
public sealed class LlmListenGate
{
    private string _mode;
    private bool _latched;
    private bool _ptlHeld;
    private readonly object _lock = new();

    public LlmListenGate(string? mode = null)
    {
        _mode = LlmListenModes.Normalize(mode);
        // Open mode starts latched, so audio flows at once; ptl starts closed until enable or
        // ptl-down.
        _latched = _mode == LlmListenModes.Open;
    }

    public string Mode { get { lock (_lock) return _mode; } }
    public bool Latched { get { lock (_lock) return _latched; } }
    public bool PtlHeld { get { lock (_lock) return _ptlHeld; } }

    /// <summary>True when PCM should be forwarded into the LLM session.</summary>
    public bool IsOpen
    {
        get
        {
            lock (_lock)
                return _latched || _ptlHeld;
        }
    }

    /// <summary>Returns true when a known action was applied.</summary>
    public bool Apply(string? action)
    {
        lock (_lock)
        {
            // Actions work the same way in either mode, so "disable" also closes an open-mode
            // gate; null and unknown actions change nothing and return false.
            switch (action?.ToLowerInvariant())
            {
                case "enable":
                    _latched = true;
                    return true;
                case "disable":
                    _latched = false;
                    return true;
                case "ptl-down":
                    _ptlHeld = true;
                    return true;
                case "ptl-up":
                    _ptlHeld = false;
                    return true;
                default:
                    return false;
            }
        }
    }

    public void SetMode(string? mode)
    {
        var next = LlmListenModes.Normalize(mode);
        lock (_lock)
        {
            // Setting the current mode again does nothing and keeps the latch and held state.
            if (_mode == next)
                return;
            _mode = next;
            _latched = next == LlmListenModes.Open;
            _ptlHeld = false;
        }
    }

    public (string Mode, bool Latched, bool PtlHeld, bool IsOpen) Snapshot()
    {
        lock (_lock)
            return (_mode, _latched, _ptlHeld, _latched || _ptlHeld);
    }
}
