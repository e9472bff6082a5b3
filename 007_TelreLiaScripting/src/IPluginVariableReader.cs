/*
 * Declares the contracts the scripting layer relies on to read plugin instance variables, fetch
 * script object definitions and resolve call targets. All fetching methods are asynchronous and
 * accept an optional cancellation token.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Interop;
using Microsoft.Extensions.Logging;

namespace TelreLia.Scripting
{
    public interface IPluginVariableReader
    {
        bool InstanceExists(string instanceId);
        /// <summary>
        /// The result is untyped and nullable, so callers must check for null and cast.
        /// </summary>
        object? GetVariable(string instanceId, string variableId);
    }

    public interface IScriptObjectCatalog
    {
        Task<IReadOnlyList<Scripting.ScriptObjectDefinition>> GetObjectsAsync(
            CancellationToken ct = default);
    }

    public interface IScriptCallCatalog
    {
        /// <summary>
        /// The nullable result lets an implementation report that no target matches the slug.
        /// </summary>
        Task<ScriptCallTarget?> FindBySlugAsync(string slug, CancellationToken ct = default);
        Task<IReadOnlyList<ScriptCallTarget>> ListAsync(CancellationToken ct = default);
    }
}
