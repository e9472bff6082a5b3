using TelreLia.Core.Dmx;
using TelreLia.Io.Dmx;
using MoonSharp.Interpreter;

namespace TelreLia.Scripting;

/// <summary>
/// Lua DMX API for trigger scripts and ad-hoc scripts.
/// Registered as global 'dmx' object in Lua.
/// </summary>
[MoonSharpUserData]
public class LuaDmxApi
{
    private readonly DmxHub _hub;
    private readonly VirtualUniverseManager? _virtualManager;

    public LuaDmxApi(DmxHub hub, VirtualUniverseManager? virtualManager = null)
    {
        _hub = hub;
        _virtualManager = virtualManager;
    }

    /// <summary>
    /// Set virtual input channel value.
    /// </summary>
    public void set_virtual(int universe, int channel, int value)
    {
        var virtualMgr = GetOrThrow();
        // Clamped before the byte cast so out-of-range values saturate: 300 gives 255 and -5 gives
        // 0, instead of wrapping.
        virtualMgr.SetChannel(universe, channel, (byte)Math.Clamp(value, 0, 255));
    }

    /// <summary>
    /// Set a range of virtual channels.
    /// </summary>
    public void set_virtual_range(int universe, int startChannel, Table values)
    {
        var virtualMgr = GetOrThrow();
        var byteList = new List<byte>();
        // Table.Values order follows the table's own storage, not guaranteed ascending index;
        // values are placed from startChannel in that order.
        foreach (var v in values.Values)
        {
            // Non-numeric entries become 0 rather than failing; fractions truncate, so 12.9
            // becomes 12.
            var val = v.CastToNumber() is double d ? (int)d : 0;
            byteList.Add((byte)Math.Clamp(val, 0, 255));
        }
        virtualMgr.SetChannelRange(universe, startChannel, byteList.ToArray());
    }

    /// <summary>
    /// Get virtual input channel value.
    /// </summary>
    public int get_virtual(int universe, int channel)
    {
        // Returns 0 when no virtual manager is configured, unlike the setters which throw.
        return _virtualManager?.GetChannel(universe, channel) ?? 0;
    }

    /// <summary>
    /// Blackout all virtual channels in a universe.
    /// </summary>
    public void blackout_virtual(int universe)
    {
        var virtualMgr = GetOrThrow();
        virtualMgr.Blackout(universe);
    }

    /// <summary>
    /// Get the current DMX value of a channel in a universe.
    /// </summary>
    public int get_universe_channel(int universe, int channel)
    {
        // Channels are 1-based here, 1 to 512; anything outside reads as 0 without touching the
        // hub.
        if (channel < 1 || channel > 512) return 0;

        var uni = _hub.GetUniverse(universe);
        return uni?[channel] ?? 0;
    }

    /// <summary>
    /// Set a DMX channel value in a universe.
    /// </summary>
    public void set(int universe, int channel, int value)
    {
        _hub.SetChannel(universe, channel, (byte)Math.Clamp(value, 0, 255));
    }

    /// <summary>
    /// Blackout all DMX channels.
    /// </summary>
    public void blackout()
    {
        _hub.Blackout();
    }

    /// <summary>
    /// Set virtual input channel by name.
    /// </summary>
    public bool set_input(string inputName, int universe, int channel, int value)
    {
        // inputName is not used; the channel is addressed only by universe and channel, and a
        // missing manager returns false instead of throwing.
        if (_virtualManager == null) return false;
        _virtualManager.SetChannel(universe, channel, (byte)Math.Clamp(value, 0, 255));
        return true;
    }

    private VirtualUniverseManager GetOrThrow()
    {
        return _virtualManager
            ?? throw new InvalidOperationException("Virtual universe manager not configured");
    }
}
