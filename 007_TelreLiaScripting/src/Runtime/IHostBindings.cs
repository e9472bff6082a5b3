namespace TelreLia.Scripting.Runtime;

/// <summary>
/// What a Lua script can reach for: low-level state interaction (log/status/var/
/// emit) plus optional host extensibility.
/// </summary>
public interface IHostBindings
{
  /// <summary>
  /// Members without a body must be implemented by every host; the rest default to no-ops or empty
  /// results.
  /// </summary>
  void Log(LuaLogLevel level, string message);
  void SetStatus(string state, string message);
  void SetVariable(string id, object? value);
  object? GetVariable(string id);
  void Emit(string eventId, IReadOnlyDictionary<string, object?>? payload);

  // All of the following default to no-ops.

  /// <summary>Run another script by id with the given arguments.</summary>
  void RunScript(string scriptId, IReadOnlyDictionary<string, object?>? args) { }

  /// <summary>Replace the plugin's registered show actions.</summary>
  void SetDynamicActions(IReadOnlyList<IReadOnlyDictionary<string, object?>> actions) { }

  /// <summary>Refresh the options of one action argument.</summary>
  void SetActionOptions(string actionId, string argKey, IReadOnlyList<PluginSelectOption> options) { }
  /// <summary>
  /// Convenience overload: wraps each plain string as a PluginSelectOption and forwards, so a host
  /// overriding only the option-list version handles both.
  /// </summary>
  void SetActionOptions(string actionId, string argKey, IReadOnlyList<string> options)
    => SetActionOptions(actionId, argKey, options.Select(s => new PluginSelectOption(s)).ToArray());

  /// <summary>Replace the plugin's UI pages.</summary>
  void SetPages(IReadOnlyList<IReadOnlyDictionary<string, object?>> pages) { }

  /// <summary>Replace the plugin's script members.</summary>
  void SetScriptMembers(IReadOnlyList<IReadOnlyDictionary<string, object?>> members) { }

  /// <summary>Mark these page ids as needing a refetch.</summary>
  void InvalidatePages(IReadOnlyList<string> pageIds) { }

  /// <summary>Publish a value into the interactive state store.</summary>
  void InteractiveSetState(string key, object? value) { }

  /// <summary>Read a key from the interactive state store (null by default).</summary>
  object? InteractiveGetState(string key) => null;

  /// <summary>The interactive config; empty by default.</summary>
  IReadOnlyDictionary<string, object?> InteractiveGetConfig() => new Dictionary<string, object?>();

  /// <summary>Broadcast a topic to interactive clients, optionally filtered by role.</summary>
  void InteractiveBroadcast(string topic, IReadOnlyDictionary<string, object?>? payload,
    string? role) { }

  /// <summary>Connected interactive clients; empty by default.</summary>
  IReadOnlyList<IReadOnlyDictionary<string, object?>> InteractiveGetClients()
    => Array.Empty<IReadOnlyDictionary<string, object?>>();

  /// <summary>Play audio with the given options.</summary>
  void InteractiveAudioPlay(IReadOnlyDictionary<string, object?> options) { }

  /// <summary>Stop audio with the given tag.</summary>
  void InteractiveAudioStop(string? tag) { }

  /// <summary>List media matching the given options; empty by default.</summary>
  IReadOnlyList<IReadOnlyDictionary<string, object?>> InteractiveMediaList(
    IReadOnlyDictionary<string, object?> options)
    => Array.Empty<IReadOnlyDictionary<string, object?>>();
}
