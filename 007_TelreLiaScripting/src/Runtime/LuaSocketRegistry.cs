using System.Collections.Concurrent;
using MoonSharp.Interpreter;

namespace TelreLia.Scripting.Runtime;

/// <summary>
/// The open sockets of one Lua instance: enforces <see cref="LuaRuntimeOptions.MaxOpenSockets"/>
/// and <see cref="LuaRuntimeOptions.MaxListeners"/>, keeps listener ports unique, and closes
/// everything when the instance stops or faults.
/// </summary>
internal sealed class LuaSocketRegistry
{
    private readonly LuaRuntimeOptions _options;
    private readonly ConcurrentDictionary<long, ILuaSocket> _sockets = new();
    private readonly HashSet<int> _listenerPorts = new();
    private readonly object _portSync = new();
    private long _nextId;

    public LuaSocketRegistry(LuaRuntimeOptions options)
    {
        _options = options;
    }

    /// <summary>Number of registered sockets, listeners included.</summary>
    public int Count => _sockets.Count;

    /// <summary>Number of reserved listener ports.</summary>
    public int ListenerCount
    {
        get { lock (_portSync) return _listenerPorts.Count; }
    }

    /// <summary>Adds a socket and returns the id that <see cref="Remove"/> takes.</summary>
    public long Register(ILuaSocket socket)
    {
        var id = Interlocked.Increment(ref _nextId);
        _sockets[id] = socket;
        return id;
    }

    /// <summary>Forgets a socket; unknown ids are ignored.</summary>
    public void Remove(long id) => _sockets.TryRemove(id, out _);

    /// <summary>Throws a script error when the instance already holds MaxOpenSockets sockets.</summary>
    public void EnsureSocketCapacity(string name)
    {
        if (_sockets.Count >= _options.MaxOpenSockets)
        {
            throw new ScriptRuntimeException(
                $"{name}: MaxOpenSockets ({_options.MaxOpenSockets}) already open " +
                "— close unused sockets before opening more");
        }
    }

    /// <summary>
    /// Claims a listener port. Throws a script error when MaxListeners are already reserved or
    /// this instance already listens on the port.
    /// </summary>
    public void ReserveListenerPort(int port)
    {
        lock (_portSync)
        {
            if (_listenerPorts.Count >= _options.MaxListeners)
            {
                throw new ScriptRuntimeException(
                    $"plugin.udp_listen: MaxListeners ({_options.MaxListeners}) already listening");
            }
            if (!_listenerPorts.Add(port))
            {
                throw new ScriptRuntimeException($"plugin.udp_listen: already listening on port {port}");
            }
        }
    }

    /// <summary>Frees a listener port claimed by <see cref="ReserveListenerPort"/>.</summary>
    public void ReleaseListenerPort(int port)
    {
        lock (_portSync) _listenerPorts.Remove(port);
    }

    /// <summary>Force-closes every registered socket.</summary>
    public void CloseAll()
    {
        // A snapshot, because each ForceClose removes its own entry.
        foreach (var socket in _sockets.Values.ToArray())
        {
            try { socket.ForceClose(); }
            catch { /* one failing socket must not keep the others open */ }
        }
    }
}
