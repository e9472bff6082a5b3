using MoonSharp.Interpreter;

namespace TelreLia.Scripting.Runtime;

/// <summary>
/// The <c>require</c> of a plugin instance: dot-path module names resolved inside the package
/// folder by <see cref="JailedScriptResolver"/>, each module run once and its result cached.
/// </summary>
internal static class LuaRequire
{
    /// <summary>Installs a global <c>require(name)</c> confined to <paramref name="packageRoot"/>.</summary>
    public static void Install(Script script, string packageRoot)
    {
        var loaded = new Dictionary<string, DynValue>(StringComparer.Ordinal);

        script.Globals["require"] = DynValue.NewCallback((ctx, args) =>
        {
            var name = args.Count > 0 && args[0].Type == DataType.String ? args[0].String : null;
            if (name is null)
                throw new ScriptRuntimeException("require: module name must be a non-empty string");
            if (loaded.TryGetValue(name, out var cached))
                return cached;

            var path = JailedScriptResolver.ResolveModule(packageRoot, name);
            var chunk = script.LoadString(File.ReadAllText(path), null, name);
            // The chunk runs as a tail call inside the VM, so the watchdog's forced yields still
            // reach it; the continuation caches what it returns (true when it returns nothing,
            // as in standard Lua).
            return DynValue.NewTailCallReq(new TailCallData
            {
                Function = chunk,
                Args = [DynValue.NewString(name)],
                Continuation = new CallbackFunction((_, results) =>
                {
                    var value = results.Count > 0 && !results[0].IsNil() ? results[0] : DynValue.True;
                    loaded[name] = value;
                    return value;
                }, "require:" + name),
            });
        }, "require");
    }
}
