/*
 * Supplies starter file sets for new plugin workspaces, one per template id. GetFiles picks a set
 * by id, replaces the {{PLUGIN_ID}} and {{PLUGIN_NAME}} placeholders in every file body, and
 * returns a fresh map from workspace-relative path to content. The bodies are raw string literals,
 * so the indentation of each closing delimiter is stripped from every line and inner quotes need
 * no escaping. Both sets include a manifest with entry main.lua, a root main.lua, a root docs.md
 * and an assets/icon.svg. They differ in the Lua logic and the extra files.
 */
namespace TelreLia.Plugins;

/// <summary>
/// Starter files certified against the canonical plugin layout: every template
/// places its skeleton exactly where <see cref="PluginWorkspaceStructureRules"/>
/// wants it.
/// </summary>
public static class PluginWorkspaceTemplates
{
    /// <summary>
    /// Id of the TCP device skeleton. Its manifest asks for the tcp capability and a config of host
    /// plus port (default 23), and M.connect reads both to open the socket. The script reports
    /// Degraded while connecting, Healthy on the first bytes received and Failed on close.
    /// set_connected writes the variable and emits connection_changed only when the value actually
    /// changes, so repeated data chunks raise no repeated events. require("lib.protocol") matches
    /// the lib/protocol.lua entry, whose identify_command returns the bytes the identify action
    /// sends.
    /// </summary>
    public const string Device = "device";
    /// <summary>
    /// Id of the interactive skeleton, in which the Lua script owns the counter and the two pages
    /// only read it. M.action and M.client_event both increment through set_counter, which updates
    /// interactive.state, the counter variable and the counter_changed event together. A "bump"
    /// from a surface therefore has the same effect as the increment action. display.html reads the
    /// setupSchema keys title and backgroundMode from evlavel.config. The options black, green and
    /// transparent have matching data-background CSS selectors, and studio falls back to the
    /// default gradient. In both languages, a missing or non-numeric counter reads as zero.
    /// </summary>
    public const string Interactive = "interactive";

    /// <summary>
    /// Lists every id GetFiles accepts, in the order its error message shows them. A request for
    /// "audio" fails with "unknown template 'audio' (available: device, interactive)". Ids are
    /// compared after ToLowerInvariant, so an entry here must be all lowercase. A new id also needs
    /// its own arm in the GetFiles switch, because this list is read only for that message.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[] { Device, Interactive };

    /// <summary>
    /// File set for a template as a relative-path → content map, with the id and
    /// display name substituted in.
    /// </summary>
    public static IReadOnlyDictionary<string, string> GetFiles(string template, string pluginId, string name)
    {
        // The id is lowercased before matching the constants, so "Device" and "INTERACTIVE" both
        // select a template. The invariant culture keeps this independent of the machine's locale.
        // Each call builds a new dictionary from DeviceFiles or InteractiveFiles, so the
        // substitution below works on data no other call shares, and two workspaces created with
        // different names get separate content. Any other id, including an empty string, throws
        // ArgumentException before any file is produced. A null template fails on the
        // ToLowerInvariant call itself.
        var files = template.ToLowerInvariant() switch
        {
            Device => DeviceFiles(),
            Interactive => InteractiveFiles(),
            _ => throw new ArgumentException($"unknown template '{template}' (available: {string.Join(", ", All)})"),
        };
        // Keys pass through unchanged; only the contents are rewritten. The id goes in as given.
        // Double quotes in the display name get a backslash so the name stays a valid string in
        // plugin.json: the name 'Big "Live" Show' becomes 'Big \"Live\" Show'. The same escaped
        // text goes into every file, and inside the Lua and JavaScript string literals it also
        // reads as an escaped quote. Every occurrence is replaced, including the title default in
        // the setupSchema and the Lua status message.
        return files.ToDictionary(f => f.Key, f => f.Value
            .Replace("{{PLUGIN_ID}}", pluginId)
            .Replace("{{PLUGIN_NAME}}", name.Replace("\"", "\\\"")));
    }

    /// <summary>
    /// Builds a new map on each call. Its five keys put plugin.json, main.lua and docs.md at the
    /// root, the required Lua module under lib/ and the icon under assets/. The icon has to sit
    /// under assets/, because CheckLocation refuses an .svg file at the root. The manifest's entry
    /// value names the root main.lua key. The script needs M.init before M.connect, since connect
    /// reads the config.host and config.port that init stored. The Setup table in docs.md uses the
    /// same labels as the configSchema fields, Device IP and Port.
    /// </summary>
    private static Dictionary<string, string> DeviceFiles() => new()
    {
        ["plugin.json"] = """
        {
          "id": "{{PLUGIN_ID}}",
          "name": "{{PLUGIN_NAME}}",
          "version": "0.1.0",
          "author": "",
          "description": "Describe what device or protocol this plugin controls.",
          "capabilities": ["tcp"],
          "entry": "main.lua",
          "endpoint": {
            "kind": "Control",
            "direction": "Bidirectional"
          },
          "configSchema": [
            { "key": "host", "label": "Device IP", "type": "ip", "required": true },
            { "key": "port", "label": "Port", "type": "number", "default": 23 }
          ],
          "actions": [
            {
              "id": "identify",
              "label": "Identify",
              "description": "Example action — replace with your device's commands",
              "args": []
            }
          ],
          "events": [
            {
              "id": "connection_changed",
              "label": "Connection Changed",
              "payload": [
                { "key": "connected", "type": "boolean" }
              ]
            }
          ],
          "variables": [
            { "id": "connected", "label": "Connected", "type": "boolean" }
          ]
        }
        """,

        ["main.lua"] = """
        -- {{PLUGIN_NAME}}
        --
        -- Device plugin skeleton. Lifecycle: the host calls M.init(cfg) with the typed
        -- endpoint config, then M.connect() when the instance opens. Report health with
        -- plugin.set_status, publish values with plugin.set_variable, and raise
        -- show-facing events with plugin.emit.

        local protocol = require("lib.protocol")

        local M = {}

        local config, sock
        local connected = false

        local function set_connected(value)
          if value == connected then return end
          connected = value
          plugin.set_variable("connected", value)
          plugin.emit("connection_changed", { connected = value })
        end

        function M.init(cfg)
          config = cfg
        end

        function M.connect()
          plugin.set_status("Degraded", "Connecting to " .. config.host .. ":" .. config.port)

          sock = plugin.tcp(config.host, config.port, { connect_timeout_ms = 3000 })
          sock.on_data(function(bytes)
            -- First reply from the device: consider the link up.
            set_connected(true)
            plugin.set_status("Healthy", "Connected to " .. config.host .. ":" .. config.port)
            protocol.handle(bytes)
          end)
          sock.on_close(function(reason)
            set_connected(false)
            plugin.set_status("Failed", "Connection lost: " .. tostring(reason))
          end)
        end

        function M.disconnect()
          if sock then sock.close() end
          set_connected(false)
        end

        function M.action(id, args)
          if id == "identify" then
            sock.send(protocol.identify_command())
          end
          return true
        end

        return M
        """,

        ["lib/protocol.lua"] = """
        -- Protocol helpers for {{PLUGIN_NAME}}.
        -- Keep parsing/encoding here so main.lua stays focused on lifecycle and actions.

        local P = {}

        -- Called with every chunk of bytes the device sends.
        function P.handle(bytes)
          -- TODO: parse device replies and surface them via plugin.set_variable / plugin.emit
        end

        -- The raw command the example "identify" action sends.
        function P.identify_command()
          return "ID?\r\n"
        end

        return P
        """,

        ["docs.md"] = """
        # {{PLUGIN_NAME}}

        Describe what this plugin does, how to configure it, and what its actions,
        events, and variables mean. This file renders on the plugin's detail page.

        ## Setup

        | Field | Meaning |
        | ----- | ------- |
        | Device IP | The device's network address |
        | Port | TCP port the device listens on |

        ## Actions

        - **Identify** — example action; replace with your device's real commands.
        """,

        ["assets/icon.svg"] = """
        <svg xmlns="http://www.w3.org/2000/svg" viewBox="0 0 48 48" width="48" height="48">
          <rect x="4" y="10" width="40" height="28" rx="4" fill="#2b3a55"/>
          <rect x="9" y="15" width="30" height="14" rx="2" fill="#7bd0f0"/>
          <circle cx="14" cy="33" r="2" fill="#7bd0f0"/>
          <circle cx="22" cy="33" r="2" fill="#4a5f82"/>
        </svg>
        """,
    };

    /// <summary>
    /// The HTML pages live under assets/ because .html is refused at the root. The manifest's
    /// "entry" points for displays and admins must match the keys assets/display.html and
    /// assets/admin.html. The action ids "increment" and "reset" must match both M.action in
    /// main.lua and the evlavel.action calls in admin.html. The state key "counter" is shared by the
    /// manifest, the Lua script and both pages.
    /// </summary>
    private static Dictionary<string, string> InteractiveFiles() => new()
    {
        ["plugin.json"] = """
        {
          "id": "{{PLUGIN_ID}}",
          "name": "{{PLUGIN_NAME}}",
          "version": "0.1.0",
          "author": "",
          "description": "Describe what this interactive shows on the big screen.",
          "entry": "main.lua",
          "endpoint": {
            "kind": "Control",
            "direction": "Bidirectional"
          },
          "interactive": {
            "displays": [
              { "id": "main", "label": "Main Display", "entry": "assets/display.html", "multi": true }
            ],
            "admins": [
              { "id": "host", "label": "Host Remote", "entry": "assets/admin.html" }
            ],
            "setupSchema": [
              { "key": "title", "label": "Title", "type": "text", "default": "{{PLUGIN_NAME}}" },
              {
                "key": "backgroundMode",
                "label": "Background",
                "type": "select",
                "options": ["studio", "black", "green", "transparent"],
                "default": "studio",
                "tooltip": "Use green or transparent when keying over program video"
              }
            ],
            "state": [
              { "key": "counter", "type": "number", "default": 0 }
            ]
          },
          "actions": [
            { "id": "increment", "label": "Increment", "description": "Adds one to the on-screen counter", "args": [] },
            { "id": "reset", "label": "Reset", "description": "Resets the counter to zero", "args": [] }
          ],
          "events": [
            {
              "id": "counter_changed",
              "label": "Counter Changed",
              "payload": [
                { "key": "value", "type": "number" }
              ]
            }
          ],
          "variables": [
            { "id": "counter", "label": "Counter", "type": "number" }
          ]
        }
        """,

        ["main.lua"] = """
        -- {{PLUGIN_NAME}}
        --
        -- Interactive skeleton. The server (this script) is authoritative: gameplay
        -- values live in interactive.state and every display renders purely from
        -- snapshot + state.onChange, so N screens and late joiners stay identical.

        local M = {}

        local function set_counter(value)
          interactive.state.set("counter", value)
          plugin.set_variable("counter", value)
          plugin.emit("counter_changed", { value = value })
        end

        function M.init(cfg)
        end

        function M.connect()
          plugin.set_status("Healthy", "{{PLUGIN_NAME}} ready")
        end

        function M.disconnect()
        end

        -- Setup-tab edits apply live for interactives — no restart.
        function M.config_changed(cfg)
        end

        -- evlavel.emit(...) from a surface lands here.
        function M.client_event(role, event, payload, client)
          if event == "bump" then
            local n = tonumber(interactive.state.get("counter")) or 0
            set_counter(n + 1)
          end
        end

        function M.action(id, args)
          if id == "increment" then
            local n = tonumber(interactive.state.get("counter")) or 0
            set_counter(n + 1)
          elseif id == "reset" then
            set_counter(0)
          end
          return true
        end

        return M
        """,

        ["assets/display.html"] = """
        <!doctype html>
        <html lang="en">
        <head>
          <meta charset="utf-8">
          <title>{{PLUGIN_NAME}}</title>
          <style>
            * { margin: 0; padding: 0; box-sizing: border-box; }
            html, body { width: 100%; height: 100%; overflow: hidden; }
            body {
              display: grid; place-items: center;
              font-family: system-ui, sans-serif; color: #fff;
              background: radial-gradient(ellipse at center, #1c2a45 0%, #0b1120 100%);
            }
            body[data-background="black"] { background: #000; }
            body[data-background="green"] { background: #00ff00; }
            body[data-background="transparent"] { background: transparent; }
            main { text-align: center; }
            h1 { font-size: 6vmin; letter-spacing: 0.08em; text-transform: uppercase; opacity: 0.85; }
            .counter { font-size: 28vmin; font-weight: 800; line-height: 1;
                       text-shadow: 0 1vmin 4vmin rgba(0,0,0,0.5); }
          </style>
        </head>
        <body data-background="studio">
          <main data-testid="stage">
            <h1 data-testid="title"></h1>
            <div class="counter" data-testid="counter">0</div>
          </main>
          <script>
            function render() {
              var cfg = evlavel.config || {};
              document.querySelector('[data-testid="title"]').textContent = cfg.title || "{{PLUGIN_NAME}}";
              document.querySelector('[data-testid="counter"]').textContent =
                Number(evlavel.state.get("counter")) || 0;
              document.body.dataset.background = cfg.backgroundMode || "studio";
            }
            evlavel.ready(function () {
              render();
              evlavel.onConfig(render);
              evlavel.state.onChange(render);
            });
          </script>
        </body>
        </html>
        """,

        ["assets/admin.html"] = """
        <!doctype html>
        <html lang="en">
        <head>
          <meta charset="utf-8">
          <meta name="viewport" content="width=device-width, initial-scale=1">
          <title>{{PLUGIN_NAME}} — Host</title>
          <style>
            * { margin: 0; padding: 0; box-sizing: border-box; }
            body {
              min-height: 100vh; display: flex; flex-direction: column; gap: 16px;
              align-items: stretch; justify-content: center; padding: 24px;
              font-family: system-ui, sans-serif; background: #10151f; color: #fff;
            }
            .status { text-align: center; opacity: 0.7; font-size: 14px; }
            .counter { text-align: center; font-size: 64px; font-weight: 800; }
            button {
              padding: 20px; font-size: 20px; font-weight: 700; border: 0; border-radius: 14px;
              background: #2b3a55; color: #fff; cursor: pointer;
            }
            button:active { background: #3d5378; }
          </style>
        </head>
        <body>
          <div class="status" data-testid="status">connecting…</div>
          <div class="counter" data-testid="counter">0</div>
          <button data-testid="increment">+1</button>
          <button data-testid="reset">Reset</button>
          <script>
            function render() {
              document.querySelector('[data-testid="counter"]').textContent =
                Number(evlavel.state.get("counter")) || 0;
            }
            evlavel.ready(function () {
              document.querySelector('[data-testid="status"]').textContent = "connected";
              render();
              evlavel.state.onChange(render);
            });
            evlavel.onConnection(function (connected) {
              document.querySelector('[data-testid="status"]').textContent =
                connected ? "connected" : "reconnecting…";
            });
            document.querySelector('[data-testid="increment"]').addEventListener("click", function () {
              evlavel.action("increment", {});
            });
            document.querySelector('[data-testid="reset"]').addEventListener("click", function () {
              evlavel.action("reset", {});
            });
          </script>
        </body>
        </html>
        """,

        ["docs.md"] = """
        # {{PLUGIN_NAME}}

        Describe what this interactive shows and how an operator runs it. This file
        renders on the plugin's detail page.

        ## Surfaces

        - **Main Display** — the big-screen page (`/ia/{systemId}/display/main`).
        - **Host Remote** — phone/tablet control page (`/ia/{systemId}/admin/host`).

        ## Setup fields

        | Field | Meaning |
        | ----- | ------- |
        | Title | Headline shown on the display |
        | Background | studio / black / green / transparent (for keying) |
        """,

        ["assets/icon.svg"] = """
        <svg xmlns="http://www.w3.org/2000/svg" viewBox="0 0 48 48" width="48" height="48">
          <rect x="4" y="8" width="40" height="26" rx="4" fill="#2b3a55"/>
          <rect x="9" y="13" width="30" height="16" rx="2" fill="#a55eea"/>
          <rect x="18" y="38" width="12" height="4" rx="2" fill="#4a5f82"/>
        </svg>
        """,
    };
}
