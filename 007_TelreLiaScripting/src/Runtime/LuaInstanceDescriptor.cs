/*
 * Groups one Lua instance's identity, package paths, capabilities, config and host bindings into a
 * record whose properties are set at construction.
 */
namespace TelreLia.Scripting.Runtime;

/// <summary>
/// Interactive is the only optional parameter and defaults to false.
/// </summary>
public sealed record LuaInstanceDescriptor(
    string InstanceId,
    string PackageRoot,
    string EntryFile,
    IReadOnlySet<string> Capabilities,
    IReadOnlyDictionary<string, object?> Config,
    IHostBindings Bindings,
    bool Interactive = false);
