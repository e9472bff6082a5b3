using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using TelreLia.Core.Commands;
using TelreLia.Core.Endpoints;
using TelreLia.Io;
using TelreLia.Scripting.Runtime;
using Microsoft.Extensions.Logging;

namespace TelreLia.Plugins;

/// <summary>
/// A plugin <b>instance</b> as a BP.Show endpoint: one Lua VM running one manifest entry script,
/// optionally one line of a multi-endpoint plugin. Implements
/// <see cref="IHostBindings"/> to give the script the BP.Show host API.
/// </summary>
public sealed class PluginEndpoint : EndpointBase, IHostBindings, IParkableEndpoint
{
    private readonly PluginManifest _manifest;
    private readonly string _endpointId;
    private readonly string _versionDirectory;
    private readonly IReadOnlySet<string> _grantedCapabilities;
    private readonly IReadOnlyDictionary<string, object> _typedConfig;
    private readonly PluginFaultTracker _faultTracker;
    private readonly LuaRuntimeOptions _runtimeOptions;
    private readonly IInteractiveStatePersistence? _statePersistence;
    private readonly ILoggerFactory? _loggerFactory;
    private readonly ILogger? _logger;
    private readonly IPluginScriptRunner? _scriptRunner;
    private readonly MediaFolderResolver? _mediaFolderResolver;
    /// <summary>
    /// Raw instance properties (config fields + the reserved <c>iaConfig</c> JSON), kept for
    /// the media folder resolution and updated by <see cref="UpsertEndpointProperty"/>.
    /// </summary>
    private readonly Dictionary<string, string> _rawProperties;

    /// <summary>Live variables set by the script via <c>host.set_variable</c>; handlers resolve these.</summary>
    private readonly ConcurrentDictionary<string, object> _variables = new();
    /// <summary>Recent log lines for the UI; bounded ring buffer.</summary>
    private readonly ConcurrentQueue<PluginLogEntry> _log = new();
    public const int LogCapacity = 200;
    public const int DynamicActionCap = 200;
    /// <summary>Live actions registered by the running script via <c>host.set_dynamic_actions</c>,
    /// looked up after the manifest's static actions for invocation and exposed via
    /// <see cref="DynamicActions"/> for the Actions view. Replaced wholesale on each set; cleared on
    /// close so a crashed script never leaves stale bindables.</summary>
    private volatile IReadOnlyList<PluginActionDef> _dynamicActions = Array.Empty<PluginActionDef>();

    /// <summary>Per-(actionId, arg key) runtime select options registered by the script via
    /// <c>host.set_action_options</c>. Empty by default — the Actions view falls back to each schema
    /// field's static <see cref="PluginConfigField.Options"/>. An action's entry is removed once its
    /// last key is cleared; cleared wholesale on open and close (options are runtime content, not
    /// configuration — a re-run of the script re-registers them, exactly like dynamic actions).</summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, IReadOnlyList<PluginSelectOption>>> _actionOptions =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Live background pages registered by the running script via
    /// <c>host.ui.register_page</c> / <c>set_pages</c>, merged with the manifest's static
    /// pages for rendering and exposed via <see cref="Pages"/> for the Home view. Replaced
    /// wholesale on each set; cleared on close so a crashed script never leaves stale
    /// tiles (mirrors <see cref="_dynamicActions"/>).</summary>
    private volatile IReadOnlyList<PluginPageDef> _dynamicPages = Array.Empty<PluginPageDef>();

    /// <summary>Live IntelliSense lexicon registered by the running script via
    /// <c>host.script.register_members</c> — a tree (each node may carry <c>children</c>).
    /// Replaced wholesale on each registration; cleared on close.</summary>
    private volatile IReadOnlyList<PluginScriptMember> _scriptMembers = Array.Empty<PluginScriptMember>();

    /// <summary>Hard cap on total registered IntelliSense nodes (parent members plus children). A
    /// plugin can otherwise blow up the lexicon with one registration.</summary>
    internal const int ScriptMemberCap = 4000;

    /// <summary>Named runtime state the script writes and clients read/subscribe to. Seeded from the
    /// manifest's declared keys on open (defaults); restored from the state file when the author
    /// opted in.</summary>
    private readonly ConcurrentDictionary<string, object?> _interactiveState = new(StringComparer.Ordinal);
    /// <summary>Instance config snapshot (<c>iaConfig</c> JSON parsed against the manifest's interactive
    /// definition), taken at construction and replaced by <see cref="UpdateInteractiveConfigAsync"/>.</summary>
    private volatile IReadOnlyDictionary<string, object> _interactiveConfig = new Dictionary<string, object>();
    private LuaInstanceRuntime? _runtime;
    private volatile bool _persistState;
    private volatile bool _opening;
    private volatile bool _closing;
    private volatile bool _parked;
    private volatile bool _statusReported;

    /// <summary>Raised when an interactive state value changes (script write or host write), after the
    /// state file write has been queued when persistence is on.</summary>
    public event EventHandler<InteractiveStateChangedEventArgs>? InteractiveStateChanged;

    /// <summary>Raised when a plugin calls <c>interactive.broadcast</c>; the host walks the live
    /// client registry and pushes to every matching client's WS.</summary>
    public event EventHandler<InteractiveBroadcastEventArgs>? InteractiveBroadcastRequested;

    /// <summary>Raised when a plugin calls <c>interactive.audio.play</c> / <c>interactive.audio.stop</c>;
    /// the host walks the live client registry and pushes to every matching client's WS.</summary>
    public event EventHandler<InteractiveAudioEventArgs>? InteractiveAudioRequested;

    /// <summary>Host-wired snapshot of the live client registry, exposed to Lua as
    /// <c>interactive.clients()</c>. Null if the host doesn't have a registry wired.</summary>
    public Func<IReadOnlyList<IReadOnlyDictionary<string, object?>>>? InteractiveClientsProvider { get; set; }

    /// <summary>Set a named interactive value, raise <see cref="InteractiveStateChanged"/>, and call the
    /// author's optional <c>on_state_changed</c> hook after the value is visible.</summary>
    public Task SetInteractiveStateAsync(string key, object? value, CancellationToken ct = default)
    {
        // The value is stored before the event and the hook run, so handlers and on_state_changed
        // read the new value.
        _interactiveState[key] = value;
        RaiseInteractiveStateChanged(key, value);
        // The hook is skipped when no runtime is running or the instance is parked; the state
        // change itself still applies.
        return InvokeInteractiveHookAsync("state_changed", new object?[] { key, value }, ct);
    }
    /// <summary>Persist a new config snapshot from a host-side instance save. The detail flow can
    /// update a running instance without reopening, so the plugin gets the author-friendly
    /// <c>on_config_changed(config)</c> callback after the new snapshot is visible.</summary>
    public Task UpdateInteractiveConfigAsync(IReadOnlyDictionary<string, object> config, CancellationToken ct = default)
    {
        // Copy the caller's map so later changes to it cannot alter the snapshot the script reads.
        _interactiveConfig = new Dictionary<string, object>(config);
        return InvokeInteractiveHookAsync("config_changed", new object[] { _interactiveConfig }, ct);
    }

    /// <summary>
    /// Update one stored endpoint property from a trusted host-side flow without reopening the
    /// runtime.
    /// </summary>
    public void UpsertEndpointProperty(string key, string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        // Locked because InteractiveMediaList copies this dictionary from the script thread.
        lock (_rawProperties)
        {
            // A null value is stored as an empty string.
            _rawProperties[key] = value ?? "";
        }
    }

    /// <summary>Calls an optional interactive hook on the running script. Does nothing when no
    /// runtime is running or the instance is parked; hook failures are logged at debug level.</summary>
    public async Task InvokeInteractiveHookAsync(string hook, object?[] args, CancellationToken ct = default)
    {
        var runtime = _runtime;
        if (runtime is null || _parked)
        {
            return;
        }

        try
        {
            // A missing hook function is not an error; InvokeOptionalAsync is used so scripts need
            // not define every hook.
            await runtime.InvokeOptionalAsync(hook, args, ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Hook failures are logged at debug level and do not fault the instance or fail the
            // caller.
            _logger?.LogDebug("Plugin instance '{Id}' interactive hook '{Hook}' failed: {Error}", Id, hook, ex.Message);
        }
    }

    /// <param name="manifest">The parsed plugin manifest.</param>
    /// <param name="versionDirectory">The version folder holding the entry script.</param>
    /// <param name="grantedCapabilities">
    /// Capability-scope ids (from <c>plugin_policy</c>) the plugin was granted; the
    /// runtime's <c>capability.calls</c> check is against this — a manifest
    /// declaration alone is not authorization.
    /// </param>
    /// <param name="properties">
    /// The endpoint's <c>Properties</c> (the driver config fields it declared, plus
    /// the <c>pluginVersion</c> stamp). Schema fields that are absent or blank get
    /// their schema defaults in the typed config.
    /// </param>
    /// <param name="name">Endpoint display name.</param>
    /// <param name="faultTracker">Shared fault window — a parked plugin's next launch resets it.</param>
    /// <param name="endpointId">
    /// The endpoint this instance serves on a multi-endpoint plugin (the manifest
    /// entry's <c>id</c>).
    /// </param>
    public PluginEndpoint(
        PluginManifest manifest,
        string versionDirectory,
        IReadOnlySet<string> grantedCapabilities,
        IReadOnlyDictionary<string, string> properties,
        string name,
        PluginFaultTracker faultTracker,
        string endpointId = "default",
        ILoggerFactory? loggerFactory = null,
        LuaRuntimeOptions? runtimeOptions = null,
        IInteractiveStatePersistence? statePersistence = null,
        IPluginScriptRunner? scriptRunner = null,
        MediaFolderResolver? mediaFolderResolver = null)
        : base(name)
    {
        _manifest = manifest;
        _endpointId = endpointId;
        _versionDirectory = versionDirectory;
        _grantedCapabilities = grantedCapabilities;
        _faultTracker = faultTracker;
        _runtimeOptions = runtimeOptions;
        _statePersistence = statePersistence;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory?.CreateLogger<PluginEndpoint>();
        _scriptRunner = scriptRunner;
        _mediaFolderResolver = mediaFolderResolver;
        // Copied case-insensitively so property lookups by UpsertEndpointProperty and the media
        // resolver ignore key casing.
        _rawProperties = new Dictionary<string, string>(properties, StringComparer.OrdinalIgnoreCase);
        _typedConfig = BuildTypedConfig(manifest, properties);
        // Config keeps every property, including the reserved ones that BuildTypedConfig strips.
        Config = properties.ToDictionary(kv => kv.Key, kv => (object)kv.Value);

        // Interactive plugins read iaConfig via the manifest's interactive definition; non-interactive plugins ignore it.
        if (manifest.Interactive is { } interactive)
        {
            // A missing iaConfig property is passed as null to the parser.
            _interactiveConfig = InteractiveConfig.Parse(interactive, properties.GetValueOrDefault("iaConfig"));
            // Persistence is on only when the property reads "true" in any casing; every other
            // value leaves it off.
            _persistState = properties.TryGetValue("iaPersistState", out var persistValue) &&
                            string.Equals(persistValue, "true", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <inheritdoc />
    public override EndpointKind Kind => Enum.TryParse<EndpointKind>(_manifest.FindEndpoint(_endpointId)?.Kind, ignoreCase: true, out var kind) ? kind : EndpointKind.Bidirectional;

    /// <inheritdoc />
    public override EndpointDirection Direction => Enum.TryParse<EndpointDirection>(_manifest.FindEndpoint(_endpointId)?.Direction, ignoreCase: true, out var direction) ? direction : EndpointDirection.Both;

    /// <summary>
    /// Per-endpoint provider type built from the plugin id and this instance's endpoint id — each
    /// line is its own device in the binding UIs.
    /// </summary>
    public override string ProviderType => PluginManager.BuildProviderType(_manifest.Id, _endpointId);

    /// <summary>The manifest this instance is running.</summary>
    public PluginManifest Manifest => _manifest;

    /// <summary>The version this instance is running: the manifest's version.</summary>
    public string PluginVersion => _manifest.Version;

    /// <summary>Snapshot of the runtime variables set by the script (read by trigger/filter resolution and the UI).</summary>
    public IReadOnlyDictionary<string, object?> Variables => _variables;

    /// <summary>Recent log lines for this instance, oldest first.</summary>
    public IReadOnlyList<PluginLogEntry> RecentLogs => _log.ToArray();

    /// <summary>Raised on the runtime thread as each new log line is recorded, so a UI or MCP client
    /// caching a snapshot of <see cref="RecentLogs"/> can append incrementally without re-reading the
    /// whole buffer. Subscribers must not block — the event is raised inside Lua's logging callback.</summary>
    public event EventHandler<PluginLogEntry>? LogEntryAdded;

    /// <summary>True once the fault tracker parked this instance — no VM running, awaiting restart.</summary>
    public bool IsParked => _parked;

    /// <summary>Raised when the script emits a named event (manifest output); feeds UI subscriptions.</summary>
    public event EventHandler<PluginEventArgs>? EventEmitted;

    /// <summary>Live dynamic actions registered by the running script — looked up after the manifest's
    /// static actions for invocation. Empty when the script registered none.</summary>
    public IReadOnlyList<PluginActionDef> DynamicActions => _dynamicActions;

    /// <summary>Live IntelliSense members registered by the running script.</summary>
    public IReadOnlyList<PluginScriptMember> ScriptMembers => _scriptMembers;

    /// <summary>Runtime-registered select options, snapshot form for clients (the Actions view
    /// projection and remote consumers): per-action maps of arg key → options, copied per action.</summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<PluginSelectOption>>> ActionOptions =>
        _actionOptions.ToDictionary(
            action => action.Key,
            action => (IReadOnlyDictionary<string, IReadOnlyList<PluginSelectOption>>)
                new Dictionary<string, IReadOnlyList<PluginSelectOption>>(action.Value, StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>Raised (on the runtime thread) after the live dynamic action set — actions, per-arg
    /// select options, or scripted IntelliSense members — changes, so a presenter can re-project
    /// its bindables. Also raised on close when there was anything to clear.</summary>
    public event EventHandler? DynamicActionsChanged;

    /// <summary>Declared background pages, dynamic first (dynamic entries win an id conflict;
    /// manifest-only pages follow in declaration order).</summary>
    public IReadOnlyList<PluginPageDef> Pages
    {
        get
        {
            var dynamicPages = _dynamicPages;
            // With no dynamic pages, the manifest list is returned as it is, without copying.
            if (dynamicPages.Count == 0)
            {
                return _manifest.Pages;
            }

            var merged = new List<PluginPageDef>(dynamicPages);
            // Dynamic page ids are matched ordinally, so a manifest page whose id differs only in
            // case is still listed.
            var seen = new HashSet<string>(dynamicPages.Select(p => p.Id), StringComparer.Ordinal);
            foreach (var staticPage in _manifest.Pages)
            {
                if (seen.Add(staticPage.Id))
                {
                    merged.Add(staticPage);
                }
            }
            return merged;
        }
    }

    /// <summary>True when the manifest declares pages or the script registered any — lets the Home
    /// view show the Render action only where a snapshot can exist.</summary>
    public bool HasPages => _manifest.Pages.Count > 0 || _dynamicPages.Count > 0;

    /// <summary>Raised after the dynamic page set changes, so the Home view re-caches the page
    /// summaries.</summary>
    public event EventHandler? PagesChanged;

    /// <summary>
    /// Raised when page renderings should be refreshed: for every page after a page set change
    /// (null ids), or for the ids the script passes to <c>host.ui.invalidate_pages</c>.
    /// </summary>
    public event EventHandler<PluginPagesInvalidatedEventArgs>? PagesInvalidated;

    public bool IsInteractive => _manifest.Interactive is not null;

    /// <summary>Version directory the endpoint was launched from (the bundled-asset root for remote
    /// clients).</summary>
    public string VersionDirectory => _versionDirectory;

    /// <summary>Snapshot of the named interactive state values.</summary>
    public IReadOnlyDictionary<string, object?> InteractiveState => new Dictionary<string, object?>(_interactiveState);

    /// <summary>Snapshot of the instance config the plugin reads — taken at construction and replaced
    /// by <see cref="UpdateInteractiveConfigAsync"/>.</summary>
    public IReadOnlyDictionary<string, object> InteractiveConfigSnapshot => _interactiveConfig;

    /// <summary>True when the host should persist state changes to disk between runs. Initialized
    /// from the instance's <c>iaPersistState</c> property and toggled via
    /// <see cref="SetInteractiveStatePersistence"/>.</summary>
    public bool PersistInteractiveState => _persistState;

    /// <summary>Toggle state persistence at runtime. Setting to <c>true</c> queues the current
    /// snapshot for write; setting to <c>false</c> deletes the stored state.</summary>
    public void SetInteractiveStatePersistence(bool enabled)
    {
        // Setting the current value does nothing: no write is queued and no stored state is
        // deleted.
        if (_persistState == enabled) return;
        _persistState = enabled;
        if (_statePersistence is null) return;
        // The snapshot is taken when the write runs, so it includes any changes made after this
        // call.
        if (enabled) _statePersistence.QueueWrite(Id, () => InteractiveState);
        else _statePersistence.Delete(Id);
    }

    private void RaiseInteractiveStateChanged(string key, object? value)
    {
        // Queue the persisted snapshot BEFORE firing the host event so the on-disk mirror reflects
        // the same moment clients see the new value. Only queue when persistence is on.
        if (_persistState)
        {
            // The write is queued before the event so the file and the clients reflect the same
            // moment. The snapshot is taken lazily, so coalesced writes store the latest state.
            _statePersistence?.QueueWrite(Id, () => InteractiveState);
        }
        try { InteractiveStateChanged?.Invoke(this, new InteractiveStateChangedEventArgs { InstanceId = Id, Key = key, Value = value }); }
        catch (Exception ex) { _logger?.LogWarning(ex, "Plugin instance '{Id}' InteractiveStateChanged handler threw", Id); }
    }

    private void SeedInteractiveState()
    {
        // Cleared first so keys from a previous run that the manifest no longer declares do not
        // survive a reopen.
        _interactiveState.Clear();
        var interactive = _manifest.Interactive;
        if (interactive is null) return;
        // Manifest keys always exist on open as defaults — interactive clients can read the keys immediately.
        foreach (var stateDef in interactive.State)
        {
            // State entries with a blank key are skipped.
            if (string.IsNullOrWhiteSpace(stateDef.Key)) continue;
            _interactiveState[stateDef.Key] = stateDef.Default is { } defaultElement
                ? InteractiveConfig.FromJson(defaultElement)
                : null;
        }
        // Author-opted-in persistence overlays the persisted snapshot (manifest defaults for everything
        // else).
        if (_persistState && _statePersistence?.Load(Id) is { } restored)
        {
            // Restored values overlay the defaults, and persisted keys that the manifest no longer
            // declares are kept.
            foreach (var (key, value) in restored) _interactiveState[key] = value;
        }
    }

    /// <inheritdoc />
    public override async Task OpenAsync(CancellationToken ct = default)
    {
        if (IsOpen)
        {
            return;
        }

        // Manual restart resumes a parked plugin: reset the fault window, so the next
        // failure starts a fresh count.
        if (_faultTracker.IsParked(Id))
        {
            // Resetting here gives a manual restart of a parked instance a fresh count, instead of
            // re-parking on its first new fault.
            _faultTracker.Reset(Id);
        }
        // These flags carry over from a previous close or park and must be cleared before the new
        // runtime can raise callbacks.
        _closing = false;
        _parked = false;
        _statusReported = false;
        // A fresh VM starts clean: actions, options, pages, and members are all script-owned
        // registrations that the new script run re-registers.
        _dynamicActions = Array.Empty<PluginActionDef>();
        _actionOptions.Clear();
        _dynamicPages = Array.Empty<PluginPageDef>();
        _scriptMembers = Array.Empty<PluginScriptMember>();
        // Seed after clearing registrations and before the script starts, so init sees the
        // manifest defaults plus any restored values.
        SeedInteractiveState();

        var runtime = new LuaInstanceRuntime(_runtimeOptions, _loggerFactory?.CreateLogger<LuaInstanceRuntime>());
        runtime.Faulted += OnRuntimeFaulted;
        // Published before start so host callbacks made during init and connect see a current
        // runtime.
        _runtime = runtime;
        // Set before StartAsync so that Faulted events raised during start, init or connect are
        // ignored by OnRuntimeFaulted; the catch below handles those failures instead.
        _opening = true;
        var descriptor = new LuaInstanceDescriptor(
            Id, _versionDirectory, _manifest.Entry, _grantedCapabilities, _typedConfig, this,
            IsInteractive);

        try
        {
            await runtime.StartAsync(descriptor, ct);
            await runtime.InvokeAsync("init", new object[] { _typedConfig }, ct);
            await runtime.InvokeAsync("connect", Array.Empty<object>(), ct);
        }
        catch (Exception ex)
        {
            _opening = false;
            _runtime = null;
            // Disposal is fire-and-forget so a failing open returns promptly; _runtime is already
            // cleared, so nothing else will use this instance.
            _ = Task.Run(() => runtime.DisposeAsync().AsTask());
            // Count this failed open as a fault. Only on reaching the threshold does the instance
            // park instead of rethrowing.
            if (_faultTracker.RecordFault(Id))
            {
                // A parked instance is online (showing Parked) but has no runtime — restart is the
                // resume path. The faulting runtime is discarded.
                _parked = true;
                // A parked instance reports itself open with no runtime, so host open/close
                // bookkeeping treats it as online while every call path checks _parked first.
                IsOpen = true;
                SetHealth(EndpointHealth.Failed($"Parked after repeated faults (restart to retry): {ex.Message}"));
                _logger?.LogError("Plugin instance '{Id}' parked after repeated faults: {Error}", Id, ex.Message);
            }
            else
            {
                SetHealth(EndpointHealth.Failed(ex.Message));
                // Below the threshold the caller sees the original exception, after health has
                // been set to Failed.
                throw;
            }
            return;
        }

        _opening = false;
        IsOpen = true;
        // A successful open clears the fault window, so only consecutive failed opens or runtime
        // faults lead to parking.
        _faultTracker.Reset(Id);
        // If the script called host.set_status during init or connect, its status wins over the
        // generic "Connected".
        if (!_statusReported)
        {
            SetHealth(EndpointHealth.Healthy("Connected"));
        }
    }

    /// <inheritdoc />
    public override async Task CloseAsync(CancellationToken ct = default)
    {
        // Set first so that script callbacks arriving during the flush and stop become no-ops.
        _closing = true;
        // Flush the debounced snapshot before tearing down the runtime so an "edit then close"
        // sequence never loses the last write.
        if (_persistState && _statePersistence is { } statePersistence)
        {
            // The flush runs while the runtime still exists, so a state write queued just before
            // close is not lost. A flush failure is logged and does not block close.
            try { await statePersistence.FlushAsync(Id); }
            catch (Exception ex) { _logger?.LogWarning(ex, "Plugin instance '{Id}' state flush failed", Id); }
        }
        // Stop runs disconnect within the bound; Dispose is the unconditional teardown. The exchange
        // nulls _runtime BEFORE any await, so a Faulted event raised afterwards is dropped by its
        // identity check rather than publishing after close.
        var runtime = Interlocked.Exchange(ref _runtime, null);
        if (runtime is not null)
        {
            // StopAsync gets at most two seconds to run the script's disconnect; DisposeAsync
            // below runs regardless of how the stop ended.
            try { await runtime.StopAsync(TimeSpan.FromSeconds(2)); }
            catch (Exception ex) { _logger?.LogWarning(ex, "Plugin instance '{Id}' stop failed", Id); }
            await runtime.DisposeAsync();
        }
        IsOpen = false;
        SetHealth(EndpointHealth.Offline());
        // Change events are raised only when something was actually registered, so closing an idle
        // instance does not make presenters re-project.
        if (_dynamicActions.Count > 0 || !_actionOptions.IsEmpty || _scriptMembers.Count > 0)
        {
            _dynamicActions = Array.Empty<PluginActionDef>();
            _actionOptions.Clear();
            _scriptMembers = Array.Empty<PluginScriptMember>();
            RaiseDynamicActionsChanged();
        }
        if (_dynamicPages.Count > 0)
        {
            _dynamicPages = Array.Empty<PluginPageDef>();
            RaisePagesChanged();
        }
    }

    /// <inheritdoc />
    public override Task<EndpointHealth> CheckHealthAsync(CancellationToken ct = default)
    {
        var current = Health;
        var health = new EndpointHealth
        {
            State = current.State,
            Message = current.Message,
            CheckedAt = DateTime.UtcNow
        };

        // Runtime observability for the endpoint's Health expander — queue pressure, throughput,
        // and the watchdog/fault counters.
        if (_runtime is { } runtime)
        {
            var stats = runtime.Stats;
            health.Metrics["queueDepth"] = stats.QueueDepth;
            health.Metrics["queueHighWaterMark"] = stats.QueueHighWaterMark;
            health.Metrics["itemsProcessed"] = stats.TotalItemsProcessed;
            health.Metrics["queueOverflows"] = stats.QueueOverflows;
            health.Metrics["watchdogAborts"] = stats.WatchdogAborts;
            health.Metrics["faults"] = stats.Faults;
            health.Metrics["maxItemMs"] = stats.MaxItemDuration.TotalMilliseconds;
            health.Metrics["avgItemMs"] = stats.AverageItemDuration.TotalMilliseconds;
            health.Metrics["activeTimers"] = stats.ActiveTimers;
            health.Metrics["openSockets"] = stats.OpenSockets;
        }
        if (_parked)
        {
            health.Metrics["parked"] = true;
        }

        Health = health;
        return Task.FromResult(health);
    }

    /// <summary>Invokes an action — a manifest-declared one or a script-registered dynamic one —
    /// coercing and completing args per its <see cref="PluginActionDef"/>: typed values are
    /// forwarded as-is (lists/maps as JSON values); defaults, <c>argN</c> positional keys, and
    /// unknown named extras ride along for dynamic-style actions.</summary>
    public async Task<CommandResult> InvokeActionAsync(string actionId, Dictionary<string, object?> args, CancellationToken ct = default)
    {
        if (_parked)
        {
            return CommandResult.Fail($"Plugin instance '{Id}' is parked after repeated faults — restart it to retry");
        }
        var runtime = _runtime;
        if (!IsOpen || runtime is null)
        {
            return CommandResult.Fail($"Plugin instance '{Id}' is not running");
        }

        // Manifest actions are searched first, so a static id always wins over a dynamic one with
        // the same id.
        var action = _manifest.Actions.FirstOrDefault(a => string.Equals(a.Id, actionId, StringComparison.OrdinalIgnoreCase))
                     ?? _dynamicActions.FirstOrDefault(a => string.Equals(a.Id, actionId, StringComparison.OrdinalIgnoreCase));
        if (action is null)
        {
            var declared = string.Join(", ", _manifest.Actions.Select(a => a.Id));
            var dynamic = _dynamicActions.Count > 0 ? "; dynamic: " + string.Join(", ", _dynamicActions.Select(a => a.Id)) : "";
            return CommandResult.Fail($"Plugin instance '{Id}' has no action '{actionId}' (declared: {declared}{dynamic})");
        }

        Dictionary<string, object?> coerced;
        // A missing required arg is reported as a failed result, not thrown to the caller.
        try { coerced = BuildActionArgs(action, args); }
        catch (ArgumentException argEx) { return CommandResult.Fail(argEx.Message); }

        try
        {
            // Every action goes through the single script export "action" with the resolved id, so
            // the script sees the declared casing, not the caller's.
            var value = await runtime.InvokeAsync("action", new object[] { action.Id, coerced }, ct);
            // The Lua return value is converted to plain CLR values before it goes into the
            // result, so callers never hold MoonSharp types.
            return CommandResult.Ok(LuaMarshal.ToJsonFriendly(LuaMarshal.FromDynValue(value)));
        }
        catch (LuaQueueSaturatedException satEx)
        {
            // The plugin's command queue is full — a busy/misbehaving script, not a caller bug.
            // Fail this one invoke cleanly; the instance and runtime are untouched.
            return CommandResult.Fail($"Plugin instance '{Id}' is overloaded: {satEx.Message}");
        }
        catch (LuaRuntimeException ex)
        {
            return CommandResult.Fail($"Action '{actionId}' failed: {ex.Message}");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is propagated rather than reported as a failed action.
            throw;
        }
        catch (Exception ex)
        {
            // Defensive net: no non-cancellation failure on the action path may escape — callers
            // get a readable CommandResult instead.
            return CommandResult.Fail($"Action '{actionId}' failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Run the author's <c>render_page(page_id, opts)</c> export — the building block of the
    /// Home view's page snapshots. Throws with the action-style messages (parked/not
    /// running) instead of failing a <see cref="CommandResult"/> because its callers
    /// each want failures in their own shape.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, object?>?> RenderPageAsync(
        string pageId, int rows, int cols, CancellationToken ct = default)
    {
        if (_parked)
        {
            throw new InvalidOperationException(
                $"Plugin instance '{Id}' is parked after repeated faults — restart it to retry");
        }
        var runtime = _runtime;
        if (!IsOpen || runtime is null)
        {
            throw new InvalidOperationException($"Plugin instance '{Id}' is not running");
        }

        // rows/cols is the target box dimensions, passed to the script as render options.
        var value = await runtime.InvokeAsync("render_page",
            new object[] { pageId, new Dictionary<string, object?> { ["rows"] = rows, ["cols"] = cols } }, ct);
        // A script that returns a non-table, or nothing, yields null here rather than throwing.
        return LuaMarshal.FromDynValue(value) as IReadOnlyDictionary<string, object?>;
    }

    /// <summary>
    /// Merges raw action args into typed positional + named maps. Contract: typed inputs are
    /// forwarded as-is — numbers, booleans, lists, and maps arrive as their proper types, never
    /// flattened or stringified. Each declared arg is taken from its own key, else from the
    /// positional <c>argN</c> key, else from its default; a required arg with none of these
    /// throws. Named entries matching no schema field pass through under their own key — the
    /// dynamic-action path, where the action's schema lives in the plugin script.
    /// </summary>
    internal static Dictionary<string, object?> BuildActionArgs(
        PluginActionDef action, Dictionary<string, object?> args)
    {
        var result = new Dictionary<string, object?>();
        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < action.Args.Count; i++)
        {
            var field = action.Args[i];
            object? raw;
            // A null value counts as absent, so an explicit null falls back to the positional key
            // or the default.
            if (args.TryGetValue(field.Key, out raw) && raw is not null)
            {
                claimed.Add(field.Key);
            }
            else
            {
                // The positional key uses the zero-based position in the declared args: the second
                // declared arg can come from "arg1".
                var positionalKey = $"arg{i}";
                if (args.TryGetValue(positionalKey, out raw) && raw is not null)
                {
                    claimed.Add(positionalKey);
                }
                else
                {
                    // The default is a string and goes through CoerceArg like client input, so a
                    // number default "5" reaches the script as 5.0.
                    var fallback = field.DefaultAsString;
                    if (fallback is not null)
                        raw = fallback;
                    else if (field.Required)
                        throw new ArgumentException($"Action '{action.Id}' requires arg '{field.Key}'");
                    else
                        continue;
                }
            }

            result[field.Key] = CoerceArg(field.Type, raw);
        }

        foreach (var (key, value) in args)
        {
            // Skips keys already used by a declared arg. Claimed keys are compared
            // case-insensitively, but result keys use the default comparer.
            if (claimed.Contains(key) || result.ContainsKey(key))
            {
                continue;
            }
            // ALL positional spellings (argN with arbitrary case) are reserved positional
            // slots — one that found no declared arg is skipped, NOT passed on as a named arg.
            if (key.StartsWith("arg", StringComparison.OrdinalIgnoreCase) && key.Length > 3
                && key[3..].All(char.IsAsciiDigit))
            {
                continue;
            }

            // Named passthrough: values reach the script as their host types (JSON values normalized).
            result[key] = Normalize(value);
        }

        return result;
    }

    /// <summary>Coerces an incoming value per the schema field's declared type (client values
    /// arrive as whatever JSON type the client sent). Toggles accept bool/number/string truthies;
    /// unparsable number strings stay strings. Non-scalars keep their shape.</summary>
    private static object? CoerceArg(string type, object? value)
    {
        // JsonElement input is converted first, so the type switches below only see CLR values.
        value = Normalize(value);
        return type switch
        {
            "number" => value switch
            {
                null => null,
                bool b => b ? 1d : 0d,
                string s when double.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, out var d) => d,
                string s => s,
                IConvertible c => Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture),
                _ => value,
            },
            "toggle" => value switch
            {
                null => null,
                bool b => b,
                string s when bool.TryParse(s, out var b) => b,
                string s => s is "1" or "on" or "yes",
                IConvertible c => Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture) != 0,
                _ => value,
            },
            _ => value switch
            {
                null => null,
                string => value,
                // Typed values stay typed for text fields too: a map-valued text default
                // must reach the script as a map, not its C#-dictionary ToString.
                bool or Dictionary<string, object?> or List<object?> => value,
                IConvertible conv => conv.ToString(System.Globalization.CultureInfo.InvariantCulture),
                _ => value,
            },
        };
    }

    /// <summary>Recursively converts <see cref="JsonElement"/> (the endpoint's JSON-document
    /// boundary types) into CLR primitives and collections, so trigger/filter/action arg values
    /// are ordinary typed .NET values everywhere downstream.</summary>
    private static object? Normalize(object? value)
    {
        if (value is not JsonElement element)
        {
            return value;
        }
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Undefined or JsonValueKind.Null => null,
            JsonValueKind.Object => element.EnumerateObject()
                .ToDictionary(p => p.Name, p => Normalize(p.Value)),
            JsonValueKind.Array => element.EnumerateArray().Select(el => Normalize(el)).ToList(),
            _ => element.GetRawText(),
        };
    }

    /// <summary>Runtime fault from the actor: the VM is dead or wedged. Records the fault, reports
    /// failed health (parked once the fault tracker hits its threshold), and disposes the runtime
    /// in the background. Ignored while <see cref="_opening"/> or <see cref="_closing"/>, and for
    /// a runtime that is no longer the current one.</summary>
    private void OnRuntimeFaulted(object? sender, RuntimeFaultedEventArgs e)
    {
        // Faults raised while OpenAsync is running are handled by its catch block, and faults
        // raised while closing are expected teardown. A runtime that is no longer current
        // (replaced or already discarded) must not change health or count a second fault.
        if (_opening || _closing || !ReferenceEquals(sender, _runtime))
        {
            return;
        }
        var detail = e.Traceback ?? e.Reason;
        // RecordFault returns true once the tracker's threshold is reached; the instance is then
        // parked instead of just marked failed.
        var parked = _faultTracker.RecordFault(Id);
        _parked = parked;
        SetHealth(EndpointHealth.Failed(parked ? $"Parked after repeated faults (restart to retry): {detail}" : detail));
        _logger?.LogError("Plugin instance '{Id}' faulted{Parked}: {Reason}", Id, parked ? " and was parked" : "", e.Reason);
        // Swap out the runtime before disposing it, so a concurrent CloseAsync or a second fault
        // cannot dispose the same instance twice. Disposal runs off-thread because this handler is
        // raised by the runtime itself.
        var runtime = Interlocked.Exchange(ref _runtime, null);
        if (runtime is not null) _ = Task.Run(() => runtime.DisposeAsync().AsTask());
    }

    /// <summary>Diagnostics from <c>host.log</c> — ring buffer for the UI, then a rate-limited
    /// write to the host ILogger.</summary>
    void IHostBindings.Log(LuaLogLevel level, string message)
    {
        var entry = new PluginLogEntry { Level = level, Message = message };
        _log.Enqueue(entry);
        // Trim after enqueueing so the buffer settles at LogCapacity. Concurrent callers can
        // briefly leave it one or two entries over before their loops run.
        while (_log.Count > LogCapacity)
        {
            _log.TryDequeue(out _);
        }
        // Handlers run on the Lua runtime thread; a throwing subscriber is swallowed so a UI bug
        // cannot fault the script.
        try { LogEntryAdded?.Invoke(this, entry); }
        catch { /* subscribers must not fault the Lua runtime thread */ }
        if (_logger is null) return;
        // Bounded funnel: a chatty plugin would otherwise dominate the process log. Suppressed
        // lines still reach the instance ring buffer above; only the host log write is skipped.
        if (!TryConsumeLogToken())
        {
            System.Threading.Interlocked.Increment(ref _logsSuppressed);
            return;
        }
        // Take and zero the suppressed count together, so each suppressed line is reported in
        // exactly one summary warning, even when another call increments it concurrently.
        var suppressed = System.Threading.Interlocked.Exchange(ref _logsSuppressed, 0);
        if (suppressed > 0)
        {
            _logger.LogWarning("[plugin:{Id}] log rate limit: suppressed {Count} message(s) (instance log ring buffer kept them all)", Id, suppressed);
        }
        _logger.Log(level switch
        {
            LuaLogLevel.Trace => LogLevel.Debug,
            LuaLogLevel.Debug => LogLevel.Debug,
            LuaLogLevel.Warning => LogLevel.Warning,
            LuaLogLevel.Error => LogLevel.Error,
            _ => LogLevel.Information
        }, "[plugin:{Id}] {Message}", Id, message);
    }

    /// <summary>Count of log lines the rate cap kept off the host log since the last logged
    /// message (flushed to a "suppressed N" warning on the next one).</summary>
    public long LogsSuppressed => System.Threading.Interlocked.Read(ref _logsSuppressed);

    private long _logsSuppressed;
    /// <summary>
    /// Sentinel below zero means the bucket has not been seeded yet; the first call fills it to the
    /// cap, so a plugin starts with a full burst.
    /// </summary>
    private double _logTokens = -1;   // -1 = first log call: seeded to the cap (full initial burst)
    private long _logRefilledAt;

    /// <summary>Token bucket over the host log write: refills at
    /// <c>MaxLogWritesPerSecond</c>/second up to that same cap. Non-blocking — a miss is a
    /// suppression, never a stall on the Lua runtime thread.</summary>
    private bool TryConsumeLogToken()
    {
        var cap = (_runtimeOptions ?? LuaRuntimeOptions.Default).MaxLogWritesPerSecond;
        // A non-positive cap turns rate limiting off, and every line reaches the host log.
        if (cap <= 0) return true;   // 0 disables the cap
        var now = Environment.TickCount64;
        if (_logTokens < 0)          // lazy seed at the FIRST log call
        {
            _logTokens = cap;
            _logRefilledAt = now;
        }
        var elapsedMs = now - _logRefilledAt;
        // Only advance the refill clock when time has actually moved, so calls within the same
        // tick don't lose fractional credit.
        if (elapsedMs > 0)
        {
            // Refill is proportional to elapsed time and clamped to the cap. With a cap of 20 per
            // second, 250 ms adds 0.25 × 20 = 5 tokens, and a bucket at 18 stops at 20.
            _logTokens = Math.Min(cap, _logTokens + elapsedMs / 1000.0 * cap);
            _logRefilledAt = now;
        }
        // A miss never waits for a refill; the caller counts it as suppressed, so the Lua runtime
        // thread is never stalled.
        if (_logTokens < 1) return false;
        _logTokens -= 1;
        return true;
    }

    /// <summary><c>host.set_status</c> — feeds the endpoint's live health readout. Unknown states
    /// report degraded health.</summary>
    void IHostBindings.SetStatus(string state, string? message)
    {
        _statusReported = true;
        // The flag is set first, so even a status sent while parked or closing keeps OpenAsync
        // from overwriting it with "Connected".
        if (_parked || _closing) return;   // a parked/closing plugin's status is the host's, not the script's
        // State names match case-insensitively; "Healthy" and "HEALTHY" both map to healthy.
        SetHealth(state.ToLowerInvariant() switch
        {
            "healthy" => EndpointHealth.Healthy(message),
            "degraded" => EndpointHealth.Degraded(message),
            "failed" => EndpointHealth.Failed(message ?? "Failed"),
            "offline" => EndpointHealth.Offline(message),
            _ => EndpointHealth.Degraded($"unknown status '{state}'{(message is null ? "" : ": " + message)}"),
        });
    }

    /// <summary><c>host.set_variable</c> — a live variable the op/trigger/filter pipeline can resolve.</summary>
    void IHostBindings.SetVariable(string id, object? value) => _variables[id] = value;

    /// <summary><c>host.get_variable</c>; <c>null</c> for unknown variables.</summary>
    object? IHostBindings.GetVariable(string id) => _variables.TryGetValue(id, out var value) ? value : null;

    /// <summary><c>host.set_dynamic_actions</c> — full-replace registration with
    /// validate-and-drop per entry (one bad entry skipped; the rest still register). Each entry is
    /// a table-shaped manifest action: id (required), label, description, args (keyed by 1-based
    /// index). An id that duplicates a manifest action or an earlier entry is skipped.</summary>
    void IHostBindings.SetDynamicActions(IReadOnlyList<IReadOnlyDictionary<string, object?>> actions)
    {
        // Registrations from a closing or parked instance are ignored, so nothing is left behind
        // after CloseAsync has cleared its state.
        if (_closing || _parked) return;
        var valid = new List<PluginActionDef>();
        // Seeded with the manifest's action ids so a dynamic entry can never shadow a static
        // action. Manifest actions are looked up first anyway, so a shadowing entry would be
        // unreachable.
        var takenIds = new HashSet<string>(_manifest.Actions.Select(a => a.Id), StringComparer.OrdinalIgnoreCase);
        foreach (var raw in actions)
        {
            // At the cap the remaining entries are dropped in one step, with a single warning.
            if (valid.Count >= DynamicActionCap)
            {
                ((IHostBindings)this).Log(LuaLogLevel.Warning,
                    $"set_dynamic_actions: cap of {DynamicActionCap} dynamic actions reached; {actions.Count - valid.Count} entr(y/ies) dropped");
                break;
            }
            var entry = ParseDynamicAction(raw, out var problem);
            if (entry is null)
            {
                ((IHostBindings)this).Log(LuaLogLevel.Warning, $"set_dynamic_actions: entry skipped — {problem}");
                continue;
            }
            // Ids are compared case-insensitively, matching the lookup in InvokeActionAsync;
            // "Play" and "play" collide.
            if (!takenIds.Add(entry.Id))
            {
                ((IHostBindings)this).Log(LuaLogLevel.Warning,
                    $"set_dynamic_actions: '{entry.Id}' skipped — it duplicates a manifest action or an earlier dynamic action");
                continue;
            }
            valid.Add(entry);
        }
        // The set is replaced whole. An empty or all-invalid registration clears every previous
        // dynamic action.
        _dynamicActions = valid;
        RaiseDynamicActionsChanged();
    }

    /// <summary><c>host.set_action_options</c> — an argument's choice list keyed by action id and
    /// arg key (static and dynamic actions alike). Non-empty replaces the key's previous value;
    /// empty clears it. Rejected outright when the action id is not a valid member id.</summary>
    void IHostBindings.SetActionOptions(string actionId, string argKey, IReadOnlyList<PluginSelectOption> options)
    {
        if (_closing || _parked) return;
        // The id is validated with the same rule as dynamic action ids; the arg key itself is not
        // validated.
        if (!PluginManifestValidator.IsValidMemberId(actionId))
        {
            ((IHostBindings)this).Log(LuaLogLevel.Warning,
                $"set_action_options: invalid action id '{actionId}' (allowed: [a-z0-9_-])");
            return;
        }
        if (options.Count == 0)
        {
            // Clearing a key that was never set is a no-op, but the change event below is still
            // raised.
            if (_actionOptions.TryGetValue(actionId, out var byKey))
            {
                byKey.TryRemove(argKey, out _);
                // An action whose last key is cleared is removed, so ActionOptions never lists an
                // empty map.
                if (byKey.IsEmpty) _actionOptions.TryRemove(actionId, out _);
            }
        }
        else
        {
            // Stored as a copy of the script's list, so later changes to the caller's list do not
            // show up in client snapshots.
            _actionOptions.GetOrAdd(actionId, static _ => new ConcurrentDictionary<string, IReadOnlyList<PluginSelectOption>>(StringComparer.OrdinalIgnoreCase))[argKey]
                = options.ToArray();
        }
        RaiseDynamicActionsChanged();
    }

    /// <summary>Converts one raw dynamic action entry into a <see cref="PluginActionDef"/>; null
    /// (+ problem) when the id is invalid. Args are read in numeric key order; args without a
    /// key are skipped.</summary>
    internal static PluginActionDef? ParseDynamicAction(IReadOnlyDictionary<string, object?> raw, out string? problem)
    {
        problem = null;
        var id = raw.GetValueOrDefault("id") as string;
        if (!PluginManifestValidator.IsValidMemberId(id))
        {
            problem = $"invalid action id '{id}' (allowed: [a-z0-9_-])";
            return null;
        }
        var action = new PluginActionDef
        {
            Id = id,
            Label = raw.GetValueOrDefault("label") as string ?? id,
            Description = raw.GetValueOrDefault("description") as string,
        };
        if (raw.GetValueOrDefault("args") is IReadOnlyDictionary<string, object?> args)
        {
            // Lua array tables arrive keyed "1", "2", … as strings. Ordering by numeric value
            // keeps "10" after "2", and non-numeric keys sort last.
            foreach (var item in args.OrderBy(kv => double.TryParse(kv.Key, out var k) ? k : double.MaxValue).Select(kv => kv.Value))
            {
                if (item is not IReadOnlyDictionary<string, object?> argRaw)
                {
                    continue;
                }
                var key = argRaw.GetValueOrDefault("key") as string;
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }
                var field = new PluginConfigField
                {
                    Key = key,
                    Label = argRaw.GetValueOrDefault("label") as string ?? key,
                    Type = argRaw.GetValueOrDefault("type") as string ?? "text",
                    Required = argRaw.GetValueOrDefault("required") is true,
                    Tooltip = argRaw.GetValueOrDefault("tooltip") as string,
                };
                if (argRaw.GetValueOrDefault("default") is { } defaultValue)
                {
                    // Stored as a JsonElement so the default follows the same path as
                    // manifest-declared defaults (DefaultAsString in BuildActionArgs).
                    field.Default = JsonSerializer.SerializeToElement(defaultValue);
                }
                if (argRaw.GetValueOrDefault("options") is IReadOnlyDictionary<string, object?> optionMap)
                {
                    field.Options = optionMap
                        .OrderBy(kv => double.TryParse(kv.Key, out var k) ? k : double.MaxValue)
                        .Select(kv => Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture))
                        .Where(v => !string.IsNullOrEmpty(v))
                        .Cast<string>()
                        .ToList();
                }
                action.Args.Add(field);
            }
        }
        return action;
    }

    private void RaiseDynamicActionsChanged()
    {
        try { DynamicActionsChanged?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { _logger?.LogWarning(ex, "Plugin instance '{Id}' DynamicActionsChanged handler threw", Id); }
    }

    /// <summary><c>host.set_pages</c> — full-replace registration, mirroring
    /// <see cref="IHostBindings.SetDynamicActions"/> with validate-and-drop per entry. Each entry
    /// needs a non-empty id, unique within the set (a duplicate is skipped); label defaults to
    /// the id. The Home view re-caches page summaries on <see cref="PagesChanged"/>.</summary>
    void IHostBindings.SetPages(IReadOnlyList<IReadOnlyDictionary<string, object?>> pages)
    {
        if (_closing || _parked) return;
        var valid = new List<PluginPageDef>();
        var takenIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in pages)
        {
            var id = raw.GetValueOrDefault("id") as string;
            // Page ids only need to be non-blank; no member-id rule is applied, unlike dynamic
            // actions.
            if (string.IsNullOrWhiteSpace(id))
            {
                ((IHostBindings)this).Log(LuaLogLevel.Warning, "set_pages: entry skipped — a non-empty 'id' is required");
                continue;
            }
            if (!takenIds.Add(id))
            {
                ((IHostBindings)this).Log(LuaLogLevel.Warning, $"set_pages: duplicate page id '{id}' skipped");
                continue;
            }
            valid.Add(new PluginPageDef
            {
                Id = id,
                Label = raw.GetValueOrDefault("label") as string ?? id,
                Description = raw.GetValueOrDefault("description") as string,
            });
        }
        _dynamicPages = valid;
        RaisePagesChanged();
        // Replacing the page set invalidates every page, signalled by a null id list, because
        // cached renders may belong to pages that no longer exist.
        RaisePagesInvalidated(null);   // the layout set itself changed — blanket
    }

    /// <summary><c>host.script.register_members</c> — full-replace IntelliSense lexicon with
    /// validate-and-drop per top-level entry (a bad entry is skipped with a warning; the rest
    /// still register), up to <see cref="ScriptMemberCap"/> nodes.</summary>
    void IHostBindings.SetScriptMembers(IReadOnlyList<IReadOnlyDictionary<string, object?>> members)
    {
        if (_closing || _parked) return;
        var valid = new List<PluginScriptMember>();
        // Shared node counter across all top-level entries and their children. ParseScriptMember
        // checks it before converting each node, so the lexicon never exceeds ScriptMemberCap.
        var count = 0;   // jagged guard: stop BEFORE converting past the cap
        foreach (var raw in members)
        {
            if (count >= ScriptMemberCap)
            {
                ((IHostBindings)this).Log(LuaLogLevel.Warning,
                    $"set_script_members: cap of {ScriptMemberCap} nodes reached; remaining entries dropped");
                break;
            }
            var entry = ParseScriptMember(raw, ref count, out var problem);
            if (entry is null)
            {
                ((IHostBindings)this).Log(LuaLogLevel.Warning, $"set_script_members: entry skipped — {problem}");
                continue;
            }
            valid.Add(entry);
        }
        _scriptMembers = valid;
        RaiseDynamicActionsChanged();
    }

    /// <summary>Converts one raw registration node (and its <c>children</c>, depth-first) into a
    /// <see cref="PluginScriptMember"/>, incrementing <paramref name="count"/> per converted node.
    /// null (+ problem) when the node's own id is invalid/missing or its kind is unknown, when a
    /// method lacks an action id, or when the cap is reached; invalid CHILD nodes are dropped
    /// while the parent survives. Aliases keep non-blank names other than the id itself.
    /// Unknown keys are ignored.</summary>
    internal static PluginScriptMember? ParseScriptMember(
        IReadOnlyDictionary<string, object?> raw, ref int count, out string? problem)
    {
        problem = null;
        // The cap is checked again per node because this method recurses into children.
        if (count >= ScriptMemberCap)
        {
            problem = $"cap of {ScriptMemberCap} nodes reached";
            return null;
        }
        var id = raw.GetValueOrDefault("id") as string;
        if (string.IsNullOrWhiteSpace(id) || !LuaIdentPattern.IsMatch(id))
        {
            problem = $"invalid member id '{id}' (Lua identifier: [A-Za-z_][A-Za-z0-9_]*)";
            return null;
        }
        // A missing kind defaults to namespace; the value is trimmed and lowercased, so " Method "
        // is accepted.
        var kind = (raw.GetValueOrDefault("kind") as string ?? "namespace").Trim().ToLowerInvariant();
        if (kind != "namespace" && kind != "method" && kind != "property")
        {
            problem = $"'{id}' has unknown kind '{kind}' (namespace, method, property)";
            return null;
        }
        var entry = new PluginScriptMember
        {
            Id = id,
            Kind = kind,
            Label = raw.GetValueOrDefault("label") as string ?? id,
            Detail = raw.GetValueOrDefault("detail") as string,
            Documentation = raw.GetValueOrDefault("documentation") as string
                            ?? raw.GetValueOrDefault("description") as string,
            ActionId = raw.GetValueOrDefault("action") as string
                       ?? raw.GetValueOrDefault("action_id") as string
                       ?? raw.GetValueOrDefault("actionId") as string,
            Value = raw.GetValueOrDefault("value"),
        };
        // A method must point to an invocable action id; namespaces and properties need none.
        if (kind == "method" && !PluginManifestValidator.IsValidMemberId(entry.ActionId))
        {
            problem = $"'{id}' method is missing a valid action id";
            return null;
        }
        foreach (var alias in EnumerateLuaList(raw.GetValueOrDefault("aliases")))
        {
            var name = Convert.ToString(alias, System.Globalization.CultureInfo.InvariantCulture);
            // An alias equal to the member's own id is redundant and skipped. The comparison is
            // ordinal, so an alias that differs only in case is kept.
            if (!string.IsNullOrWhiteSpace(name) && !string.Equals(name, id, StringComparison.Ordinal))
            {
                entry.Aliases.Add(name);
            }
        }
        if ((raw.GetValueOrDefault("bound_args") as IReadOnlyDictionary<string, object?>
             ?? raw.GetValueOrDefault("boundArgs") as IReadOnlyDictionary<string, object?>)
            is { } boundArgs)
        {
            foreach (var (key, value) in boundArgs)
            {
                // Keys that parse as integers are sequence positions from a Lua array part, not
                // argument names, so they are skipped. For example, "1" is skipped and "channel"
                // is kept.
                if (string.IsNullOrWhiteSpace(key) || int.TryParse(key, out _))
                {
                    continue;   // empty keys and '1'-style sequence keys are skipped
                }
                entry.BoundArgs[key] = value;
            }
        }
        // The parent is counted before its children are parsed. A parent at the 4000th slot
        // therefore survives while all of its children are dropped at the cap.
        count++;
        foreach (var child in EnumerateLuaList(raw.GetValueOrDefault("children")))
        {
            if (child is not IReadOnlyDictionary<string, object?> childRaw)
            {
                continue;
            }
            var converted = ParseScriptMember(childRaw, ref count, out var childProblem);
            if (converted is null)
            {
                // A child problem is kept only while the children are iterated; it is overwritten
                // by the line below when the parent is returned.
                if (childProblem is not null)
                {
                    problem = childProblem;
                }
            }
            else
            {
                entry.Children.Add(converted);
            }
        }
        // A surviving parent reports no problem, even when some children were dropped; child
        // problems are only seen while the loop runs.
        problem = null;
        return entry;
    }

    /// <summary>A Lua-table-shaped value's elements in declaration order: list elements as-is,
    /// map entries ordered by their numeric key (non-numeric keys last). Non-table/null → empty.</summary>
    private static IEnumerable<object?> EnumerateLuaList(object? raw)
    {
        if (raw is IReadOnlyList<object?> list)
        {
            foreach (var item in list) yield return item;
        }
        else if (raw is IReadOnlyDictionary<string, object?> map)
        {
            // Numeric ordering, as in ParseDynamicAction: keys "1", "2", "10" come back in that
            // order, and non-numeric keys come last.
            foreach (var item in map.OrderBy(kv => double.TryParse(kv.Key, out var k) ? k : double.MaxValue).Select(kv => kv.Value))
            {
                yield return item;
            }
        }
    }

    /// <summary>Lua identifier form for member ids.</summary>
    private static readonly System.Text.RegularExpressions.Regex LuaIdentPattern
        = new("^[A-Za-z_][A-Za-z0-9_]*$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary><c>host.ui.invalidate_pages</c> — re-render cached page snapshots without
    /// changing the page SET; a null list invalidates every owned page.</summary>
    void IHostBindings.InvalidatePages(IReadOnlyList<string> pageIds)
    {
        if (_closing || _parked) return;
        RaisePagesInvalidated(pageIds);
    }

    private void RaisePagesChanged()
    {
        try { PagesChanged?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { _logger?.LogWarning(ex, "Plugin instance '{Id}' PagesChanged handler threw", Id); }
    }

    private void RaisePagesInvalidated(IReadOnlyList<string>? pageIds)
    {
        try { PagesInvalidated?.Invoke(this, new PluginPagesInvalidatedEventArgs { InstanceId = Id, PageIds = pageIds }); }
        catch (Exception ex) { _logger?.LogWarning(ex, "Plugin instance '{Id}' PagesInvalidated handler threw", Id); }
    }

    /// <summary><c>interactive.set_state</c> — store a named state value, push to host for fan-out.</summary>
    void IHostBindings.InteractiveSetState(string key, object? value)
    {
        if (_closing || _parked) return;
        _interactiveState[key] = value;
        RaiseInteractiveStateChanged(key, value);
    }

    /// <summary><c>interactive.get_state</c>; <c>null</c> for unknown keys.</summary>
    object? IHostBindings.InteractiveGetState(string key) => _interactiveState.TryGetValue(key, out var v) ? v : null;

    /// <summary><c>interactive.get_config</c> — the author-readable snapshot of the instance config.
    /// Read-only on the Lua side.</summary>
    IReadOnlyDictionary<string, object?> IHostBindings.InteractiveGetConfig() => _interactiveConfig;

    /// <summary><c>interactive.broadcast</c> — envelope a topic + payload and hand off to the host's
    /// fan-out; the host filters live clients by their declared roles.</summary>
    void IHostBindings.InteractiveBroadcast(string topic, IReadOnlyDictionary<string, object?> payload, string? role)
    {
        if (_closing || _parked) return;
        try { InteractiveBroadcastRequested?.Invoke(this, new InteractiveBroadcastEventArgs { InstanceId = Id, Topic = topic, Payload = payload, Role = role }); }
        catch (Exception ex) { _logger?.LogWarning(ex, "Plugin instance '{Id}' InteractiveBroadcastRequested handler threw", Id); }
    }

    /// <summary><c>interactive.clients</c> — host-supplied registry view. Returns an empty list when
    /// the host hasn't wired one.</summary>
    IReadOnlyList<IReadOnlyDictionary<string, object?>> IHostBindings.InteractiveGetClients() =>
        InteractiveClientsProvider?.Invoke() ?? Array.Empty<IReadOnlyDictionary<string, object?>>();

    /// <summary><c>interactive.audio.play</c> — hands the play options to the host's fan-out.</summary>
    void IHostBindings.InteractiveAudioPlay(IReadOnlyDictionary<string, object?> options)
    {
        if (_closing || _parked) return;
        RaiseInteractiveAudio(new InteractiveAudioEventArgs { InstanceId = Id, PlayOptions = options });
    }

    /// <summary><c>interactive.audio.stop</c> — stop one tag's clips, or everything when the tag is omitted.</summary>
    void IHostBindings.InteractiveAudioStop(string? tag)
    {
        // Unlike play, stop is still honored on a parked instance, so clips that are already
        // playing can be stopped.
        if (_closing) return;
        RaiseInteractiveAudio(new InteractiveAudioEventArgs { InstanceId = Id, StopTag = tag });
    }

    /// <summary><c>host.ui.media.list</c> — the instance's configured media folder, snapshotted
    /// from the library now. Errors log instead of faulting; nothing configured or a sick
    /// instance yield an empty list.</summary>
    IReadOnlyList<IReadOnlyDictionary<string, object?>> IHostBindings.InteractiveMediaList(
        IReadOnlyDictionary<string, object?> options)
    {
        if (_closing || _parked) return Array.Empty<IReadOnlyDictionary<string, object?>>();
        string? folderPath;
        if (_mediaFolderResolver is not null)
        {
            Dictionary<string, string> properties;
            // Copy under the lock, then resolve outside it, so the resolver never runs while
            // holding the lock and host writes are never blocked by it.
            lock (_rawProperties) properties = new(_rawProperties, StringComparer.OrdinalIgnoreCase);
            folderPath = _mediaFolderResolver.Resolve(_interactiveConfig, properties, out var resolveError);
            if (folderPath is null)
            {
                if (!string.IsNullOrEmpty(resolveError))
                {
                    _logger?.LogWarning("Plugin instance '{Id}' media folder resolve: {Error}", Id, resolveError);
                }
                return Array.Empty<IReadOnlyDictionary<string, object?>>();
            }
        }
        else
        {
            folderPath = ReadConfigString("folderPath");
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                return Array.Empty<IReadOnlyDictionary<string, object?>>();   // nothing configured → explicit empty snapshot
            }
        }

        // A per-call option wins over the instance's includeSubfolders setting; without either,
        // only the top folder is listed.
        var recursive = ReadOptionBool(options, "recursive")
                        ?? ReadConfigBool("includeSubfolders")
                        ?? false;
        // With no maxFiles option, a listing returns at most 2000 files.
        var maxFiles = ReadOptionInt(options, "maxFiles") ?? InteractiveMediaFolder.DefaultMaxFiles;

        try
        {
            return InteractiveMediaFolder.ToLuaRows(
                InteractiveMediaFolder.List(folderPath, recursive, maxFiles));
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Plugin instance '{Id}' interactive.media.list failed", Id);
            return Array.Empty<IReadOnlyDictionary<string, object?>>();
        }
    }

    /// <summary>Read a string from the interactive config bag.</summary>
    private string? ReadConfigString(string key)
    {
        if (!_interactiveConfig.TryGetValue(key, out var value))
        {
            return null;
        }
        return value switch
        {
            string s => s,
            null => null,
            _ => value.ToString(),
        };
    }

    /// <summary>Parse a boolean out of the config bag at <b>read time</b>: accepts booleans,
    /// "true"/"false" strings, and numbers (non-zero is true).</summary>
    private bool? ReadConfigBool(string key)
    {
        if (!_interactiveConfig.TryGetValue(key, out var value) || value is null)
        {
            return null;
        }
        return value switch
        {
            bool b => b,
            string s when bool.TryParse(s, out var b) => b,
            double d => d != 0,
            int i => i != 0,
            long l => l != 0,
            _ => null,
        };
    }

    private static bool? ReadOptionBool(IReadOnlyDictionary<string, object?>? options, string key)
    {
        if (options is null || !options.TryGetValue(key, out var value) || value is null)
        {
            return null;
        }
        return value switch
        {
            bool b => b,
            string s when bool.TryParse(s, out var b) => b,
            double d => d != 0,
            int i => i != 0,
            long l => l != 0,
            _ => null,
        };
    }

    private static int? ReadOptionInt(IReadOnlyDictionary<string, object?>? options, string key)
    {
        if (options is null || !options.TryGetValue(key, out var value) || value is null)
        {
            return null;
        }
        return value switch
        {
            int i => i,
            long l => (int)l,
            double d => (int)d,
            string s when int.TryParse(s, out var i) => i,
            _ => null,
        };
    }

    private void RaiseInteractiveAudio(InteractiveAudioEventArgs e)
    {
        try { InteractiveAudioRequested?.Invoke(this, e); }
        catch (Exception ex) { _logger?.LogWarning(ex, "Plugin instance '{Id}' InteractiveAudioRequested handler threw", Id); }
    }

    /// <summary><c>host.emit</c> — named event for UI subscriptions.</summary>
    void IHostBindings.Emit(string eventId, IReadOnlyDictionary<string, object?> payload)
    {
        try
        {
            EventEmitted?.Invoke(this, new PluginEventArgs { InstanceId = Id, EventId = eventId, Payload = payload });
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Plugin instance '{Id}' EventEmitted handler threw", Id);
        }
    }

    /// <summary><c>host.run_script</c> — hand a script to the host's script runner.</summary>
    void IHostBindings.RunScript(string scriptId, IReadOnlyDictionary<string, object?>? args)
    {
        // Parked or closing instances cannot start host scripts.
        if (_closing || _parked) return;
        if (_scriptRunner is null)
        {
            ((IHostBindings)this).Log(LuaLogLevel.Warning, "plugin.run_script: no script runner is configured on this host");
            return;
        }
        try
        {
            // Messages the runner reports are routed into this instance's log as warnings, so they
            // appear in the plugin's UI log.
            _scriptRunner.RunScript(scriptId, args, msg =>
                ((IHostBindings)this).Log(LuaLogLevel.Warning, msg));
        }
        catch (Exception ex)
        {
            ((IHostBindings)this).Log(LuaLogLevel.Warning, $"plugin.run_script: {ex.Message}");
            _logger?.LogWarning(ex, "Plugin instance '{Id}' RunScript threw", Id);
        }
    }

    /// <summary>Bind the manifest's <c>config_schema</c> to the endpoint's <c>Properties</c>
    /// (keys match by field name, case-insensitively). Schema fields without a stored value (or
    /// with an empty one) get their schema default, converted per field type. The
    /// <c>pluginVersion</c> stamp and the reserved interactive keys are excluded. Properties NOT
    /// named by the schema pass through with their raw string value.</summary>
    internal static Dictionary<string, object?> BuildTypedConfig(
        PluginManifest manifest, IReadOnlyDictionary<string, string> properties)
    {
        var bag = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in properties)
        {
            bag[key] = value;
        }

        // These reserved host keys are stored in Properties but are never shown to the script as
        // config.
        bag.Remove("pluginVersion");
        bag.Remove("iaConfig");
        bag.Remove("iaTriggers");
        bag.Remove("iaKey");
        bag.Remove("iaKeyRequired");
        bag.Remove("iaPersistState");

        var typed = new Dictionary<string, object?>();
        foreach (var field in manifest.ConfigSchema)
        {
            // Both a missing value and an empty one fall back to the schema default, or to "" when
            // there is none.
            if (!bag.TryGetValue(field.Key, out var raw) || string.IsNullOrEmpty(raw))
            {
                raw = field.DefaultAsString ?? "";
            }
            // Removed so the field is not passed through again as a raw string.
            bag.Remove(field.Key);
            typed[field.Key] = ConvertField(field.Type, raw);
        }

        // Pass through any properties not declared in the schema as raw strings.
        foreach (var (k, v) in bag)
        {
            // Leftover keys that the schema does not declare keep their raw string values.
            typed[k] = v;
        }
        return typed;
    }

    private static object? ConvertField(string type, string value) => type switch
    {
        "number" => long.TryParse(value, out var l) ? (object)l
            : double.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out var d) ? (object)d : 0,
        "toggle" => bool.TryParse(value, out var b) && b,
        _ => value,
    };
}
