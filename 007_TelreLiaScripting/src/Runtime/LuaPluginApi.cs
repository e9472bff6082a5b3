/*
 * Builds the Lua-facing `plugin` table for one script instance, turning each Lua call into a call
 * on the descriptor's host bindings or on runtime-owned timer and socket objects. Every callback
 * checks its Lua arguments first and throws a ScriptRuntimeException, named after the Lua
 * function, before anything reaches the host. Tables cross the boundary as dictionaries through
 * LuaMarshal. The tcp, udp and http families are added only when the matching capability string is
 * present, so a script without them sees those fields as nil. Timers, sockets and listeners come
 * back to Lua as small tables of closures over the host object.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using MoonSharp.Interpreter;

namespace TelreLia.Scripting.Runtime;

/// <summary>
/// Builds the <c>plugin</c> table injected into each Lua instance.
/// </summary>
internal static class LuaPluginApi
{
    /// <summary>
    /// All callbacks close over this runtime, script and binding set, so the returned table belongs
    /// to this one instance; capability checks run once here, not on each call.
    /// </summary>
    public static Table Build(LuaInstanceRuntime runtime, Script script, LuaInstanceDescriptor descriptor, LuaTimerService timers, LuaSocketRegistry sockets)
    {
        var plugin = new Table(script);
        var bindings = descriptor.Bindings;

        // The config dictionary is read once, now, so keys added to it after Build are not visible
        // to the script.
        plugin["config"] = BuildReadOnlyConfig(script, descriptor.Config);

        // Plain delegates are converted by MoonSharp itself; these two differ only in the log
        // level they pass.
        plugin["log"] = (Action<string>)(msg => bindings.Log(LuaLogLevel.Info, msg));
        plugin["log_error"] = (Action<string>)(msg => bindings.Log(LuaLogLevel.Error, msg));
        plugin["set_status"] = (Action<string, string>)((state, msg) => bindings.SetStatus(state, msg));

        plugin["set_variable"] = DynValue.NewCallback((ctx, args) =>
        {
            // CastToString also accepts a number, so plugin.set_variable(5, x) uses the id "5";
            // nil, tables and booleans give null and throw.
            var id = args.Count > 0 ? args[0].CastToString() : null;
            if (id is null) throw new ScriptRuntimeException("plugin.set_variable: id must be a string");
            // Omitting the value passes null to SetVariable rather than failing.
            bindings.SetVariable(id, args.Count > 1 ? LuaMarshal.FromDynValue(args[1]) : null);
            return DynValue.Nil;
        }, "plugin.set_variable");

        plugin["get_variable"] = DynValue.NewCallback((ctx, args) =>
        {
            var id = args.Count > 0 ? args[0].CastToString() : null;
            if (id is null) throw new ScriptRuntimeException("plugin.get_variable: id must be a string");
            return LuaMarshal.ToDynValue(script, bindings.GetVariable(id));
        }, "plugin.get_variable");

        plugin["emit"] = DynValue.NewCallback((ctx, args) =>
        {
            var eventId = args.Count > 0 ? args[0].CastToString() : null;
            if (eventId is null) throw new ScriptRuntimeException("plugin.emit: eventId must be a string");
            // The token check runs after the id is validated, so a bad id still throws, but a call
            // with no token left returns nil silently and the event is dropped.
            if (!runtime.TryConsumeEmitToken()) return DynValue.Nil;
            // Anything other than a table, including a missing argument, sends an empty
            // dictionary; plugin.emit("x", 5) emits "x" with no data.
            var data = args.Count > 1 && args[1].Type == DataType.Table
                ? LuaMarshal.TableToDictionary(args[1].Table) : new Dictionary<string, object?>();
            bindings.Emit(eventId, data);
            return DynValue.Nil;
        }, "plugin.emit");

        // run_script(scriptId, data?) — asks the host to run a script, optionally seeding its data context.
        plugin["run_script"] = DynValue.NewCallback((ctx, args) =>
        {
            var scriptId = args.Count > 0 ? args[0].CastToString() : null;
            if (scriptId is null) throw new ScriptRuntimeException("plugin.run_script: scriptId must be a string");
            // Same rule as emit: non-table data becomes an empty dictionary. Unlike emit,
            // run_script takes no emit token.
            var data = args.Count > 1 && args[1].Type == DataType.Table
                ? LuaMarshal.TableToDictionary(args[1].Table) : new Dictionary<string, object?>();
            bindings.RunScript(scriptId, data);
            return DynValue.Nil;
        }, "plugin.run_script");

        // set_dynamic_actions({ { id, name, category, actionType, description, args = {...} }, ... })
        // Replaces the set of actions this script exposes. Pass an empty table to expose none.
        plugin["set_dynamic_actions"] = DynValue.NewCallback((ctx, args) =>
        {
            // An empty table is valid and hands SetDynamicActions an empty list.
            if (args.Count < 1 || args[0].Type != DataType.Table)
                throw new ScriptRuntimeException("plugin.set_dynamic_actions: an array of action tables is required (may be empty)");
            var actions = new List<IReadOnlyDictionary<string, object?>>();
            // Every value in the table is taken, whatever its key; one non-table entry throws
            // before SetDynamicActions runs, so a bad list never reaches the host in part.
            foreach (var entry in args[0].Table.Values)
            {
                if (entry.Type != DataType.Table)
                    throw new ScriptRuntimeException("plugin.set_dynamic_actions: every entry must be an action table");
                actions.Add(LuaMarshal.TableToDictionary(entry.Table));
            }
            bindings.SetDynamicActions(actions);
            return DynValue.Nil;
        }, "plugin.set_dynamic_actions");

        // set_action_options(actionId, argKey, options): options is an array of either plain strings
        // or { value/id/uuid = "...", label/name = "..." }. Pass an empty array to clear.
        plugin["set_action_options"] = DynValue.NewCallback((ctx, args) =>
        {
            var actionId = args.Count > 0 ? args[0].CastToString() : null;
            var argKey = args.Count > 1 ? args[1].CastToString() : null;
            // Both ids are checked together, so the message covers either one missing.
            if (actionId is null || argKey is null)
                throw new ScriptRuntimeException("plugin.set_action_options: actionId and argKey must be strings");
            if (args.Count < 3 || args[2].Type != DataType.Table)
                throw new ScriptRuntimeException("plugin.set_action_options: an options array is required (may be empty)");
            // Unlike the other setters, options go through ParseActionOptions, which drops bad
            // entries instead of throwing.
            bindings.SetActionOptions(actionId, argKey, ParseActionOptions(args[2].Table));
            return DynValue.Nil;
        }, "plugin.set_action_options");

        // set_script_members({ { id, kind }, ... }) — declares the member ids a script implements.
        // Pass an empty array to clear.
        plugin["set_script_members"] = DynValue.NewCallback((ctx, args) =>
        {
            if (args.Count < 1 || args[0].Type != DataType.Table)
                throw new ScriptRuntimeException("plugin.set_script_members: an array of member tables is required (may be empty)");
            var members = new List<IReadOnlyDictionary<string, object?>>();
            // Same all-or-nothing check as set_dynamic_actions: one bad entry throws before
            // SetScriptMembers is called.
            foreach (var entry in args[0].Table.Values)
            {
                if (entry.Type != DataType.Table)
                    throw new ScriptRuntimeException("plugin.set_script_members: every entry must be a member table ({ id, kind })");
                members.Add(LuaMarshal.TableToDictionary(entry.Table));
            }
            bindings.SetScriptMembers(members);
            return DynValue.Nil;
        }, "plugin.set_script_members");

        // set_pages({ { id, label }, ... }) — declares this script's pages. Pass an empty array to clear.
        plugin["set_pages"] = DynValue.NewCallback((ctx, args) =>
        {
            if (args.Count < 1 || args[0].Type != DataType.Table)
                throw new ScriptRuntimeException("plugin.set_pages: an array of page tables is required (may be empty)");
            var pages = new List<IReadOnlyDictionary<string, object?>>();
            // Same all-or-nothing check again, here before SetPages.
            foreach (var entry in args[0].Table.Values)
            {
                if (entry.Type != DataType.Table)
                    throw new ScriptRuntimeException("plugin.set_pages: every entry must be a page table ({ id, label })");
                pages.Add(LuaMarshal.TableToDictionary(entry.Table));
            }
            bindings.SetPages(pages);
            return DynValue.Nil;
        }, "plugin.set_pages");

        // invalidate_pages(ids) — requests the host refetch selected declared pages. `ids` is an
        // array of page IDs or a single ID string; any other value passes no list (all pages).
        plugin["invalidate_pages"] = DynValue.NewCallback((ctx, args) =>
        {
            // Null means no list at all; a table with no usable entries gives an empty list
            // instead, so invalidate_pages() and invalidate_pages({}) reach the host differently.
            List<string>? ids = null;
            if (args.Count > 0 && args[0].Type == DataType.Table)
            {
                ids = [];
                foreach (var entry in args[0].Table.Values)
                {
                    var id = entry.CastToString();
                    // Numbers become strings; entries CastToString cannot convert are skipped, not
                    // reported.
                    if (id is not null) ids.Add(id);
                }
            }
            else if (args.Count > 0 && args[0].Type == DataType.String)
            {
                ids = [args[0].String];
            }
            bindings.InvalidatePages(ids);
            return DynValue.Nil;
        }, "plugin.invalidate_pages");

        // Timer, byte and PNG helpers are always present, whatever the capabilities.
        plugin["timer"] = BuildTimerTable(script, timers);
        plugin["bytes"] = LuaBytes.Build(script);
        plugin["png_bgcolor"] = LuaPng.Callback();

        if (descriptor.Capabilities.Contains("tcp"))
        {
            plugin["tcp"] = DynValue.NewCallback((ctx, args) =>
            {
                var (host, port) = RequireHostPort(args, "plugin.tcp");
                // The timeout is read only from a table third argument and defaults to 3000 ms
                // when that table or field is absent or not numeric; the int cast truncates, so
                // 2500.9 becomes 2500.
                var connectTimeout = args.Count > 2 && args[2].Type == DataType.Table
                    ? (int)args[2].Table.Get("connect_timeout_ms").CastToNumber().GetValueOrDefault(3000)
                    : 3000;
                // The capacity check runs before the socket object exists, so exceeding it throws
                // without opening a connection.
                sockets.EnsureSocketCapacity("plugin.tcp");
                var socket = new LuaTcpSocket(runtime, host, port, connectTimeout);
                // Start is called before handlers can be attached, since Lua only gets the table,
                // and so on_data, after this returns.
                socket.Start();
                return DynValue.NewTable(BuildSocketTable(script, socket.Send, socket.OnData, socket.OnClose, socket.Close));
            }, "plugin.tcp");
        }

        if (descriptor.Capabilities.Contains("udp"))
        {
            plugin["udp"] = DynValue.NewCallback((ctx, args) =>
            {
                var (host, port) = RequireHostPort(args, "plugin.udp");
                // The interface option comes from the same third-argument table as in udp_listen,
                // and a malformed address throws here.
                var networkInterface = ReadIpOption(args, 2, "interface", "plugin.udp");
                var socket = LuaUdpSocket.Connect(runtime, host, port, networkInterface);
                return DynValue.NewTable(BuildSocketTable(script, socket.Send, socket.OnData, socket.OnClose, socket.Close));
            }, "plugin.udp");

            plugin["udp_listen"] = DynValue.NewCallback((ctx, args) =>
            {
                // A missing or non-numeric port becomes -1 and so fails the range check below.
                var port = args.Count > 0 ? (int)args[0].CastToNumber().GetValueOrDefault(-1) : -1;
                if (port < 0 || port > 65535)
                    throw new ScriptRuntimeException("plugin.udp_listen: port must be a number (0-65535)");
                if (args.Count < 2 || args[1].Type != DataType.Function)
                    throw new ScriptRuntimeException("plugin.udp_listen: a handler function is required");
                var multicastGroup = ReadIpOption(args, 2, "multicast_group", "plugin.udp_listen");
                var networkInterface = ReadIpOption(args, 2, "interface", "plugin.udp_listen");
                // An interface without a multicast group is rejected; a group without an interface
                // is allowed.
                if (multicastGroup is null && networkInterface is not null)
                    throw new ScriptRuntimeException("plugin.udp_listen: the interface option requires multicast_group");
                var listener = LuaUdpSocket.Listen(runtime, port, args[1].Function, multicastGroup, networkInterface);
                // A listener handle exposes only close; received packets go to the handler given
                // here.
                var handle = new Table(script) { ["close"] = (Action)listener.Close };
                return DynValue.NewTable(handle);
            }, "plugin.udp_listen");
        }

        if (descriptor.Capabilities.Contains("http"))
        {
            plugin["http"] = DynValue.NewCallback((ctx, args) =>
            {
                if (args.Count < 1 || args[0].Type != DataType.Table)
                    throw new ScriptRuntimeException("plugin.http: an options table is required");
                // The callback is optional; whatever LuaHttp.Execute returns is handed straight
                // back to Lua.
                Closure? callback = args.Count > 1 && args[1].Type == DataType.Function ? args[1].Function : null;
                return LuaHttp.Execute(runtime, script, args[0].Table, callback);
            }, "plugin.http");

            plugin["websocket"] = DynValue.NewCallback((ctx, args) =>
            {
                var url = args.Count > 0 ? args[0].CastToString() : null;
                if (string.IsNullOrEmpty(url)) throw new ScriptRuntimeException("plugin.websocket: url must be a string");
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "ws" && uri.Scheme != "wss"))
                    throw new ScriptRuntimeException("plugin.websocket: url must be ws:// or wss:// (same origin as plugin.http)");

                var options = args.Count > 1 && args[1].Type == DataType.Table ? args[1].Table : null;
                // The timeout stays at 5000 ms when no options table is given.
                var connectTimeout = 5000;
                // Header names compare case-insensitively, so "X-Key" and "x-key" in one table
                // leave a single entry, whichever is written last.
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (options is not null)
                {
                    // The value is clamped to 1..10000 ms: 0 becomes 1, 60000 becomes 10000, and a
                    // missing field gives 5000.
                    connectTimeout = Math.Clamp((int)options.Get("connect_timeout_ms").CastToNumber().GetValueOrDefault(5000), 1, 10000);
                    var headerTable = options.Get("headers");
                    if (headerTable.Type == DataType.Table)
                    {
                        foreach (var (headerName, headerValue) in LuaMarshal.TableToDictionary(headerTable.Table))
                        {
                            // Values are stringified with ToString; null values and empty names
                            // are skipped.
                            var text = headerValue?.ToString();
                            if (text is not null && !string.IsNullOrEmpty(headerName)) headers[headerName] = text;
                        }
                    }
                }

                sockets.EnsureSocketCapacity("plugin.websocket");
                var socket = new LuaWebSocket(runtime, uri, headers, connectTimeout);
                socket.Start();
                var table = new Table(script)
                {
                    ["send"] = DynValue.NewCallback((sendCtx, sendArgs) =>
                    {
                        // Unlike tcp and udp sockets, the websocket passes the payload on as a
                        // string, with no byte conversion.
                        var payload = sendArgs.Count > 0 ? sendArgs[0].CastToString() : null;
                        if (payload is null) throw new ScriptRuntimeException("sock.send: payload must be a string");
                        socket.Send(payload);
                        return DynValue.Nil;
                    }, "sock.send"),

                    ["on_message"] = DynValue.NewCallback((messageCtx, messageArgs) =>
                    {
                        // Passing anything other than a function hands null to OnMessage; on_close
                        // below follows the same rule.
                        socket.OnMessage(messageArgs.Count > 0 && messageArgs[0].Type == DataType.Function ? messageArgs[0].Function : null);
                        return DynValue.Nil;
                    }, "sock.on_message"),

                    ["on_close"] = DynValue.NewCallback((closeCtx, closeArgs) =>
                    {
                        socket.OnClose(closeArgs.Count > 0 && closeArgs[0].Type == DataType.Function ? closeArgs[0].Function : null);
                        return DynValue.Nil;
                    }, "sock.on_close"),

                    ["close"] = (Action)socket.Close,
                };
                return DynValue.NewTable(table);
            }, "plugin.websocket");
        }

        return plugin;
    }

    // --- config: deeply read-only --------------------------------------------

    private static Table BuildReadOnlyConfig(Script script, IReadOnlyDictionary<string, object?> config)
    {
        // The data lives in a separate table and the view stays empty, so every read falls through
        // __index to data and every write reaches __newindex.
        var data = new Table(script);
        foreach (var (key, value) in config) data[key] = LuaMarshal.ToDynValue(script, value);

        var view = new Table(script);
        var meta = new Table(script);
        meta["__index"] = data;
        meta["__newindex"] = DynValue.NewCallback(
            (ctx, args) => throw new ScriptRuntimeException("plugin.config is read-only"), "config.__newindex");
        // A protected __metatable makes getmetatable return false and setmetatable fail, so Lua
        // cannot take off the read-only guard.
        meta["__metatable"] = DynValue.NewBoolean(false);
        view.MetaTable = meta;
        return view;
    }

    // --- timers --------------------------------------------------------------

    private static Table BuildTimerTable(Script script, LuaTimerService timers)
    {
        // after and every share StartTimer; only the repeating flag and the name in error messages
        // differ.
        return new Table(script)
        {
            ["after"] = DynValue.NewCallback((ctx, args) => StartTimer(script, timers, args, repeating: false, name: "plugin.timer.after"), "plugin.timer.after"),
            ["every"] = DynValue.NewCallback((ctx, args) => StartTimer(script, timers, args, repeating: true, name: "plugin.timer.every"), "plugin.timer.every"),
        };
    }

    /// <summary>Args: <c>(milliseconds, callback)</c> — returns a handle with <c>cancel()</c>.</summary>
    private static DynValue StartTimer(Script script, LuaTimerService timers, CallbackArguments args, bool repeating, string name)
    {
        // Missing or non-numeric input becomes -1 and throws; zero is allowed, and the int cast
        // truncates 10.7 to 10.
        var ms = args.Count > 0 ? (int)args[0].CastToNumber().GetValueOrDefault(-1) : -1;
        if (ms < 0) throw new ScriptRuntimeException(name + ": milliseconds must be a non-negative number");
        if (args.Count < 2 || args[1].Type != DataType.Function)
            throw new ScriptRuntimeException(name + ": a callback function is required");
        var callback = args[1].Function;

        // The cancel closure below captures this handle, so Lua never sees it directly.
        var handle = repeating ? timers.Every(ms, callback) : timers.After(ms, callback);
        var table = new Table(script)
        {
            ["cancel"] = DynValue.NewCallback((ctx, cancelArgs) =>
            {
                handle.Cancel();
                return DynValue.Nil;
            }, name + ".cancel"),
        };
        return DynValue.NewTable(table);
    }

    // --- tcp/udp sockets -----------------------------------------------------

    private static Table BuildSocketTable(Script script, Action<byte[]> send, Action<Closure?> onData, Action<Closure?> onClose, Action close) => new(script)
    {
        ["send"] = DynValue.NewCallback((ctx, args) =>
        {
            // A number payload is accepted in its string form; the string is then turned into
            // bytes by LuaMarshal.LuaStringToBytes.
            var data = args.Count > 0 ? args[0].CastToString() : null;
            if (data is null) throw new ScriptRuntimeException("sock.send: payload must be a string");
            send(LuaMarshal.LuaStringToBytes(data));
            return DynValue.Nil;
        }, "sock.send"),

        ["on_data"] = DynValue.NewCallback((ctx, args) =>
        {
            // A non-function argument passes null to the socket's data hook, the same rule as
            // on_close.
            onData(args.Count > 0 && args[0].Type == DataType.Function ? args[0].Function : null);
            return DynValue.Nil;
        }, "sock.on_data"),

        ["on_close"] = DynValue.NewCallback((ctx, args) =>
        {
            onClose(args.Count > 0 && args[0].Type == DataType.Function ? args[0].Function : null);
            return DynValue.Nil;
        }, "sock.on_close"),

        ["close"] = close,
    };

    // --- helpers -------------------------------------------------------------

    private static (string Host, int Port) RequireHostPort(CallbackArguments args, string name)
    {
        // Checks run in argument order, so with both bad, only the host error is reported.
        var host = args.Count > 0 ? args[0].CastToString() : null;
        if (string.IsNullOrEmpty(host)) throw new ScriptRuntimeException(name + ": host must be a string");
        // Port 0 passes the range check; -1 stands for a missing or non-numeric port.
        var port = args.Count > 1 ? (int)args[1].CastToNumber().GetValueOrDefault(-1) : -1;
        if (port < 0 || port > 65535) throw new ScriptRuntimeException(name + ": port must be a number (0-65535)");
        return (host, port);
    }

    /// <summary>
    /// Reads an optional IP-address string field from a trailing options table (the third
    /// argument of <c>plugin.udp</c>/<c>plugin.udp_listen</c>), returning null when the table
    /// is absent or the field is not a string. A present but malformed value throws rather
    /// than silently falling back to the platform default.
    /// </summary>
    private static string? ReadIpOption(CallbackArguments args, int argIndex, string key, string name)
    {
        // A non-table options argument counts as no options, not an error.
        if (args.Count <= argIndex || args[argIndex].Type != DataType.Table) return null;
        var value = args[argIndex].Table.Get(key);
        // A non-string field, such as a number, is treated as absent rather than as malformed.
        if (value.Type != DataType.String) return null;
        if (!IPAddress.TryParse(value.String, out _))
            throw new ScriptRuntimeException(name + ": " + key + " must be a valid IP address");
        return value.String;
    }

    /// <summary>
    /// Parses a <c>plugin.set_action_options</c> options array into select options.
    /// Accepted shapes: <c>{"A", "B"}</c> (value = label), <c>{{value = "Input-prerec", label = "PreRec"}}</c> or
    /// <c>{{ id = "...", name = "..." }}</c> (a <c>uuid</c> field is also accepted as the value).
    /// Numeric keys are taken in ascending order; other keys are ignored.
    /// </summary>
    internal static List<PluginSelectOption> ParseActionOptions(Table table)
    {
        // Only numeric keys are kept, so a hash-style table yields no options.
        var indexed = new List<(double Index, DynValue Entry)>();
        foreach (var pair in table.Pairs)
        {
            if (pair.Key.Type == DataType.Number) indexed.Add((pair.Key.Number, pair.Value));
        }

        // Sorting fixes the order whatever order Pairs yields: keys 3, 1, 2 are emitted as 1, 2,
        // 3, and fractional keys sort among them.
        indexed.Sort((a, b) => a.Index.CompareTo(b.Index));
        var options = new List<PluginSelectOption>(indexed.Count);
        foreach (var (_, entry) in indexed)
        {
            // Entries that fail to parse are dropped silently, so the result can be shorter than
            // the input.
            if (TryParseSelectOption(entry, out var option)) options.Add(option);
        }

        return options;
    }

    private static bool TryParseSelectOption(DynValue entry, out PluginSelectOption option)
    {
        option = default;
        if (entry.Type == DataType.Table)
        {
            // The first non-empty field wins in this order; {id = "a", uuid = "b"} gives "a".
            var value = FirstString(entry.Table, "value", "Value", "id", "uuid");
            if (string.IsNullOrEmpty(value)) return false;
            // With no label field the value is used as label, so {id = "a"} yields value "a" and
            // label "a".
            var label = FirstString(entry.Table, "label", "Label", "name", "Name") ?? value;
            option = new PluginSelectOption(value, label);
            return true;
        }

        // Strings and numbers pass here; values CastToString cannot convert, or empty strings, are
        // skipped.
        var text = entry.CastToString();
        if (string.IsNullOrEmpty(text)) return false;
        option = new PluginSelectOption(text);
        return true;
    }

    private static string? FirstString(Table table, params string[] keys)
    {
        foreach (var key in keys)
        {
            // CastToString turns numbers into strings, so {value = 5} yields "5"; empty strings
            // fall through to the next key.
            var value = table.Get(key).CastToString();
            if (!string.IsNullOrEmpty(value)) return value;
        }

        return null;
    }
}
