/*
 * Builds the Lua table of interactive functions for a script instance and forwards each call to
 * the bindings taken from the instance descriptor. Every callback captures the same script and
 * bindings, checks its Lua arguments, turns Lua tables into dictionaries through LuaMarshal, and
 * turns host results back into Lua values. The table holds nested state, audio and media subtables
 * next to plain config, broadcast and clients functions. Argument errors are raised as
 * ScriptRuntimeException, so the calling script sees them as Lua errors.
 */
using System;
using System.Collections.Generic;
using MoonSharp.Interpreter;

namespace TelreLia.Scripting.Runtime;

internal static class LuaInteractiveApi
{
    public static Table Build(Script script, LuaInstanceDescriptor descriptor)
    {
        var bindings = descriptor.Bindings;
        var interactive = new Table(script);

        var state = new Table(script);
        // Numbers given as the key are cast to their string form. A missing value argument stores
        // null.
        state["set"] = DynValue.NewCallback((_, args) =>
        {
            var key = args.Count > 0 ? args[0].CastToString() : null;
            if (string.IsNullOrEmpty(key))
            {
                throw new ScriptRuntimeException("interactive.state.set: key must be a string");
            }
            bindings.InteractiveSetState(key!, args.Count > 1 ? LuaMarshal.FromDynValue(args[1]) : null);
            return DynValue.Nil;
        }, "interactive.state.set");
        state["get"] = DynValue.NewCallback((_, args) =>
        {
            var key = args.Count > 0 ? args[0].CastToString() : null;
            if (string.IsNullOrEmpty(key))
            {
                throw new ScriptRuntimeException("interactive.state.get: key must be a string");
            }
            // The stored value is converted back for Lua on every read, so the script receives a
            // fresh Lua value and not the stored one.
            return LuaMarshal.ToDynValue(script, bindings.InteractiveGetState(key!));
        }, "interactive.state.get");
        interactive["state"] = state;

        interactive["config"] = DynValue.NewCallback((_, _) =>
            LuaMarshal.ToDynValue(script, bindings.InteractiveGetConfig()), "interactive.config");

        interactive["broadcast"] = DynValue.NewCallback((_, args) =>
        {
            var topic = args.Count > 0 ? args[0].CastToString() : null;
            if (string.IsNullOrEmpty(topic))
            {
                throw new ScriptRuntimeException("interactive.broadcast: topic must be a string");
            }
            // A missing or non-table payload is sent as an empty dictionary rather than raising an
            // error.
            var payload = args.Count > 1 && args[1].Type == DataType.Table
                ? LuaMarshal.TableToDictionary(args[1].Table)
                : new Dictionary<string, object?>();
            var role = args.Count > 2 ? args[2].CastToString() : null;
            // A role other than display or admin is rejected; passing no third argument leaves it
            // null.
            if (role is not null && role is not ("display" or "admin"))
            {
                throw new ScriptRuntimeException("interactive.broadcast: role must be \"display\", \"admin\", or nil");
            }
            bindings.InteractiveBroadcast(topic!, payload, role);
            return DynValue.Nil;
        }, "interactive.broadcast");

        interactive["clients"] = DynValue.NewCallback((_, _) =>
        {
            // Builds a 1-based Lua sequence so the script can walk the clients with ipairs; an
            // empty client set yields an empty table.
            var result = new Table(script);
            var index = 1;
            foreach (var client in bindings.InteractiveGetClients())
            {
                result[index++] = LuaMarshal.ToDynValue(script, client);
            }
            return DynValue.NewTable(result);
        }, "interactive.clients");

        var audio = new Table(script);
        audio["play"] = DynValue.NewCallback((_, args) =>
        {
            if (args.Count < 1 || args[0].Type != DataType.Table)
            {
                throw new ScriptRuntimeException(
                    "interactive.audio.play: an options table is required ({ asset = \"sounds/x.wav\" } or { file = \"<library guid>\" })");
            }
            bindings.InteractiveAudioPlay(LuaMarshal.TableToDictionary(args[0].Table));
            return DynValue.Nil;
        }, "interactive.audio.play");
        audio["stop"] = DynValue.NewCallback((_, args) =>
        {
            // The optional first argument goes through as is, so calling stop with no argument
            // hands null to the bindings.
            bindings.InteractiveAudioStop(args.Count > 0 ? args[0].CastToString() : null);
            return DynValue.Nil;
        }, "interactive.audio.stop");
        interactive["audio"] = audio;

        var media = new Table(script);
        media["list"] = DynValue.NewCallback((_, args) =>
        {
            // The filter stays null unless the first argument is a table; any other type is
            // ignored rather than rejected.
            IReadOnlyDictionary<string, object?>? filter = null;
            if (args.Count > 0 && args[0].Type == DataType.Table)
            {
                filter = LuaMarshal.TableToDictionary(args[0].Table);
            }
            var result = new Table(script);
            var index = 1;
            foreach (var asset in bindings.InteractiveMediaList(filter))
            {
                result[index++] = LuaMarshal.ToDynValue(script, asset);
            }
            return DynValue.NewTable(result);
        }, "interactive.media.list");
        interactive["media"] = media;

        return interactive;
    }
}
