namespace TelreLia.Plugins;

using TelreLia.Core.Endpoints;
using TelreLia.Scripting;

/// <summary>
/// Cross-plugin reader for the scripting engine: views the named plugin instance's running values.
/// </summary>
public sealed class PluginVariableReader(IEndpointRegistry endpoints) : IPluginVariableReader
{
    public bool InstanceExists(string instanceId)
    {
        return endpoints.GetById(instanceId) is PluginEndpoint;
    }

    public object? GetVariable(string instanceId, string variableId)
    {
        // Null covers a missing instance, a non-plugin endpoint and an unknown variable, as well
        // as a variable whose value is null.
        return endpoints.GetById(instanceId) is PluginEndpoint plugin
               && plugin.Variables.TryGetValue(variableId, out var value)
                   ? value
                   : null;
    }
}
