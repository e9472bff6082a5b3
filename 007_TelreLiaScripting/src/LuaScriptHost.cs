/*
 * Runs user Lua source in a MoonSharp soft-sandbox interpreter and gives it a global `show` table
 * through which the script reaches the host. Each RunAsync or RunFunctionAsync call builds a fresh
 * Script, links the caller's token with the run tracker's token, loads endpoint object
 * definitions, and fills `show` in RegisterShowApi before running the chunk on a thread-pool task.
 * Built-in namespaces, plugin handles and generated endpoint objects turn Lua calls into command
 * ids and send them through ExecuteGuarded, which checks the run's tool policy and then blocks on
 * the command bus. show.scripts calls back into RunFunctionAsync to run another script's function.
 * Results, errors and cancellation all come back as a ScriptResult that carries the log lines
 * queued during the run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TelreLia.Core.Ai;
using TelreLia.Core.Commands;
using TelreLia.Core.Media;
using TelreLia.Core.ScriptData;
using TelreLia.Core.BrowserSensors;
using TelreLia.Io.Network;
using TelreLia.Scripting.Runtime;
using Microsoft.Extensions.Logging;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Debugging;

namespace TelreLia.Scripting
{
    /// <summary>Executes user Lua inside a sandbox, exposing a safe <c>show</c> API.</summary>
    public class LuaScriptHost
    {
        /// <summary>
        /// Every command a script issues, from any namespace or generated object, reaches this bus
        /// only through ExecuteGuarded, after the policy check.
        /// </summary>
        private readonly ICommandBus _commandBus;
        /// <summary>
        /// Optional. It is used only to look up a command's module for the tool policy check; when
        /// null, the policy is asked with a null module.
        /// </summary>
        private readonly ICommandRegistry? _commands;
        private readonly ILogger<LuaScriptHost>? _logger;

        /// <summary>
        /// The denial messages thrown by EnsureCommandAllowed and by cross-script calls contain
        /// this exact phrase, so a substring test on it separates a policy denial from other script
        /// errors.
        /// </summary>
        public const string ToolPolicyDeniedPhrase = "not allowed by this assistant's tool policy";
        /// <summary>
        /// When null, plugin handle :var calls and generated getters return nil and add a log line
        /// instead of failing.
        /// </summary>
        private readonly IPluginVariableReader? _pluginVariables;
        /// <summary>
        /// When present, each run is registered with Begin and removed with End in a finally block.
        /// Its run token is linked into the execution token, so cancelling that run token stops the
        /// script.
        /// </summary>
        private readonly ScriptRunTracker? _runTracker;
        private readonly IBrowserSensorReader? _browserSensors;
        /// <summary>
        /// Source of the endpoint definitions that become show.&lt;slug&gt; objects; when null, a
        /// run gets none.
        /// </summary>
        private readonly IScriptObjectCatalog? _scriptObjects;
        /// <summary>
        /// When null, the scriptData admin functions and collection handles throw, while
        /// show.scriptData.get returns nil.
        /// </summary>
        private readonly IScriptDataStore? _scriptData;
        /// <summary>
        /// When null, show.scripts is an empty table with no get function.
        /// </summary>
        private readonly IScriptCallCatalog? _scriptCalls;
        /// <summary>
        /// This store and the activity log below are written only by cross-script calls made
        /// through show.scripts handles.
        /// </summary>
        private readonly ScriptLastRunStore? _lastRuns;
        private readonly ScriptActivityLog? _activity;
        /// <summary>
        /// When null, show.processors.get returns nil and list returns an empty table.
        /// </summary>
        private readonly IMediaProcessorValueSource? _mediaProcessors;
        /// <summary>
        /// Not readonly because AttachAiGateway can replace it after construction. While it is
        /// null, show.llm and LLM endpoint objects raise a Lua error when used.
        /// </summary>
        private TelreLia.Core.Ai.IAiPromptGateway? _aiGateway;
        /// <summary>
        /// Starter handler text for OSC-triggered scripts. select("#", ...) counts the varargs, so
        /// the log line reports how many OSC arguments arrived.
        /// </summary>
        public const string OscTriggerBoilerplate =
@"
function onOscTrigger(...)
  show.log(""OSC trigger fired ("" .. select(""#"", ...) .. "" args)"")
end
";

        /// <summary>
        /// Starter handler text for plugin-event scripts. tostring keeps the concatenation from
        /// failing when instance or event is nil.
        /// </summary>
        public const string OnPluginEventBoilerplate =
@"
function onPluginEvent(instance, event, payload)
  show.log(""Plugin event: "" .. tostring(instance) .. ""/"" .. tostring(event))
end
";

        /// <summary>
        /// Starter handler for AI endpoint events, built the same way as the plugin-event template.
        /// </summary>
        public const string OnAiEventBoilerplate =
@"
function onAiEvent(endpointId, event, payload)
  show.log(""AI event: "" .. tostring(endpointId) .. ""/"" .. tostring(event))
end
";

        /// <summary>
        /// Starter handler for processor scripts. Its parameter order matches the onProcessor
        /// signature shown in HelpProcessors.
        /// </summary>
        public const string OnProcessorBoilerplate =
@"
function onProcessor(processorId, processorType, values)
  show.log(""Processor: "" .. tostring(processorId) .. ""/"" .. tostring(processorType))
end
";

        // Matches both forms a show script defines a public function with:
        //   function name(a, b)        and        name = function(a, b)
        // Private names start with '_' and are never public.
        private static readonly Regex PublicFunctionDeclRegex = new(
            @"(?m)^\s*(?:function\s+(?<name>[A-Za-z_][\w]*)\s*\((?<parameters>[^)]*)\)|(?<name>[A-Za-z_][\w]*)\s*=\s*function\s*\((?<parameters>[^)]*)\))",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Returned by GetScriptingHelp when no topic is given, and also placed before the note for
        /// an unknown topic, so keep it in step with the namespaces RegisterShowApi creates.
        /// </summary>
        private const string HelpOverview =
            "TelreLia Lua show.* API (LuaScriptHost — nothing else exists)\r\n" +
            "\r\n" +
            "Discovery (do this first when unsure):\r\n" +
            "  return show.scripting.help()\r\n" +
            "  return show.scripting.help(\"cartwall\")   -- also: audio, command, plugin, data, processors\r\n" +
            "  Cloud MCP: list_show_commands / execute_show_command\r\n" +
            "  Inside Lua for command data: show.command_result(id, args)\r\n" +
            "\r\n" +
            "Core:\r\n" +
            "  show.log(message)                         -- string only (NOT show.log.info)\r\n" +
            "  show.sleep(ms)\r\n" +
            "  show.command(commandId, argsTable)        -- returns boolean ONLY\r\n" +
            "  show.command_result(commandId, argsTable) -- returns { ok, data, error }\r\n" +
            "  show.scripting.help([topic])              -- this help text\r\n" +
            "\r\n" +
            "Namespaces:\r\n" +
            "  show.audio.play(file) / show.audio.stop_all()\r\n" +
            "  show.dmx.set(universe, channel, value) / show.dmx.blackout() / show.dmx.scene_recall(name)\r\n" +
            "  show.timecode.start(slot) / show.timecode.stop(slot)\r\n" +
            "  show.osc.send(host, port, path, ...)\r\n" +
            "  show.intercom.enable/disable/route/mute/kick/llm_listen\r\n" +
            "  show.browser_sensor(endpointId)            -- latest browser gamepad / accelerometer sample or nil\r\n" +
            "  show.plugin(instanceId):action(name, args) / :var(name)\r\n" +
            "  show.<scriptSlug>.actionName(...)         -- direct endpoint actions (plugins and Resolume)\r\n" +
            "  show.endpoints.<scriptSlug>               -- same object as show.<scriptSlug>\r\n" +
            "  show.companion.pages.areaModes.buttons.houseLtsOff.press()  -- Bitfocus Companion tree\r\n" +
            "  show.<resolumeSlug>.triggerColumn(column) -- launch a 1-based Resolume column\r\n" +
            "  show.<resolumeSlug>.triggerClip(layer, clip) / clearClip(layer, clip)\r\n" +
            "  show.<resolumeSlug>.clearLayer(layer)     -- only non-destructive stop: take the layer off-air\r\n" +
            "  show.<resolumeSlug>.clearComposition()    -- take every Resolume layer off-air\r\n" +
            "  show.<scriptSlug>.prompt(message [, conversation])  -- text LLM with scriptSlug\r\n" +
            "  show.scripts.<slug>.method(...)           -- call another script's public top-level function\r\n" +
            "  show.llm(endpointId):prompt/abort/reset   -- when AI gateway is configured\r\n" +
            "  show.scriptData.*                         -- generic record collections (see help \"data\")\r\n" +
            "  show.processors.<slug>.values()           -- latest MediaPipe / data-processor payload\r\n" +
            "  show.<scriptSlug>.values()                -- same table when the processor has a script slug\r\n" +
            "\r\n" +
            "DOES NOT EXIST (will fail at runtime — never invent these):\r\n" +
            "  NO show.cartwall.*  -- cartwall is Command Bus only (audio.cartwall.*)\r\n" +
            "  show.log.info / show.log.warn / show.commands.list / show.commands.*\r\n" +
            "\r\n" +
            "Cartwall (Command Bus, not show.cartwall):\r\n" +
            "  List:    show.command_result(\"audio.cartwall.list\", {})\r\n" +
            "  Trigger: show.command(\"audio.cartwall.trigger\", { pageId=..., tile=\"r,c\", action=\"down\" })";

        /// <summary>
        /// Topic text for "cartwall". Cartwall has no Lua namespace, so the text points scripts to
        /// audio.cartwall.* command ids through show.command and show.command_result.
        /// </summary>
        private const string HelpCartwall =
            "Cartwall — NOT a show.cartwall.* Lua API\r\n" +
            "\r\n" +
            "There is NO show.cartwall namespace. Cartwall is Command Bus only via\r\n" +
            "show.command / show.command_result (or Cloud MCP execute_show_command).\r\n" +
            "\r\n" +
            "Discover pages/tiles:\r\n" +
            "  local r = show.command_result(\"audio.cartwall.list\", {})\r\n" +
            "  if r.ok then return r.data end\r\n" +
            "  return r.error\r\n" +
            "\r\n" +
            "Cloud MCP alternative:\r\n" +
            "  list_show_commands(server_id, module=\"audio\")\r\n" +
            "  execute_show_command(server_id, \"audio.cartwall.list\", {})\r\n" +
            "\r\n" +
            "Trigger a tile:\r\n" +
            "  show.command(\"audio.cartwall.trigger\", {\r\n" +
            "    pageId = \"PAGE-GUID\",\r\n" +
            "    tile = \"0,0\",      -- \"row,col\" string\r\n" +
            "    action = \"down\",   -- or \"up\"\r\n" +
            "  })\r\n" +
            "\r\n" +
            "Other audio.cartwall.* ids: use list_show_commands or\r\n" +
            "show.command_result with the ids you discover — do not invent a show.cartwall namespace.";

        /// <summary>
        /// Topic text for "audio". show.audio only wraps audio.play and audio.stop_all, as
        /// registered in RegisterShowApi.
        /// </summary>
        private const string HelpAudio =
            "show.audio (convenience wrappers) + Command Bus audio.*\r\n" +
            "\r\n" +
            "Lua conveniences:\r\n" +
            "  show.audio.play(file)      -- dispatches audio.play\r\n" +
            "  show.audio.stop_all()      -- dispatches audio.stop_all\r\n" +
            "\r\n" +
            "Everything else (cartwall, library queries, …) is Command Bus:\r\n" +
            "  show.command(\"audio.play\", { file = \"door-chime\" })\r\n" +
            "  show.command_result(\"audio.cartwall.list\", {})\r\n" +
            "\r\n" +
            "NO show.cartwall.* — use audio.cartwall.* command ids.\r\n" +
            "See also: show.scripting.help(\"cartwall\")";

        /// <summary>
        /// Topic text for "command" and "commands". It describes the boolean and result-table
        /// return shapes that RegisterShowApi builds.
        /// </summary>
        private const string HelpCommand =
            "show.command / show.command_result — generic Command Bus escape hatch\r\n" +
            "\r\n" +
            "  show.command(id, args)         → boolean (true/false). Failures go to run logs.\r\n" +
            "  show.command_result(id, args)  → { ok = bool, data = any|nil, error = string|nil }\r\n" +
            "\r\n" +
            "Prefer show.command_result when you need return data (lists, queries).\r\n" +
            "Prefer Cloud MCP list_show_commands + execute_show_command for agent discovery/invocation.\r\n" +
            "\r\n" +
            "Examples:\r\n" +
            "  return show.command(\"dmx.blackout\", {})\r\n" +
            "  local r = show.command_result(\"audio.cartwall.list\", {})\r\n" +
            "  if r.ok then return r.data else return r.error end\r\n" +
            "\r\n" +
            "There is NO show.commands.list() in Lua.";

        /// <summary>
        /// Topic text for "plugin" and "plugins". The colon-call rule mirrors the handle callbacks,
        /// which read the action or variable name from the second argument.
        /// </summary>
        private const string HelpPlugin =
            "show.plugin(instanceId) — handle onto a live plugin instance\r\n" +
            "\r\n" +
            "  local atem = show.plugin(\"atem-foh\")\r\n" +
            "  atem:action(\"program\", { me = 1, input = 4 })  -- plugin.atem-foh.program\r\n" +
            "  local v = atem:var(\"connected\")                 -- nil if unknown\r\n" +
            "\r\n" +
            "Colon-call required (:action / :var).\r\n" +
            "Discover instance ids and actions via Cloud MCP get_scripting_completions\r\n" +
            "or the on-prem scripting completions API.\r\n" +
            "\r\n" +
            "Direct object model (recommended for configured endpoints):\r\n" +
            "  Set a unique endpoint scriptSlug, then call its generated camelCase actions:\r\n" +
            "  show.atem.setAuxSource(3, 14)\r\n" +
            "  show.ledWall.setBrightness(900)\r\n" +
            "  show.resolume.triggerColumn(3)\r\n" +
            "  show.companion / show.endpoints.companion  -- Bitfocus Companion (default slug)\r\n" +
            "  show.companion.pages.areaModes.buttons.houseLtsOff.press()\r\n" +
            "\r\n" +
            "Direct objects preserve the same action validation and command-bus path as\r\n" +
            "show.plugin(...):action(...). They expose endpoint id/name/isOpen and manifest\r\n" +
            "variables as properties. Keep show.plugin for legacy/dynamic lookup.";

        /// <summary>
        /// Topic text for "data", "scriptdata" and "script-data". The call list matches the handle
        /// built in BuildCollectionHandle, including claim as an alias of update.
        /// </summary>
        private const string HelpScriptData =
            "show.scriptData — generic show-scoped record collections (Script Data console)\r\n" +
            "\r\n" +
            "Admin:\r\n" +
            "  show.scriptData.collections()\r\n" +
            "  show.scriptData.ensure_collection(\"kid-profiles\", fieldsTable [, slug])\r\n" +
            "  show.scriptData.delete_collection(\"kid_profiles\")\r\n" +
            "  show.scriptData.get(\"kid_profiles\")  -- handle or nil\r\n" +
            "\r\n" +
            "Per collection (slug is unique per show; e.g. kid-profiles → kid_profiles):\r\n" +
            "  local r = show.scriptData.kid_profiles.list({ status = \"pending\" })\r\n" +
            "  local r = show.scriptData.kid_profiles.get(id)\r\n" +
            "  local r = show.scriptData.kid_profiles.upsert(id, { displayName = \"Johnny\" })\r\n" +
            "  local r = show.scriptData.kid_profiles.update(id, patch, expectedRevision)\r\n" +
            "  local r = show.scriptData.kid_profiles.claim(id, patch, expectedRevision)  -- alias of update\r\n" +
            "  local r = show.scriptData.kid_profiles.delete(id)\r\n" +
            "\r\n" +
            "Every call returns { ok, data, error, conflict }.\r\n" +
            "Use expectedRevision / conflict for optimistic leases (greeting pipelines, etc.).";

        /// <summary>
        /// Topic text for "processors", "processor" and "mediapipe". values() and latest() both
        /// call the same value builder in BuildProcessorHandle.
        /// </summary>
        private const string HelpProcessors =
            "show.processors — MediaPipe data processors on WebRTC sources\r\n" +
            "\r\n" +
            "Each Live Media processor (face blendshapes, pose, hands, gestures, people\r\n" +
            "in frame, …) exposes its latest values to Lua. Give the processor a\r\n" +
            "scriptSlug to read it as show.<slug> or show.processors.<slug>.\r\n" +
            "\r\n" +
            "  local p = show.processors.stage_spot\r\n" +
            "  if p then\r\n" +
            "    local v = p.values()          -- or p.latest()\r\n" +
            "    if v.people and v.people[1] then\r\n" +
            "      local x = v.people[1].centerX   -- 0..1 stage position\r\n" +
            "    end\r\n" +
            "  end\r\n" +
            "\r\n" +
            "  local g = show.processors.get(\"proc:abc123\")\r\n" +
            "  return g and g.type\r\n" +
            "\r\n" +
            "On-change scripts declare:\r\n" +
            "\r\n" +
            "  function onProcessor(processorId, processorType, values)\r\n" +
            "    if processorType == \"gesture\" and values.primary == \"Open_Palm\" then\r\n" +
            "      show.dmx.scene_recall(\"wash\")\r\n" +
            "    end\r\n" +
            "  end\r\n" +
            "\r\n" +
            "Bind the script on the processor (on-change script + max rate) or add a\r\n" +
            "processor trigger path (processor id, type, slug, or '*').";

        /// <summary>
        /// Script.GlobalOptions is MoonSharp's process-wide option set, so this converter applies
        /// to every interpreter created afterwards, not only to this host's. It is also what turns
        /// browser_sensor's updatedAt into a string.
        /// </summary>
        static LuaScriptHost()
        {
            // Lua-facing DateTime values surface as ISO-8601 strings rather than raw userdata.
            Script.GlobalOptions.CustomConverters.SetClrToScriptCustomConversion<System.DateTime>(
                (s, v) => DynValue.FromObject(s, v.ToString("o")));
        }

        /// <summary>
        /// Only the command bus is required. Each optional dependency left null disables or empties
        /// the Lua feature that needs it; construction does not fail.
        /// </summary>
        public LuaScriptHost(
            ICommandBus commandBus,
            ILogger<LuaScriptHost>? logger = null,
            IPluginVariableReader? pluginVariables = null,
            IBrowserSensorReader? browserSensors = null,
            IScriptObjectCatalog? scriptObjects = null,
            IScriptDataStore? scriptData = null,
            IScriptCallCatalog? scriptCalls = null,
            ScriptLastRunStore? lastRuns = null,
            ScriptActivityLog? activity = null,
            ScriptRunTracker? runTracker = null,
            ICommandRegistry? commands = null,
            IMediaProcessorValueSource? mediaProcessors = null)
        {
            _commandBus = commandBus;
            _commands = commands;
            _logger = logger;
            _pluginVariables = pluginVariables;
            _runTracker = runTracker;
            _browserSensors = browserSensors;
            _scriptObjects = scriptObjects;
            _scriptData = scriptData;
            _scriptCalls = scriptCalls;
            _lastRuns = lastRuns;
            _activity = activity;
            _mediaProcessors = mediaProcessors;
        }

        /// <summary>
        /// Late-attaches the AI gateway used by <c>show.llm</c> and LLM script
        /// objects. The gateway is read when a prompt is made.
        /// </summary>
        public void AttachAiGateway(TelreLia.Core.Ai.IAiPromptGateway? gateway) => _aiGateway = gateway;

        /// <summary>
        /// Compiles the source without running it, using the same soft-sandbox module preset as
        /// real runs. Returns null when the source parses and the error text otherwise. Nothing
        /// executes and no show table exists, so calls to unknown show functions still pass
        /// validation.
        /// </summary>
        public string? Validate(string source)
        {
            try
            {
                _ = new Script(CoreModules.Preset_SoftSandbox).LoadString(source);
                return null;
            }
            catch (SyntaxErrorException ex)
            {
                // DecoratedMessage carries the chunk position when MoonSharp provides one; the
                // plain message is the fallback.
                return ex.DecoratedMessage ?? ex.Message;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Runs the whole chunk and returns its return value, converted by LuaMarshal, together
        /// with the log lines queued during the run. Errors raised inside the run come back as a
        /// failed ScriptResult instead of an exception.
        /// </summary>
        public async Task<ScriptResult> RunAsync(
            string source,
            Dictionary<string, object?>? globals = null,
            CancellationToken ct = default,
            ScriptRunContext? runContext = null)
        {
            // The script runs on a thread-pool task, so this queue collects lines from that thread
            // and is copied with ToList when the result is built.
            var logs = new ConcurrentQueue<string>();
            // Without a caller context, the run is labelled by source length: a 120-character
            // script becomes "unknown:120".
            var context = runContext ?? new ScriptRunContext { Source = $"unknown:{source.Length}" };
            // Begin registers the run before any other work, and the finally block pairs it with
            // End by RunId even when the run fails.
            var run = _runTracker?.Begin(context);
            // Either the caller's token or, for a tracked run, the tracker's run token trips
            // executionToken.
            using var linkedCts = run is null
                ? CancellationTokenSource.CreateLinkedTokenSource(ct)
                : CancellationTokenSource.CreateLinkedTokenSource(ct, run.Token);
            var executionToken = linkedCts.Token;
            try
            {
                // A new interpreter per run, so globals and function definitions do not carry over
                // between runs or between a caller and a nested cross-script call.
                var script = new Script(CoreModules.Preset_SoftSandbox);
                // The debugger is built over the same execution token that show.sleep and the
                // command calls receive.
                script.AttachDebugger(new CancellationDebugger(executionToken));
                // Endpoint definitions are fetched once per run, so an endpoint added during a run
                // appears only in later runs.
                var scriptObjects = _scriptObjects is null
                    ? Array.Empty<ScriptObjectDefinition>()
                    : await _scriptObjects.GetObjectsAsync(executionToken);
                // The show table is registered before the caller's globals are copied in, so a
                // caller global named show replaces the whole API.
                RegisterShowApi(script, logs, executionToken, scriptObjects, context);

                if (globals is not null)
                {
                    foreach (var (key, value) in globals)
                    {
                        // A [MoonSharpUserData] object (such as LuaDmxApi) converts only once its
                        // type is registered.
                        if (value is not null && value.GetType().IsDefined(typeof(MoonSharpUserDataAttribute), true))
                        {
                            UserData.RegisterType(value.GetType(), InteropAccessMode.Default);
                        }
                        script.Globals[key] = value;
                    }
                }

                // LoadString compiles the chunk; a syntax error here goes to the
                // SyntaxErrorException branch.
                var fn = script.LoadString(source);
                // The Lua call is synchronous and can block on sleeps and command-bus waits, so it
                // runs on a thread-pool task. The token only keeps an already cancelled task from
                // starting. Once the task is running, cancellation reaches the script through
                // callbacks that check the token, such as show.sleep.
                var result = await Task.Run(() => script.Call(fn), executionToken);

                // LuaMarshal converts the returned DynValue to a CLR value before the interpreter
                // goes out of scope.
                return ScriptResult.Ok(LuaMarshal.FromDynValue(result), logs.ToList());
            }
            catch (OperationCanceledException)
            {
                // Covers cancellation before the task starts and show.sleep's
                // OperationCanceledException when it arrives here unwrapped.
                return ScriptResult.Fail("Script cancelled", logs.ToList());
            }
            catch (ScriptRuntimeException ex)
            {
                // A cancelled run can surface as a Lua runtime error raised from a callback. The
                // token state is therefore checked first, so the error is not reported as a script
                // fault.
                if (linkedCts.IsCancellationRequested || ct.IsCancellationRequested)
                {
                    return ScriptResult.Fail("Script cancelled", logs.ToList());
                }

                _logger?.LogWarning("Lua runtime error: {Message}", ex.DecoratedMessage ?? ex.Message);
                return ScriptResult.Fail(ex.DecoratedMessage ?? ex.Message, logs.ToList());
            }
            catch (SyntaxErrorException ex)
            {
                _logger?.LogWarning("Lua syntax error: {Message}", ex.DecoratedMessage ?? ex.Message);
                return ScriptResult.Fail(ex.DecoratedMessage ?? ex.Message, logs.ToList());
            }
            catch (Exception ex)
            {
                // The same check applies to any other exception type, so a wrapped cancellation is
                // not logged as an execution error.
                if (linkedCts.IsCancellationRequested || ct.IsCancellationRequested)
                {
                    return ScriptResult.Fail("Script cancelled", logs.ToList());
                }

                _logger?.LogWarning(ex, "Lua execution error");
                return ScriptResult.Fail(ex.Message, logs.ToList());
            }
            finally
            {
                // Runs on success, failure or cancellation, pairing every Begin with an End.
                if (run is not null)
                {
                    _runTracker?.End(run.RunId);
                }
            }
        }

        /// <summary>
        /// True when the script source declares a top-level function with the
        /// given name.
        /// </summary>
        public static bool DeclaresFunction(string source, string functionName)
            => BuildFunctionRegex(functionName).IsMatch(source);

        /// <summary>
        /// Public top-level Lua functions declared by a script, sorted by name.
        /// Used to make scripts callable by remote scripts and generated code.
        /// </summary>
        public static IReadOnlyList<LuaPublicFunctionDeclaration> GetPublicFunctionDeclarations(string? source)
        {
            // Keyed by exact name, so when a script declares a name twice, the later match
            // replaces the earlier one's parameters.
            var declarations = new Dictionary<string, LuaPublicFunctionDeclaration>(StringComparer.Ordinal);
            // A null source counts as empty and gives an empty list. The pattern anchors at line
            // start with only whitespace allowed before it. As a result, "local function" and
            // dotted names such as M.run do not match, while an indented function nested inside
            // another function does.
            foreach (Match match in PublicFunctionDeclRegex.Matches(source ?? ""))
            {
                var name = match.Groups["name"].Value;
                // Names beginning with an underscore are private and never offered for
                // cross-script calls; BuildScriptCallHandle refuses them as well.
                if (name.Length == 0 || name[0] == '_')
                {
                    continue;
                }

                // Example: "a, b, ..." splits into [a, b, ...], which gives variadic true and
                // named parameters [a, b]. An empty parameter list gives no names.
                var parameters = match.Groups["parameters"].Value
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // Only a trailing ... counts as variadic; a ... anywhere else is simply dropped
                // from the named list.
                var variadic = parameters.LastOrDefault() == "...";
                var named = parameters.Where(parameter => parameter != "...").ToArray();
                declarations[name] = new LuaPublicFunctionDeclaration(name, named, variadic);
            }

            // Sorting ignores case for display, but de-duplication above is case-sensitive, so Run
            // and run both appear.
            return declarations.Values.OrderBy(declaration => declaration.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Public top-level Lua function names declared by a script, sorted by
        /// name. Used to make scripts callable by remote scripts and generated
        /// code.
        /// </summary>
        public static IReadOnlyList<string> GetPublicFunctionNames(string? source)
            => GetPublicFunctionDeclarations(source).Select(declaration => declaration.Name).ToArray();

        /// <summary>
        /// Whether a top-level function (<c>function name(a, b)</c> or
        /// <c>name = function(a, b)</c>) is declared, and its parameter count
        /// from the first matching declaration; the count is null when the
        /// function is variadic or not declared.
        /// </summary>
        public static (bool declared, int? arity) GetDeclaredArity(string source, string functionName)
        {
            // Uses the first textual match of either form, so a later redefinition with a
            // different parameter list is ignored.
            var match = BuildFunctionRegex(functionName).Match(source);
            if (!match.Success)
            {
                return (false, null);
            }

            // Group 1 holds the parameters of the function-statement form and group 2 those of the
            // assignment form; only one of them succeeds for a given match.
            var parameters = (match.Groups[1].Success
                ? match.Groups[1].Value
                : match.Groups[2].Value).Trim();
            if (parameters.Length == 0)
            {
                return (true, 0);
            }

            // The count is the number of comma-separated pieces. Examples: "a, b" and "a,b" both
            // give 2, while "a, ..." gives null.
            return parameters.Contains("...") ? (true, null) : (true, parameters.Split(',').Length);
        }

        /// <summary>
        /// Unlike PublicFunctionDeclRegex, this pattern is not anchored to line start. The escaped
        /// name makes characters such as dots match literally. A new Regex is built on every call.
        /// </summary>
        private static Regex BuildFunctionRegex(string functionName)
            => new(
                $@"(?:function\s+{Regex.Escape(functionName)}\s*\(([^)]*)\))|(?:{Regex.Escape(functionName)}\s*=\s*function\s*\(([^)]*)\))");

        /// <summary>
        /// Runs a named top-level function with positional arguments. The chunk
        /// runs first so the function gets defined; the result carries that
        /// function's return value. This is how a script calls another
        /// script's method.
        /// </summary>
        public async Task<ScriptResult> RunFunctionAsync(
            string source,
            string functionName,
            IReadOnlyList<object?> args,
            CancellationToken ct = default,
            ScriptRunContext? runContext = null)
        {
            // Setup, cancellation linking and run tracking are the same as in RunAsync. The
            // difference is a second call, into a named global, after the chunk has run.
            var logs = new ConcurrentQueue<string>();
            var context = runContext ?? new ScriptRunContext { Source = $"unknown:{source.Length}" };
            var run = _runTracker?.Begin(context);
            using var linkedCts = run is null
                ? CancellationTokenSource.CreateLinkedTokenSource(ct)
                : CancellationTokenSource.CreateLinkedTokenSource(ct, run.Token);
            var executionToken = linkedCts.Token;
            try
            {
                var script = new Script(CoreModules.Preset_SoftSandbox);
                script.AttachDebugger(new CancellationDebugger(executionToken));
                var scriptObjects = _scriptObjects is null
                    ? Array.Empty<ScriptObjectDefinition>()
                    : await _scriptObjects.GetObjectsAsync(executionToken);
                RegisterShowApi(script, logs, executionToken, scriptObjects, context);

                var chunk = script.LoadString(source);
                // Both calls run inside one task, so the chunk's top-level effects and the
                // function call happen on the same thread, in order.
                var result = await Task.Run(() =>
                {
                    // Running the chunk first defines its top-level functions. Any other top-level
                    // statements in the target script also run on every call.
                    script.Call(chunk);
                    // Only globals are looked up, so a function declared local in the chunk is
                    // reported as missing.
                    var function = script.Globals.Get(functionName);
                    if (function.Type != DataType.Function)
                    {
                        // Thrown as a ScriptRuntimeException so it reaches the runtime-error
                        // branch and becomes a failed result with this message.
                        throw new ScriptRuntimeException(
                            $"Script does not define a '{functionName}' function");
                    }

                    // Arguments arrive as CLR values, for example from a cross-script call that
                    // already converted them, and are converted into this interpreter's DynValues.
                    var dynArgs = args.Select(a => LuaMarshal.ToDynValue(script, a)).ToArray();
                    return script.Call(function, dynArgs);
                }, executionToken);

                return ScriptResult.Ok(LuaMarshal.FromDynValue(result), logs.ToList());
            }
            catch (OperationCanceledException)
            {
                return ScriptResult.Fail("Script cancelled", logs.ToList());
            }
            catch (ScriptRuntimeException ex)
            {
                if (linkedCts.IsCancellationRequested || ct.IsCancellationRequested)
                {
                    return ScriptResult.Fail("Script cancelled", logs.ToList());
                }

                _logger?.LogWarning("Lua runtime error: {Message}", ex.DecoratedMessage ?? ex.Message);
                return ScriptResult.Fail(ex.DecoratedMessage ?? ex.Message, logs.ToList());
            }
            catch (SyntaxErrorException ex)
            {
                _logger?.LogWarning("Lua syntax error: {Message}", ex.DecoratedMessage ?? ex.Message);
                return ScriptResult.Fail(ex.DecoratedMessage ?? ex.Message, logs.ToList());
            }
            catch (Exception ex)
            {
                if (linkedCts.IsCancellationRequested || ct.IsCancellationRequested)
                {
                    return ScriptResult.Fail("Script cancelled", logs.ToList());
                }

                _logger?.LogWarning(ex, "Lua execution error");
                return ScriptResult.Fail(ex.Message, logs.ToList());
            }
            finally
            {
                if (run is not null)
                {
                    _runTracker?.End(run.RunId);
                }
            }
        }

        /// <summary>
        /// Builds the show table for one run. Every closure captures this run's log queue,
        /// execution token and run context, so policy checks and cancellation apply per run. Order
        /// matters. Endpoint objects are written after the built-in namespaces and can replace one
        /// that shares their slug. Processors claim only slugs that are still free. show.llm is set
        /// last.
        /// </summary>
        private void RegisterShowApi(
            Script script,
            ConcurrentQueue<string> logs,
            CancellationToken ct,
            IReadOnlyList<ScriptObjectDefinition> scriptObjects,
            ScriptRunContext runContext)
        {
            var show = new Table(script);
            script.Globals["show"] = show;

            // Typed as Action<string>, so MoonSharp's interop converts the Lua argument on the way
            // in. Each message goes both to the run's result and to the host log.
            show["log"] = new Action<string>(msg =>
            {
                logs.Enqueue(msg);
                _logger?.LogInformation("[Lua] {Message}", msg);
            });

            // Waits on the token's wait handle instead of sleeping the thread, so cancellation
            // ends the wait early. Negative durations are clamped to zero, so show.sleep(-5)
            // returns at once.
            show["sleep"] = new Action<int>(ms =>
            {
                // WaitOne returns true only when the token is signalled before the timeout. That
                // case becomes an OperationCanceledException that unwinds the script.
                if (ct.WaitHandle.WaitOne(Math.Max(0, ms)))
                {
                    throw new OperationCanceledException(ct);
                }
            });

            // show.scripting.help([topic]) returns the API help text.
            var scriptingHelpApi = new Table(script);
            // A raw callback rather than a typed delegate, so the topic can be left out; both nil
            // and no argument select the overview.
            scriptingHelpApi["help"] = DynValue.NewCallback((ctx, cbArgs) =>
            {
                string? topic = null;
                if (cbArgs.Count > 0 && cbArgs[0].Type != DataType.Nil)
                {
                    topic = cbArgs[0].CastToString();
                }

                return DynValue.NewString(GetScriptingHelp(topic));
            }, "show.scripting.help");
            show["scripting"] = scriptingHelpApi;

            // show.scripts.<slug>.fn(...) calls another script's public top-level function.
            var scriptsApi = new Table(script);
            show["scripts"] = scriptsApi;
            if (_scriptCalls is not null)
            {
                // The script list is read synchronously once, while the API is built, so the
                // show.scripts.<slug> entries reflect the scripts that existed when this run
                // started.
                var targets = _scriptCalls.ListAsync(ct).GetAwaiter().GetResult();
                foreach (var target in targets)
                {
                    // Agent-hidden scripts are omitted from the accessor for agent runs.
                    if (AiVisibility.IsAgentRun(runContext.ToolPolicy) && !target.AiEnabled)
                    {
                        continue;
                    }
                    // BuildScriptCallHandle looks the slug up again and yields nil if the script
                    // is gone by then, which leaves that key empty.
                    scriptsApi[target.Slug] = BuildScriptCallHandle(script, target.Slug, logs, ct, runContext);
                }

                // Late-created scripts resolve by slug at call time.
                scriptsApi["get"] = DynValue.NewCallback((_, cbArgs) =>
                {
                    // get skips the agent-visibility filter used for the table entries; a hidden
                    // script is refused later, when a method on its handle is called.
                    var slug = cbArgs.Count > 0 ? cbArgs[0].CastToString() : null;
                    if (slug is null)
                    {
                        throw new ScriptRuntimeException("show.scripts.get(slug) requires a script slug");
                    }

                    return BuildScriptCallHandle(script, slug, logs, ct, runContext);
                }, "show.scripts.get");
            }

            // show.command("id", args) → boolean, show.command_result("id", args) → {ok, data, error}.
            show["command"] = new Func<string, Table, bool>((commandId, args) =>
            {
                // ExecuteGuarded throws on a policy denial, so a denied command raises a Lua
                // error, while an ordinary command failure only returns false and adds a log line.
                var result = ExecuteGuarded(commandId, TableToArgs(args), ct, runContext);
                if (!result.Success)
                {
                    logs.Enqueue($"command '{commandId}' failed: {result.Error}");
                }

                return result.Success;
            });
            // Same execution path as show.command, but it returns ok, data and error. data is
            // converted with LuaMarshal so the command's payload reaches Lua.
            show["command_result"] = new Func<string, Table, Table>((commandId, args) =>
            {
                var result = ExecuteGuarded(commandId, TableToArgs(args), ct, runContext);
                if (!result.Success)
                {
                    logs.Enqueue($"command '{commandId}' failed: {result.Error}");
                }

                var table = new Table(script);
                table.Set("ok", DynValue.NewBoolean(result.Success));
                table.Set("data", LuaMarshal.ToDynValue(script, result.Data));
                table.Set("error", result.Error is null ? DynValue.Nil : DynValue.NewString(result.Error));
                return table;
            });

            var dmx = new Table(script);
            // Typed Action<int, int, int>, so the Lua arguments are converted to integers before
            // they are sent as universe, channel and value. Dispatch returns nothing to Lua and
            // only logs failures.
            dmx["set"] = new Action<int, int, int>((universe, channel, value) =>
                Dispatch("dmx.set", new Dictionary<string, object?>
                {
                    ["universe"] = universe,
                    ["channel"] = channel,
                    ["value"] = value
                }, logs, ct, runContext));
            dmx["blackout"] = new Action(() =>
                Dispatch("dmx.blackout", new Dictionary<string, object?>(), logs, ct, runContext));
            dmx["scene_recall"] = new Action<string>(name =>
                Dispatch("dmx.scene.recall", new Dictionary<string, object?> { ["name"] = name }, logs, ct, runContext));
            show["dmx"] = dmx;

            // Returns nil when no reader is configured or the endpoint has no snapshot. updatedAt
            // goes through the static DateTime converter, so Lua sees an ISO-8601 string. axes and
            // buttons are copied into arrays.
            show["browser_sensor"] = new Func<string, object?>(endpointId =>
            {
                var snapshot = _browserSensors?.GetSnapshot(endpointId);
                if (snapshot is null)
                {
                    return null;
                }

                return new Dictionary<string, object?>
                {
                    ["type"] = snapshot.Type,
                    ["connected"] = snapshot.BrowserConnected,
                    ["deviceConnected"] = snapshot.DeviceConnected,
                    ["deviceName"] = snapshot.DeviceName,
                    ["updatedAt"] = snapshot.UpdatedAt.UtcDateTime,
                    ["axes"] = snapshot.Axes.ToArray(),
                    ["buttons"] = snapshot.Buttons.ToArray(),
                    ["accelerationX"] = snapshot.AccelerationX,
                    ["accelerationY"] = snapshot.AccelerationY,
                    ["accelerationZ"] = snapshot.AccelerationZ,
                    ["alpha"] = snapshot.Alpha,
                    ["beta"] = snapshot.Beta,
                    ["gamma"] = snapshot.Gamma
                };
            });

            // Convenience wrappers over Dispatch. Like every Dispatch-based call, they give Lua no
            // return value and report failures only in the run log.
            var audio = new Table(script);
            audio["play"] = new Action<string>(file =>
                Dispatch("audio.play", new Dictionary<string, object?> { ["file"] = file }, logs, ct, runContext));
            audio["stop_all"] = new Action(() =>
                Dispatch("audio.stop_all", new Dictionary<string, object?>(), logs, ct, runContext));
            show["audio"] = audio;

            var timecode = new Table(script);
            timecode["start"] = new Action<int>(slot =>
                Dispatch("timecode.start", new Dictionary<string, object?> { ["slot"] = slot }, logs, ct, runContext));
            timecode["stop"] = new Action<int>(slot =>
                Dispatch("timecode.stop", new Dictionary<string, object?> { ["slot"] = slot }, logs, ct, runContext));
            show["timecode"] = timecode;

            // Each intercom call maps positional Lua arguments onto named command arguments. For
            // example, route("r1", true) sends intercom.route.set with routeId r1 and enabled
            // true.
            var intercom = new Table(script);
            intercom["enable"] = new Action(() =>
                Dispatch("intercom.enable", new Dictionary<string, object?>(), logs, ct, runContext));
            intercom["disable"] = new Action(() =>
                Dispatch("intercom.disable", new Dictionary<string, object?>(), logs, ct, runContext));
            intercom["route"] = new Action<string, bool>((routeId, enabled) =>
                Dispatch("intercom.route.set", new Dictionary<string, object?>
                {
                    ["routeId"] = routeId,
                    ["enabled"] = enabled
                }, logs, ct, runContext));
            intercom["mute"] = new Action<string, string, bool>((channelId, identity, muted) =>
                Dispatch("intercom.mute", new Dictionary<string, object?>
                {
                    ["channelId"] = channelId,
                    ["identity"] = identity,
                    ["muted"] = muted
                }, logs, ct, runContext));
            intercom["kick"] = new Action<string, string>((channelId, identity) =>
                Dispatch("intercom.kick", new Dictionary<string, object?>
                {
                    ["channelId"] = channelId,
                    ["identity"] = identity
                }, logs, ct, runContext));
            intercom["llm_listen"] = new Action<string, string>((bindingId, action) =>
                Dispatch("intercom.llm.listen", new Dictionary<string, object?>
                {
                    ["bindingId"] = bindingId,
                    ["action"] = action
                }, logs, ct, runContext));
            show["intercom"] = intercom;

            var osc = new Table(script);
            // A raw callback because OSC messages take a variable number of arguments after host,
            // port and path.
            osc["send"] = DynValue.NewCallback((ctx, cbArgs) =>
            {
                if (cbArgs.Count < 3)
                {
                    throw new ScriptRuntimeException(
                        "show.osc.send(host, port, path, ...) requires host, port and path");
                }

                var host = cbArgs[0].CastToString()
                    ?? throw new ScriptRuntimeException("show.osc.send: host must be a string");
                // The port is cast to int, so a fractional port such as 9000.7 becomes 9000.
                var port = (int)(cbArgs[1].CastToNumber()
                    ?? throw new ScriptRuntimeException("show.osc.send: port must be a number"));
                var path = cbArgs[2].CastToString()
                    ?? throw new ScriptRuntimeException("show.osc.send: path must be a string");
                // Arguments from the fourth onward are converted one by one. With exactly three
                // arguments the range is empty and the message carries no arguments.
                var arguments = Enumerable.Range(3, Math.Max(0, cbArgs.Count - 3))
                    .Select(i => ToOscArgument(cbArgs[i])).ToList();

                try
                {
                    var message = new OscMessage { Address = path, Arguments = arguments };
                    // A new UDP client is created for each call and disposed at the end of the
                    // block. The send awaits no reply.
                    using var udp = new UdpClient();
                    var bytes = message.ToBytes();
                    udp.Send(bytes, bytes.Length, host, port);
                    logs.Enqueue($"osc sent {path} → {host}:{port}");
                }
                catch (SocketException ex)
                {
                    // Only socket errors are caught and turned into a log line; the script
                    // continues, and the call returns nil either way.
                    logs.Enqueue($"show.osc.send failed: {ex.Message}");
                }

                return DynValue.Nil;
            }, "show.osc.send");
            show["osc"] = osc;

            // Script Data is registered before the endpoint objects, so an endpoint whose slug is
            // scriptData would replace it.
            RegisterScriptDataApi(script, show, logs);

            // Builds a new handle on every call without checking that the instance exists. A
            // missing instance shows up only when an action runs or a variable reads nil.
            show["plugin"] = new Func<string, Table>(instanceId =>
            {
                var handle = new Table(script);
                handle["id"] = instanceId;
                handle["action"] = DynValue.NewCallback((ctx, cbArgs) =>
                {
                    // Index 1 because a colon call passes the handle itself as the first argument.
                    // A dot call shifts every argument and ends in the error below.
                    var actionName = cbArgs.Count > 1 ? cbArgs[1].CastToString() : null;
                    if (actionName is null)
                    {
                        throw new ScriptRuntimeException(
                            "plugin handle: action(name [, args]) requires an action name — call it with a colon: handle:action(\"cut\", { me = 1 })");
                    }

                    // A missing or non-table args value sends an empty argument set, because
                    // TableToArgs returns an empty dictionary for null.
                    var args = cbArgs.Count > 2 && cbArgs[2].Type == DataType.Table
                        ? cbArgs[2].Table
                        : null;
                    // Example: show.plugin("deck-1"):action("cut") becomes the command id
                    // plugin.deck-1.cut.
                    var commandId = $"plugin.{instanceId}.{actionName}";
                    var result = ExecuteGuarded(commandId, TableToArgs(args), ct, runContext);
                    if (!result.Success)
                    {
                        logs.Enqueue($"command '{commandId}' failed: {result.Error}");
                    }

                    return DynValue.NewBoolean(result.Success);
                }, "plugin:action");
                handle["var"] = DynValue.NewCallback((ctx, cbArgs) =>
                {
                    var variableName = cbArgs.Count > 1 ? cbArgs[1].CastToString() : null;
                    if (variableName is null)
                    {
                        throw new ScriptRuntimeException(
                            "plugin handle: var(name) requires a variable name — call it with a colon: handle:var(\"connected\")");
                    }

                    if (_pluginVariables is null)
                    {
                        logs.Enqueue(
                            $"show.plugin(\"{instanceId}\"):var(\"{variableName}\") — no plugin variable " +
                            "reader is available in this host; returning nil");
                        return DynValue.Nil;
                    }

                    var value = _pluginVariables.GetVariable(instanceId, variableName);
                    return DynValue.FromObject(script, value);
                }, "plugin:var");
                return handle;
            });

            // One table per endpoint definition, always with id, name and isOpen. Manifest
            // properties are written afterwards and overwrite those keys if they share a name.
            foreach (var definition in scriptObjects)
            {
                var objectTable = new Table(script);
                objectTable["id"] = definition.EndpointId;
                objectTable["name"] = definition.Name;
                objectTable["isOpen"] = definition.IsOpen;
                foreach (var property in definition.Properties)
                {
                    objectTable[property.Name] = LuaMarshal.ToDynValue(script, property.Value);
                }
                // LLM endpoints, matched by provider type ignoring case, get prompt, abort and
                // reset instead of actions, getters and members; the continue below skips the
                // rest.
                if (string.Equals(definition.ProviderType, "llm", StringComparison.OrdinalIgnoreCase))
                {
                    objectTable["prompt"] = DynValue.NewCallback((ctx, cbArgs) =>
                    {
                        // These callbacks are dot-called, so the message is the first argument;
                        // show.llm handles, by contrast, are colon-called.
                        var message = cbArgs.Count > 0 ? cbArgs[0].CastToString() : null;
                        if (message is null)
                        {
                            throw new ScriptRuntimeException(
                                $"show.{definition.Slug}.prompt(message [, conversation]) requires a message");
                        }
                        var conversation = cbArgs.Count > 1 ? cbArgs[1].CastToString() : null;
                        if (_aiGateway is null)
                        {
                            throw new ScriptRuntimeException("Text LLM scripting is not available in this host");
                        }
                        // The policy check uses the llm.send command id even though no command is
                        // dispatched, so a policy that blocks llm.send also blocks direct prompts.
                        EnsureCommandAllowed("llm.send", runContext);

                        // Blocks the script thread until the gateway answers; the execution token
                        // is passed through to the gateway.
                        var promptResult = _aiGateway.PromptAsync(
                            definition.EndpointId, message, null, conversation, ct)
                            .GetAwaiter().GetResult();
                        // A failed prompt is not a Lua error. The script gets ok false with the
                        // error text, and the failure is also logged.
                        if (!promptResult.Ok)
                        {
                            logs.Enqueue($"llm prompt failed: {promptResult.Error}");
                        }
                        var resultTable = new Table(script);
                        resultTable["ok"] = promptResult.Ok;
                        resultTable["text"] = promptResult.Text;
                        resultTable["error"] = promptResult.Error;
                        return DynValue.NewTable(resultTable);
                    }, $"show.{definition.Slug}.prompt");
                    objectTable["abort"] = DynValue.NewCallback((ctx, cbArgs) =>
                    {
                        if (_aiGateway is null)
                        {
                            throw new ScriptRuntimeException("Text LLM scripting is not available in this host");
                        }

                        return DynValue.NewNumber(_aiGateway.Abort(definition.EndpointId));
                    }, $"show.{definition.Slug}.abort");
                    objectTable["reset"] = DynValue.NewCallback((ctx, cbArgs) =>
                    {
                        var conversation = cbArgs.Count > 0 ? cbArgs[0].CastToString() : null;
                        if (conversation is null)
                        {
                            throw new ScriptRuntimeException(
                                $"show.{definition.Slug}.reset(conversation) requires a conversation name");
                        }
                        if (_aiGateway is null)
                        {
                            throw new ScriptRuntimeException("Text LLM scripting is not available in this host");
                        }

                        _aiGateway.ResetConversation(definition.EndpointId, conversation);
                        return DynValue.Nil;
                    }, $"show.{definition.Slug}.reset");
                    show[definition.Slug] = objectTable;
                    continue;
                }

                // Each action becomes a dot-called function whose positional arguments fill the
                // action's declared argument keys in order. Extra Lua arguments are ignored and
                // missing ones are left out. Example: with keys [source, input], a call with (3,
                // 14) sends source 3 and input 14.
                foreach (var action in definition.Actions)
                {
                    objectTable[action.MethodName] = DynValue.NewCallback((ctx, cbArgs) =>
                    {
                        var arguments = new Dictionary<string, object?>();
                        for (var index = 0; index < action.Arguments.Count && index < cbArgs.Count; index++)
                        {
                            arguments[action.Arguments[index].Key] = LuaMarshal.FromDynValue(cbArgs[index]);
                        }
                        // The command id depends on the provider type: frame.<endpoint>.<action>
                        // for "switchable-frame", a shared <type>.<action> id for "resolume-rest",
                        // and plugin.<endpoint>.<action> for everything else.
                        var commandId = definition.ProviderType switch
                        {
                            "switchable-frame" => $"frame.{definition.EndpointId}.{action.Id}",
                            "resolume-rest" => $"resolume.{action.Id}",
                            _ => $"plugin.{definition.EndpointId}.{action.Id}",
                        };
                        // The shared id carries no endpoint, so the endpoint id is added as an
                        // argument instead. It overwrites any action argument that is also keyed
                        // endpoint.
                        if (string.Equals(definition.ProviderType, "resolume-rest", StringComparison.OrdinalIgnoreCase))
                        {
                            arguments["endpoint"] = definition.EndpointId;
                        }
                        var result = ExecuteGuarded(commandId, arguments, ct, runContext);
                        if (!result.Success)
                        {
                            logs.Enqueue($"command '{commandId}' failed: {result.Error}");
                        }

                        return DynValue.NewBoolean(result.Success);
                    }, $"show.{definition.Slug}.{action.MethodName}");
                }
                // Getters read plugin variables whose ids come from a template. Example: template
                // "{channel}/level" with argument key channel, called with 3, reads variable
                // "3/level". A missing Lua argument is replaced with an empty string.
                foreach (var getter in definition.Getters)
                {
                    objectTable[getter.MethodName] = DynValue.NewCallback((ctx, cbArgs) =>
                    {
                        var variableId = getter.VariableIdTemplate;
                        for (var index = 0; index < getter.Arguments.Count; index++)
                        {
                            var value = index < cbArgs.Count ? LuaMarshal.FromDynValue(cbArgs[index]) : null;
                            variableId = variableId.Replace(
                                "{" + getter.Arguments[index].Key + "}",
                                Convert.ToString(value, CultureInfo.InvariantCulture) ?? "",
                                StringComparison.Ordinal);
                        }

                        if (_pluginVariables is null)
                        {
                            logs.Enqueue(
                                $"show.{definition.Slug}.{getter.MethodName} — no plugin variable reader " +
                                "is available in this host; returning nil");
                            return DynValue.Nil;
                        }

                        return LuaMarshal.ToDynValue(
                            script,
                            _pluginVariables.GetVariable(definition.EndpointId, variableId));
                    }, $"show.{definition.Slug}.{getter.MethodName}");
                }
                // Members form a tree that BindScriptMembers builds recursively onto the same
                // table. This happens after actions and getters, so a member key can replace a
                // generated action of the same name.
                if (definition.Members is { Count: > 0 } members)
                {
                    BindScriptMembers(script, objectTable, definition, definition.Members, logs, ct, runContext);
                }

                show[definition.Slug] = objectTable;
            }
            // Built after all endpoint objects exist and only from slugs that hold tables, so
            // show.endpoints.<slug> and show.<slug> refer to the same table object.
            var endpointsTable = new Table(script);
            foreach (var definition in scriptObjects)
            {
                var handle = show.Get(definition.Slug);
                if (handle.Type == DataType.Table)
                {
                    endpointsTable[definition.Slug] = handle;
                }
            }
            show["endpoints"] = endpointsTable;

            // Processors are registered after the endpoints, so a processor's slug lands on show
            // only when no endpoint or built-in already uses it.
            RegisterMediaProcessorsApi(script, show);

            // show.llm(endpointId) returns a handle; call its methods with a colon.
            show["llm"] = new Func<string, Table>(endpointIdOrName => new Table(script)
            {
                ["id"] = endpointIdOrName,
                ["prompt"] = DynValue.NewCallback((ctx, cbArgs) =>
                {
                    // A colon-called handle: index 0 is the handle, index 1 the message and index
                    // 2 an optional options table.
                    var message = cbArgs.Count > 1 ? cbArgs[1].CastToString() : null;
                    if (message is null)
                    {
                        throw new ScriptRuntimeException(
                            "llm handle: prompt(message [, opts]) requires a message — call it with a colon: llm:prompt(\"hello\")");
                    }

                    var options = cbArgs.Count > 2 && cbArgs[2].Type == DataType.Table
                        ? cbArgs[2].Table
                        : null;
                    if (_aiGateway is null)
                    {
                        throw new ScriptRuntimeException("show.llm is not available in this host");
                    }
                    EnsureCommandAllowed("llm.send", runContext);

                    // Options supply a conversation name and attachments. attachments is read as a
                    // list of tables with url and path, and entries that are not tables are
                    // skipped: { attachments = { { url = u }, "x" } } yields one attachment.
                    string? conversation = null;
                    List<AiPromptAttachment>? attachments = null;
                    if (options is not null)
                    {
                        conversation = options.Get("conversation").CastToString();
                        if (options.Get("attachments").Type == DataType.Table)
                        {
                            attachments = new List<AiPromptAttachment>();
                            foreach (var pair in options.Get("attachments").Table.Pairs)
                            {
                                if (pair.Value.Type == DataType.Table)
                                {
                                    var row = pair.Value.Table;
                                    attachments.Add(new AiPromptAttachment(
                                        row.Get("url").CastToString(),
                                        row.Get("path").CastToString()));
                                }
                            }
                        }
                    }

                    // Unlike the endpoint-object prompt, this passes the raw id-or-name string to
                    // the gateway and can include attachments.
                    var promptResult = _aiGateway.PromptAsync(
                        endpointIdOrName, message, attachments, conversation, ct)
                        .GetAwaiter().GetResult();
                    if (!promptResult.Ok)
                    {
                        logs.Enqueue($"llm prompt failed: {promptResult.Error}");
                    }

                    return DynValue.NewTable(new Table(script)
                    {
                        ["ok"] = promptResult.Ok,
                        ["text"] = promptResult.Text,
                        ["error"] = promptResult.Error
                    });
                }, "llm:prompt"),
                ["abort"] = DynValue.NewCallback((ctx, cbArgs) =>
                {
                    if (_aiGateway is null)
                    {
                        throw new ScriptRuntimeException("show.llm is not available in this host");
                    }

                    return DynValue.NewNumber(_aiGateway.Abort(endpointIdOrName));
                }, "llm:abort"),
                ["reset"] = DynValue.NewCallback((ctx, cbArgs) =>
                {
                    // Index 1 again because of the colon call. The conversation name is required,
                    // so a reset always targets one conversation.
                    var conversation = cbArgs.Count > 1 ? cbArgs[1].CastToString() : null;
                    if (conversation is null)
                    {
                        throw new ScriptRuntimeException(
                            "llm handle: reset(conversation) requires a conversation name — call it with a colon: llm:reset(\"foh\")");
                    }
                    if (_aiGateway is null)
                    {
                        throw new ScriptRuntimeException("show.llm is not available in this host");
                    }

                    _aiGateway.ResetConversation(endpointIdOrName, conversation);
                    return DynValue.Nil;
                }, "llm:reset")
            });
        }

        /// <summary>
        /// Handle for <c>show.scripts.&lt;slug&gt;</c>: a metatable turns any
        /// public name into a call of that script's top-level function.
        /// </summary>
        private DynValue BuildScriptCallHandle(
            Script script,
            string slug,
            ConcurrentQueue<string> logs,
            CancellationToken ct,
            ScriptRunContext runContext)
        {
            // Callers only build handles after checking that _scriptCalls is set. A slug that is
            // not found gives nil, so show.scripts.get("missing") returns nil instead of throwing.
            var found = _scriptCalls!.FindBySlugAsync(slug, ct).GetAwaiter().GetResult();
            if (found is null)
            {
                return DynValue.Nil;
            }

            // id and name are raw fields, so while they are set they are read directly. The
            // __index guard below covers them when they are null.
            var handle = new Table(script)
            {
                ["id"] = found.Id,
                ["name"] = found.Name
            };
            var metatable = new Table(script);
            // __index fires for every other key. It receives the table and the key, so the method
            // name is argument 1.
            metatable["__index"] = DynValue.NewCallback((ctx, indexArgs) =>
            {
                var methodName = indexArgs.Count > 1 ? indexArgs[1].CastToString() : null;
                // Non-string keys and blank names yield nil instead of a callable, so a presence
                // test on the handle does not throw.
                if (string.IsNullOrWhiteSpace(methodName) || methodName is "id" or "name")
                {
                    return DynValue.Nil;
                }

                // Private names fail at lookup, before any call is made, matching the underscore
                // rule in GetPublicFunctionDeclarations.
                if (methodName.StartsWith('_'))
                {
                    throw new ScriptRuntimeException(
                        $"show.scripts.{slug}.{methodName} is private (names starting with '_' cannot be called)");
                }

                // A new function is returned on every lookup. It is dot-called, so cbArgs are
                // exactly the caller's arguments.
                return DynValue.NewCallback((_, cbArgs) =>
                {
                    // The target is fetched again at call time, so its latest source runs, and a
                    // script deleted since the handle was made is reported here.
                    var target = _scriptCalls.FindBySlugAsync(slug, ct).GetAwaiter().GetResult()
                        ?? throw new ScriptRuntimeException($"Script slug '{slug}' is not available");
                    var policy = runContext.ToolPolicy;
                    // The policy and agent-visibility checks run on every call, before any of the
                    // target's code executes.
                    if (policy is not null && !policy.AllowsScript(target.Id))
                    {
                        throw new ScriptRuntimeException(
                            $"Script '{slug}' is not allowed by this assistant's tool policy");
                    }

                    if (AiVisibility.IsAgentRun(runContext.ToolPolicy) && !target.AiEnabled)
                    {
                        throw new ScriptRuntimeException(AiVisibility.ScriptHiddenMessage(target.Name));
                    }

                    // The target runs in a separate interpreter, so arguments are passed across as
                    // plain CLR values and converted back inside RunFunctionAsync.
                    var args = Enumerable.Range(0, cbArgs.Count)
                        .Select(index => LuaMarshal.FromDynValue(cbArgs[index]))
                        .ToArray();
                    // The invocation text, such as greet("hi", 3), is what the last-run store and
                    // the activity log record.
                    var invocation = $"{methodName}({FormatInvocationArguments(args)})";
                    var startedAt = DateTime.UtcNow;
                    var stopwatch = Stopwatch.StartNew();
                    // The nested run shares this run's token and run context. Cancelling the
                    // caller therefore also cancels the callee, and the same tool policy applies.
                    // The calling script is blocked until the nested run finishes.
                    var result = RunFunctionAsync(target.Source, methodName, args, ct, runContext)
                        .GetAwaiter().GetResult();
                    stopwatch.Stop();
                    // Timing and result are recorded whether the call succeeded or failed.
                    _lastRuns?.Record(
                        target.Id, target.Name, "script-slug", startedAt,
                        stopwatch.Elapsed.TotalMilliseconds, result, invocation);
                    _activity?.Add(
                        result.Success ? "executed" : "failed",
                        result.Success
                            ? $"Cross-script call executed \"{target.Name}\".{invocation}."
                            : $"Cross-script call \"{target.Name}\".{invocation} failed: {result.Error}",
                        target.Id,
                        target.Name,
                        "script-slug");
                    // A failed call is both logged and rethrown as a Lua error, so the calling
                    // script's own call fails too.
                    if (!result.Success)
                    {
                        logs.Enqueue($"show.scripts.{slug}.{methodName} failed: {result.Error}");
                        throw new ScriptRuntimeException($"show.scripts.{slug}.{methodName} failed: {result.Error}");
                    }

                    return LuaMarshal.ToDynValue(script, result.Value);
                }, $"show.scripts.{slug}.{methodName}");
            }, $"show.scripts.{slug}.__index");
            handle.MetaTable = metatable;
            return DynValue.NewTable(handle);
        }

        private void BindScriptMembers(
            Script script,
            Table parent,
            ScriptObjectDefinition definition,
            IReadOnlyList<ScriptObjectMember> members,
            ConcurrentQueue<string> logs,
            CancellationToken ct,
            ScriptRunContext runContext)
        {
            // Tracks the keys already assigned at this level. The first member to claim an id or
            // alias keeps it, and later members with the same key are skipped.
            var bound = new HashSet<string>(StringComparer.Ordinal);
            foreach (var member in members)
            {
                // The member value is built once and shared by all of its alias keys.
                var value = BindScriptMember(script, definition, member, logs, ct, runContext);
                foreach (var key in AliasKeys(member))
                {
                    if (!bound.Add(key))
                    {
                        continue;
                    }

                    parent[key] = value;
                    // Numeric keys are also written as integer indexes, so a member with id "2" is
                    // reachable as both parent["2"] and parent[2], and numbered children can be
                    // indexed like a Lua array.
                    if (int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index))
                    {
                        parent[index] = value;
                    }
                }
            }
        }

        /// <summary>
        /// Yields the member id first, then each alias that is not blank and differs from the id.
        /// Duplicates among the aliases are left for the caller's bound set to drop.
        /// </summary>
        private static IEnumerable<string> AliasKeys(ScriptObjectMember member)
        {
            yield return member.Id;
            foreach (var alias in member.Aliases)
            {
                if (!string.IsNullOrWhiteSpace(alias) && !string.Equals(alias, member.Id, StringComparison.Ordinal))
                {
                    yield return alias;
                }
            }
        }

        /// <summary>
        /// Kind, compared ignoring case, decides the binding: method becomes a callback, property a
        /// fixed value, and any other kind a nested group table.
        /// </summary>
        private DynValue BindScriptMember(
            Script script,
            ScriptObjectDefinition definition,
            ScriptObjectMember member,
            ConcurrentQueue<string> logs,
            CancellationToken ct,
            ScriptRunContext runContext)
        {
            if (string.Equals(member.Kind, "method", StringComparison.OrdinalIgnoreCase))
            {
                return DynValue.NewCallback((ctx, cbArgs) =>
                {
                    // Case-insensitive keys, so a bound argument and an action argument that
                    // differ only in case count as the same argument.
                    var args = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                    foreach (var (key, value) in member.BoundArgs ?? new Dictionary<string, object?>())
                    {
                        args[key] = value;
                    }

                    // Free arguments are the action's declared keys that BoundArgs does not
                    // already fix, filled in order from the Lua arguments. Example: keys [layer,
                    // clip, speed] with bound clip = 2, called with (1, 0.5), send layer 1, clip 2
                    // and speed 0.5.
                    var action = definition.Actions.FirstOrDefault(candidate =>
                        string.Equals(candidate.Id, member.ActionId, StringComparison.OrdinalIgnoreCase));
                    // When the action id is not among the definition's actions, the Lua arguments
                    // are ignored and only the bound arguments are sent.
                    if (action is not null)
                    {
                        var freeArguments = action.Arguments
                            .Where(argument => !args.ContainsKey(argument.Key))
                            .ToList();
                        for (var index = 0; index < freeArguments.Count && index < cbArgs.Count; index++)
                        {
                            args[freeArguments[index].Key] = LuaMarshal.FromDynValue(cbArgs[index]);
                        }
                    }

                    // Same command id scheme and endpoint injection as the generated action
                    // functions in RegisterShowApi.
                    var commandId = definition.ProviderType switch
                    {
                        "switchable-frame" => $"frame.{definition.EndpointId}.{member.ActionId}",
                        "resolume-rest" => $"resolume.{member.ActionId}",
                        _ => $"plugin.{definition.EndpointId}.{member.ActionId}",
                    };
                    if (string.Equals(definition.ProviderType, "resolume-rest", StringComparison.OrdinalIgnoreCase))
                    {
                        args["endpoint"] = definition.EndpointId;
                    }

                    var result = ExecuteGuarded(commandId, args, ct, runContext);
                    if (!result.Success)
                    {
                        logs.Enqueue($"command '{commandId}' failed: {result.Error}");
                    }

                    return DynValue.NewBoolean(result.Success);
                }, $"show.{definition.Slug}.{member.Id}");
            }

            if (string.Equals(member.Kind, "property", StringComparison.OrdinalIgnoreCase))
            {
                // Property values are converted once at setup; reading them later does not refresh
                // them from the endpoint.
                return LuaMarshal.ToDynValue(script, member.Value);
            }

            // A group with no children still yields an empty table, not nil.
            var group = new Table(script);
            if (member.Children is { Count: > 0 })
            {
                BindScriptMembers(script, group, definition, member.Children, logs, ct, runContext);
            }

            return DynValue.NewTable(group);
        }

        private static string FormatInvocationArguments(IReadOnlyList<object?> args)
            => string.Join(", ", args.Select(FormatInvocationArgument));

        /// <summary>
        /// Renders one argument for the invocation text. Strings are JSON-quoted and capped at 240
        /// characters, and booleans print in Lua spelling. Numbers and other IFormattable values
        /// use the invariant culture, so 1.5 never prints as 1,5. Anything else is JSON capped at
        /// 600 characters, with ToString as the fallback.
        /// </summary>
        private static string FormatInvocationArgument(object? value)
        {
            if (value is null)
            {
                return "nil";
            }

            if (value is string text)
            {
                return Truncate(JsonSerializer.Serialize(text), 240);
            }

            if (value is bool flag)
            {
                return flag ? "true" : "false";
            }

            if (value is IFormattable formattable)
            {
                return formattable.ToString(null, CultureInfo.InvariantCulture) ?? value.ToString()!;
            }

            // Serialization can fail on cyclic or unsupported types; both exception types fall
            // back to ToString.
            try
            {
                return Truncate(JsonSerializer.Serialize(value), 600);
            }
            catch (JsonException)
            {
                return Truncate(value.ToString() ?? "<value>", 600);
            }
            catch (NotSupportedException)
            {
                return Truncate(value.ToString() ?? "<value>", 600);
            }
        }

        /// <summary>
        /// Keeps the result at exactly maximumLength characters, counting the ellipsis. Example: a
        /// 250-character string with a limit of 240 becomes its first 239 characters followed by
        /// the ellipsis.
        /// </summary>
        private static string Truncate(string value, int maximumLength)
            => value.Length > maximumLength ? value[..(maximumLength - 1)] + "…" : value;

        /// <summary>Help text for <c>show.scripting.help([topic])</c>.</summary>
        public static string GetScriptingHelp(string? topic = null)
        {
            // Topics are trimmed and lower-cased, so " Cartwall " selects the cartwall text. A
            // null, empty or whitespace-only topic returns the overview.
            var key = topic?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(key))
            {
                return HelpOverview;
            }

            // Several spellings map to each topic. An unknown topic returns the overview with a
            // note that quotes the topic as given, untrimmed.
            return key switch
            {
                "cartwall" => HelpCartwall,
                "audio" => HelpAudio,
                "command" or "commands" => HelpCommand,
                "plugin" or "plugins" => HelpPlugin,
                "data" or "scriptdata" or "script-data" => HelpScriptData,
                "processors" or "processor" or "mediapipe" => HelpProcessors,
                _ => HelpOverview + "\n\nUnknown topic \"" + topic +
                     "\". Known topics: cartwall, audio, command, plugin, data, processors (or omit for full overview).",
            };
        }

        /// <summary>
        /// Lua has a single number type, so integral values within the Int32 range become int and
        /// all other numbers float. Examples: 3 becomes int 3, 2.5 becomes float 2.5, and 3e10
        /// becomes float because it exceeds Int32. Strings and booleans pass through; any other
        /// type is sent as its printed string.
        /// </summary>
        private static object ToOscArgument(DynValue v) => v.Type switch
        {
            DataType.Number => v.Number == Math.Floor(v.Number) && v.Number >= int.MinValue && v.Number <= int.MaxValue
                ? (object)(int)v.Number
                : (float)v.Number,
            DataType.String => v.String,
            DataType.Boolean => v.Boolean,
            _ => v.ToPrintString(),
        };

        /// <summary>
        /// Live <c>show.processors</c> API backed by the Live Media processor hub. Processors with
        /// a Script Slug are also reachable as <c>show.&lt;slug&gt;</c> when no other object owns it.
        /// </summary>
        private void RegisterMediaProcessorsApi(Script script, Table show)
        {
            // The processors table is attached before the null check, so scripts can always probe
            // show.processors without a nil error.
            var processors = new Table(script);
            show["processors"] = processors;

            // Without a value source, get and list are stubs that return nil and an empty table.
            if (_mediaProcessors is null)
            {
                processors["get"] = DynValue.NewCallback((ctx, cbArgs) => DynValue.Nil, "show.processors.get");
                processors["list"] = DynValue.NewCallback(
                    (ctx, cbArgs) => DynValue.NewTable(new Table(script)), "show.processors.list");
                return;
            }

            processors["get"] = DynValue.NewCallback((ctx, cbArgs) =>
            {
                var key = cbArgs.Count > 0 ? cbArgs[0].CastToString() : null;
                if (string.IsNullOrWhiteSpace(key))
                {
                    throw new ScriptRuntimeException("show.processors.get(idOrSlug) requires an id or script slug");
                }

                // The key is tried as a processor id first, then as a script slug.
                var view = _mediaProcessors.GetById(key!) ?? _mediaProcessors.GetBySlug(key!);
                return view is null ? DynValue.Nil : DynValue.NewTable(BuildProcessorHandle(script, view));
            }, "show.processors.get");

            processors["list"] = DynValue.NewCallback((ctx, cbArgs) =>
            {
                var list = new Table(script);
                // Lua arrays start at 1, so entries are stored at 1..n.
                var i = 1;
                foreach (var view in _mediaProcessors.List())
                {
                    list[i++] = BuildProcessorHandle(script, view);
                }

                return DynValue.NewTable(list);
            }, "show.processors.list");

            // Slug shortcuts are built from the processor list at setup; processors added later
            // are reachable only through get or list.
            foreach (var view in _mediaProcessors.List())
            {
                if (string.IsNullOrWhiteSpace(view.ScriptSlug))
                {
                    continue;
                }

                var handle = BuildProcessorHandle(script, view);
                processors[view.ScriptSlug] = handle;
                // Only a free slug is claimed on show, so endpoint objects and built-ins keep
                // their names. show.processors.<slug> is set regardless.
                if (show.Get(view.ScriptSlug).Type == DataType.Nil)
                {
                    show[view.ScriptSlug] = handle;
                }
            }
        }

        private Table BuildProcessorHandle(Script script, MediaProcessorLuaView view)
        {
            // These descriptive fields are copied when the handle is built and do not change
            // afterwards; only the values are re-read.
            var id = view.Id;
            var name = view.Name;
            var type = view.ProcessorType;
            var source = view.SourceTrackId;
            var slug = view.ScriptSlug;
            var enabled = view.Enabled;
            return new Table(script)
            {
                ["id"] = id,
                ["name"] = name,
                ["type"] = type,
                ["source"] = source,
                ["enabled"] = enabled,
                ["scriptSlug"] = slug,
                ["values"] = DynValue.NewCallback((ctx, cbArgs) => DynValue.NewTable(BuildValueTable()), "processor.values"),
                ["latest"] = DynValue.NewCallback((ctx, cbArgs) => DynValue.NewTable(BuildValueTable()), "processor.latest")
            };

            Table BuildValueTable()
            {
                // Each values() or latest() call re-reads the processor by id and builds a new
                // table. If the id is no longer found, the view captured at build time is used.
                var current = _mediaProcessors?.GetById(id) ?? view;
                var table = new Table(script);
                // A processor without values yields an empty table, not nil.
                if (current.Values is not null)
                {
                    foreach (var (key, value) in current.Values)
                    {
                        table[key] = LuaMarshal.ToDynValue(script, value);
                    }
                }

                return table;
            }
        }

        /// <summary>Script Data records: show.scriptData.* admin + per-collection CRUD + leases.</summary>
        private void RegisterScriptDataApi(Script script, Table show, ConcurrentQueue<string> logs)
        {
            // The admin functions check _scriptData when called and throw if it is missing, so
            // show.scriptData always exists but its admin calls fail without a store.
            var root = new Table(script);

            root["collections"] = DynValue.NewCallback((ctx, cbArgs) =>
            {
                if (_scriptData is null)
                {
                    throw new ScriptRuntimeException(
                        "show.scriptData is not available in this host");
                }

                // Field types are given as enum names and field lists as plain dictionaries, the
                // same shape ToCollectionDict produces.
                var list = _scriptData.ListCollections().Select(c => new Dictionary<string, object?>
                {
                    ["id"] = c.Id,
                    ["name"] = c.Name,
                    ["slug"] = c.Slug,
                    ["fields"] = c.Fields.Select(f => new Dictionary<string, object?>
                    {
                        ["key"] = f.Key,
                        ["label"] = f.Label,
                        ["type"] = f.Type.ToString(),
                        ["required"] = f.Required
                    }).ToList()
                }).ToList();
                return LuaMarshal.ToDynValue(script, list);
            }, "show.scriptData.collections");

            root["ensure_collection"] = DynValue.NewCallback((ctx, cbArgs) =>
            {
                if (_scriptData is null)
                {
                    throw new ScriptRuntimeException(
                        "show.scriptData is not available in this host");
                }

                var name = cbArgs.Count > 0 ? cbArgs[0].CastToString() : null;
                if (name is null)
                {
                    throw new ScriptRuntimeException(
                        "show.scriptData.ensure_collection(name [, fields|slug]) requires a name");
                }

                // Argument 2 is either a slug string or a fields table. A string third argument
                // sets the slug and overrides a string second argument. Example:
                // ensure_collection("kid-profiles", fields, "kids") requests those fields with
                // slug kids.
                string? slug = null;
                List<ScriptDataFieldDef>? fields = null;
                if (cbArgs.Count > 1 && cbArgs[1].Type == DataType.String)
                {
                    slug = cbArgs[1].String;
                }
                else if (cbArgs.Count > 1 && cbArgs[1].Type == DataType.Table)
                {
                    fields = ParseFieldDefs(cbArgs[1].Table);
                }

                if (cbArgs.Count > 2 && cbArgs[2].Type == DataType.String)
                {
                    slug = cbArgs[2].String;
                }

                // Null fields and a null slug are passed to the store as they are;
                // EnsureCollection decides any defaults.
                var created = _scriptData.EnsureCollection(name, fields, slug);
                // On success the new slug is bound on show.scriptData at once, so the same run can
                // use show.scriptData.<slug> right after creating it.
                if (created.Ok && created.Collection is { } createdCollection)
                {
                    // Expose the slug handle immediately.
                    root[createdCollection.Slug] = BuildCollectionHandle(script, createdCollection.Slug, logs);
                }
                return ResultTable(script, created.Ok, created.Collection is null ? null : ToCollectionDict(created.Collection), created.Error);
            }, "show.scriptData.ensure_collection");

            root["delete_collection"] = DynValue.NewCallback((ctx, cbArgs) =>
            {
                if (_scriptData is null)
                {
                    throw new ScriptRuntimeException(
                        "show.scriptData is not available in this host");
                }

                var idOrSlug = cbArgs.Count > 0 ? cbArgs[0].CastToString() : null;
                if (idOrSlug is null)
                {
                    throw new ScriptRuntimeException(
                        "show.scriptData.delete_collection(idOrSlug) requires an id or slug");
                }

                // A false result is reported as "Collection not found.". The slug handle already
                // on show.scriptData stays in place for the rest of this run.
                var ok = _scriptData.DeleteCollection(idOrSlug);
                var result = new Table(script);
                result["ok"] = ok;
                if (!ok)
                {
                    result["error"] = "Collection not found.";
                }
                return DynValue.NewTable(result);
            }, "show.scriptData.delete_collection");

            // Existing collections get handle tables at setup; show.scriptData.get(slug)
            // resolves any collection by slug at call time.
            if (_scriptData is not null)
            {
                // Handles for existing collections are built at setup; a collection created by
                // another run during this one has to be reached with show.scriptData.get.
                foreach (var collection in _scriptData.ListCollections())
                {
                    root[collection.Slug] = BuildCollectionHandle(script, collection.Slug, logs);
                }
            }

            // Assigned after the slug handles, so this function always holds the get key.
            root["get"] = DynValue.NewCallback((ctx, cbArgs) =>
            {
                var slug = cbArgs.Count > 0 ? cbArgs[0].CastToString() : null;
                if (slug is null)
                {
                    throw new ScriptRuntimeException(
                        "show.scriptData.get(slug) requires a collection slug");
                }

                // A missing store and an unknown slug both return nil instead of throwing.
                if (_scriptData?.GetCollection(slug) is null)
                {
                    return DynValue.Nil;
                }

                return DynValue.NewTable(BuildCollectionHandle(script, slug, logs));
            }, "show.scriptData.get");
            show["scriptData"] = root;
        }

        /// <summary>
        /// One collection's CRUD handle. <c>expectedRevision</c> on update is the
        /// lease (conflict when stale); a missing/invalid revision argument is a
        /// script error, never coerced to 0.
        /// </summary>
        private Table BuildCollectionHandle(Script script, string slug, ConcurrentQueue<string> logs)
        {
            // The handle keeps only the slug, and every call goes back to the store. It therefore
            // sees current records and fails through the store if the collection is deleted.
            var handle = new Table(script);
            handle["slug"] = slug;

            handle["list"] = DynValue.NewCallback((ctx, cbArgs) =>
            {
                if (_scriptData is null)
                {
                    throw new ScriptRuntimeException("show.scriptData is not available in this host");
                }

                Dictionary<string, object?>? filter = null;
                // A filter table such as { status = "pending" } is converted to a plain
                // dictionary; any other argument lists without a filter.
                if (cbArgs.Count > 0 && cbArgs[0].Type == DataType.Table)
                {
                    filter = TableToPlain(cbArgs[0].Table);
                }

                var rows = _scriptData.ListRecords(slug, filter).Select(ToRecordDict).ToList();
                // list always reports ok true; an empty collection gives an empty data list.
                return ResultTable(script, true, rows, null);
            }, $"show.scriptData.{slug}.list");

            handle["get"] = DynValue.NewCallback((ctx, cbArgs) =>
            {
                if (_scriptData is null)
                {
                    throw new ScriptRuntimeException("show.scriptData is not available in this host");
                }

                var id = cbArgs.Count > 0 ? cbArgs[0].CastToString() : null;
                if (id is null)
                {
                    throw new ScriptRuntimeException(
                        $"show.scriptData.{slug}.get(id) requires a record id");
                }

                var record = _scriptData.GetRecord(slug, id);
                // A missing record gives an ok false result with an error, not a Lua error.
                return record is null
                    ? ResultTable(script, false, null, "Record not found.")
                    : ResultTable(script, true, ToRecordDict(record), null);
            }, $"show.scriptData.{slug}.get");

            handle["upsert"] = DynValue.NewCallback((ctx, cbArgs) =>
            {
                if (_scriptData is null)
                {
                    throw new ScriptRuntimeException("show.scriptData is not available in this host");
                }

                var id = cbArgs.Count > 0 ? cbArgs[0].CastToString() : null;
                if (id is null)
                {
                    throw new ScriptRuntimeException(
                        $"show.scriptData.{slug}.upsert(id, fields) requires a record id");
                }

                // Without a fields table, the upsert sends an empty field set.
                var fields = cbArgs.Count > 1 && cbArgs[1].Type == DataType.Table
                    ? TableToPlain(cbArgs[1].Table)
                    : new Dictionary<string, object?>();
                var result = _scriptData.UpsertRecord(slug, id, fields);
                if (!result.Ok)
                {
                    logs.Enqueue($"scriptData.{slug}.upsert failed: {result.Error}");
                }
                return ResultTable(script, result.Ok, result.Record is null ? null : ToRecordDict(result.Record), result.Error, result.Conflict);
            }, $"show.scriptData.{slug}.upsert");

            handle["update"] = DynValue.NewCallback((ctx, cbArgs) =>
            {
                if (_scriptData is null)
                {
                    throw new ScriptRuntimeException("show.scriptData is not available in this host");
                }

                var id = cbArgs.Count > 0 ? cbArgs[0].CastToString() : null;
                if (id is null)
                {
                    throw new ScriptRuntimeException(
                        $"show.scriptData.{slug}.update(id, fields, expectedRevision) requires a record id");
                }

                var fields = cbArgs.Count > 1 && cbArgs[1].Type == DataType.Table
                    ? TableToPlain(cbArgs[1].Table)
                    : new Dictionary<string, object?>();
                // expectedRevision must be a Lua number. A missing or string revision is a script
                // error and is never treated as 0.
                if (cbArgs.Count <= 2 || cbArgs[2].Type != DataType.Number)
                {
                    throw new ScriptRuntimeException(
                        $"show.scriptData.{slug}.update(id, fields, expectedRevision) requires expectedRevision");
                }

                // The cast truncates toward zero, so 4.9 becomes revision 4.
                var expectedRevision = (long)cbArgs[2].Number;
                var result = _scriptData.UpdateRecord(slug, id, fields, expectedRevision);
                // A conflict is logged separately from other failures and returned with conflict
                // true, so the caller can re-read the record and retry with its current revision.
                if (result.Conflict)
                {
                    logs.Enqueue($"scriptData.{slug}.update conflict on {id}");
                }
                else if (!result.Ok)
                {
                    logs.Enqueue($"scriptData.{slug}.update failed: {result.Error}");
                }
                return ResultTable(script, result.Ok, result.Record is null ? null : ToRecordDict(result.Record), result.Error, result.Conflict);
            }, $"show.scriptData.{slug}.update");

            // claim is the same optimistic lease as update.
            handle["claim"] = handle["update"];

            handle["delete"] = DynValue.NewCallback((ctx, cbArgs) =>
            {
                if (_scriptData is null)
                {
                    throw new ScriptRuntimeException("show.scriptData is not available in this host");
                }

                var id = cbArgs.Count > 0 ? cbArgs[0].CastToString() : null;
                if (id is null)
                {
                    throw new ScriptRuntimeException(
                        $"show.scriptData.{slug}.delete(id) requires a record id");
                }

                // When the store returns the deleted record, it is included as data.
                var result = _scriptData.DeleteRecord(slug, id);
                if (!result.Ok)
                {
                    logs.Enqueue($"scriptData.{slug}.delete failed: {result.Error}");
                }
                return ResultTable(script, result.Ok, result.Record is null ? null : ToRecordDict(result.Record), result.Error, result.Conflict);
            }, $"show.scriptData.{slug}.delete");

            return handle;
        }

        /// <summary>
        /// Timestamps use the round-trip "o" format, the same as the DateTime conversion used
        /// elsewhere for Lua. Fields pass through as the store holds them.
        /// </summary>
        private static Dictionary<string, object?> ToRecordDict(ScriptDataRecord record) => new()
        {
            ["id"] = record.Id,
            ["collectionId"] = record.CollectionId,
            ["revision"] = record.Revision,
            ["createdAt"] = record.CreatedAt.ToString("o"),
            ["updatedAt"] = record.UpdatedAt.ToString("o"),
            ["fields"] = record.Fields
        };

        private static Dictionary<string, object?> ToCollectionDict(ScriptDataCollection collection) => new()
        {
            ["id"] = collection.Id,
            ["name"] = collection.Name,
            ["slug"] = collection.Slug,
            ["fields"] = collection.Fields.Select(f => new Dictionary<string, object?>
            {
                ["key"] = f.Key,
                ["label"] = f.Label,
                ["type"] = f.Type.ToString(),
                ["required"] = f.Required
            }).ToList()
        };

        /// <summary>
        /// Reads a Lua list of field tables and skips entries that are not tables. key defaults to
        /// empty, label to the key, and type to "String", parsed ignoring case; required is true
        /// only for a boolean true. Example: { key = "age" } gives label age and required false.
        /// </summary>
        private static List<ScriptDataFieldDef> ParseFieldDefs(Table? table)
        {
            var list = new List<ScriptDataFieldDef>();
            foreach (var pair in table?.Pairs ?? Enumerable.Empty<TablePair>())
            {
                if (pair.Value.Type != DataType.Table)
                {
                    continue;
                }

                var row = pair.Value.Table;
                var key = row.Get("key").CastToString() ?? "";
                var label = row.Get("label").CastToString() ?? key;
                // If the type name does not parse, TryParse leaves type at the enum's default
                // value.
                _ = Enum.TryParse<ScriptDataFieldType>(
                    row.Get("type").CastToString() ?? "String", true, out var type);
                // A truthy non-boolean value such as "yes" counts as not required.
                var required = row.Get("required").Type == DataType.Boolean && row.Get("required").Boolean;
                list.Add(new ScriptDataFieldDef { Key = key, Label = label, Type = type, Required = required });
            }

            return list;
        }

        /// <summary>
        /// The common return shape of the Script Data calls. conflict is always present as a
        /// boolean, false unless the store reported a conflict.
        /// </summary>
        private static DynValue ResultTable(Script script, bool ok, object? data, string? error, bool conflict = false)
        {
            var result = new Table(script);
            result["ok"] = ok;
            result["data"] = LuaMarshal.ToDynValue(script, data);
            result["error"] = error is null ? DynValue.Nil : DynValue.NewString(error);
            result["conflict"] = conflict;
            return DynValue.NewTable(result);
        }

        /// <summary>
        /// Used by the fixed namespace helpers that return nothing to Lua. Bus failures become log
        /// lines, but a policy denial from ExecuteGuarded still throws into the script.
        /// </summary>
        private void Dispatch(string commandId, Dictionary<string, object?> args, ConcurrentQueue<string> logs, CancellationToken ct, ScriptRunContext runContext)
        {
            var result = ExecuteGuarded(commandId, args, ct, runContext);
            if (!result.Success)
            {
                logs.Enqueue($"{commandId} failed: {result.Error}");
            }
        }

        /// <summary>
        /// With no tool policy, every command is allowed. Otherwise the command's module is looked
        /// up in the registry, giving null when the registry is missing or the id is unknown, and
        /// the policy decides. A refusal is thrown as a Lua runtime error.
        /// </summary>
        internal void EnsureCommandAllowed(string commandId, ScriptRunContext runContext)
        {
            var policy = runContext.ToolPolicy;
            if (policy is null)
            {
                return;
            }

            var module = _commands?.Get(commandId)?.Module;
            if (policy.AllowsCommand(commandId, module))
            {
                return;
            }

            throw new ScriptRuntimeException(
                $"Command '{commandId}' is not allowed by this assistant's tool policy");
        }

        /// <summary>
        /// Runs bound to a policy execute as an AI caller named by CallerId, or "ai" when there is
        /// none, and carry the policy to the bus. Runs without a policy use the system context.
        /// </summary>
        private ShowContext CommandShowContext(ScriptRunContext runContext)
        {
            if (runContext.ToolPolicy is not null)
            {
                return new ShowContext
                {
                    UserId = runContext.CallerId ?? "ai",
                    Username = runContext.CallerId ?? "ai",
                    Role = "super-admin",
                    Surface = "ai",
                    ToolPolicy = runContext.ToolPolicy
                };
            }

            return ShowContext.System;
        }

        /// <summary>
        /// The single path from Lua to the command bus. The policy check runs first, so a denied
        /// command never reaches the bus; the call then blocks the script thread until the bus
        /// returns.
        /// </summary>
        private CommandResult ExecuteGuarded(
            string commandId, Dictionary<string, object?> args, CancellationToken ct, ScriptRunContext runContext)
        {
            EnsureCommandAllowed(commandId, runContext);
            return _commandBus.ExecuteAsync(commandId, args, CommandShowContext(runContext), ct)
                .GetAwaiter().GetResult();
        }

        /// <summary>
        /// A shallow conversion using MoonSharp's ToObject for each value. A null table gives an
        /// empty dictionary, and keys that CastToString cannot turn into text are skipped. Numeric
        /// keys become strings: {10, 20} gives keys "1" and "2".
        /// </summary>
        private static Dictionary<string, object?> TableToArgs(Table? table)
        {
            var args = new Dictionary<string, object?>();
            if (table is null)
            {
                return args;
            }

            foreach (var pair in table.Pairs)
            {
                var key = pair.Key.CastToString();
                if (key is null)
                {
                    continue;
                }

                args[key] = pair.Value.ToObject<object?>();
            }

            return args;
        }

        /// <summary>
        /// Unlike TableToArgs, this goes through LuaMarshal. When the converted result is not a
        /// string-keyed dictionary, the caller gets an empty one.
        /// </summary>
        private static Dictionary<string, object?> TableToPlain(Table table)
        {
            var converted = LuaMarshal.FromDynValue(DynValue.NewTable(table));
            return converted as Dictionary<string, object?> ?? new Dictionary<string, object?>();
        }
    }
}
