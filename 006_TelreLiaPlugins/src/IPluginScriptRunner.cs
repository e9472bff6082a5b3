namespace TelreLia.Plugins;

/// <summary>Runs a show script on a plugin's request (<c>plugin.run_script</c>).</summary>
public interface IPluginScriptRunner
{
    /// <summary>
    /// Starts the script <paramref name="scriptId"/> with <paramref name="args"/> as its data;
    /// problems the plugin should see go to <paramref name="warn"/>.
    /// </summary>
    void RunScript(string scriptId, IReadOnlyDictionary<string, object?>? args, Action<string> warn);
}
