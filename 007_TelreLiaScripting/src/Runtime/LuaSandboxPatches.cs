using MoonSharp.Interpreter;

namespace TelreLia.Scripting.Runtime;

/// <summary>
/// Adjustments applied on top of <see cref="CoreModules.Preset_SoftSandbox"/> for plugin
/// instances.
/// </summary>
internal static class LuaSandboxPatches
{
    /// <summary>
    /// Sends Lua <c>print</c> output to the instance's <c>plugin.log</c> instead of the server's
    /// console. Output printed while no <c>plugin.log</c> function exists is dropped.
    /// </summary>
    public static void Apply(Script script)
    {
        // plugin is installed after the patches, so plugin.log is looked up when print runs.
        script.Options.DebugPrint = text =>
        {
            var plugin = script.Globals.Get("plugin");
            if (plugin.Type != DataType.Table) return;
            var log = plugin.Table.Get("log");
            if (log.Type is DataType.Function or DataType.ClrFunction)
            {
                script.Call(log, DynValue.NewString(text));
            }
        };
    }
}
