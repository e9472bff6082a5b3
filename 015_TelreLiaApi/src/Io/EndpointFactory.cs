/*
 * Turns a stored endpoint config into a live, unopened endpoint object. Create first copies the
 * config's string properties into a dictionary that ignores case. It then switches on the exact
 * provider type, giving each built-in type parsed settings with fallbacks and services from the
 * container. Any type no case matches goes to the installed plugin providers. The small parsing
 * helpers treat a missing, empty or whitespace value the same way, and invalid numbers or bools
 * drop to the fallback. Bind uses reflection to fill an options type from the same dictionary,
 * through its widest constructor or its settable properties. SupportedProviderTypes asks the
 * plugin manager again on every read, so it reflects plugins installed later.
 */
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TelreLia.Core.Ai;
using TelreLia.Core.Commands;
using TelreLia.Core.Decks;
using TelreLia.Core.Endpoints;
using TelreLia.Core.Intercom;
using TelreLia.Core.Timecode;
using TelreLia.Io.Ai;
using TelreLia.Io.Audio;
using TelreLia.Io.Audio.Abstractions;
using TelreLia.Io.Audio.Aes67;
using TelreLia.Io.Audio.CloudSfx;
using TelreLia.Io.Audio.Smpte2110;
using TelreLia.Io.Audio.Sonos;
using TelreLia.Io.Dmx;
using TelreLia.Io.Intercom;
using TelreLia.Io.Media;
using TelreLia.Io.Media.Capture;
using TelreLia.Io.Media.Ingest;
using TelreLia.Io.Media.Senders;
using TelreLia.Io.Network;
using TelreLia.Io.Resolume;
using TelreLia.Io.Storage;
using TelreLia.Io.Surfaces;
using TelreLia.Io.Timecode;
using TelreLia.Plugins;

namespace TelreLia.Io;

/// <summary>
/// Builds endpoints from stored configs: one case per built-in provider type, and
/// <c>plugin:{id}[:{endpoint}]</c> through the installed plugins' providers. A config's properties
/// carry the endpoint's settings under the keys of the endpoint's own Config (or, where it keeps
/// none, its constructor's parameter names), matched regardless of case; services come from the
/// container.
/// </summary>
public sealed class EndpointFactory : IEndpointFactory
{
    /// <summary>The provider types built in, in catalog order.</summary>
    private static readonly string[] BuiltInProviderTypes =
    [
        "artnet-out", "artnet-in", "sacn-in", "virtual-dmx",
        "ltc-input", "ltc-output",
        "osc-udp", "osc-timecode-output", NetworkStorageEndpoint.ProviderTypeId,
        "resolume-rest",
        "local-audio", "local-audio-input", "aes67", "aes67-in", Smpte2110Endpoint.ProviderTypeName, "sonos", "freesound",
        "elevenlabs", "llm", "voice-llm", "mcp-client",
        "streamdeck-usb", "streamdeck-network",
        "interactive-ndi-out", "interactive-omt-out",
        WebRtcServerEndpoint.ProviderTypeName,
        WebRtcIngestEndpoint.NdiProviderType, WebRtcIngestEndpoint.RtspProviderType, WebRtcIngestEndpoint.SrtProviderType,
        WebRtcAudioIngestEndpoint.ProviderTypeName, WebRtcAudioEgressEndpoint.ProviderTypeName,
        WebRtcNdiEgressEndpoint.ProviderTypeName,
    ];

    /// <summary>Chat-completions API used when an llm config names none.</summary>
    private const string DefaultLlmBaseUrl = "https://api.openai.com/v1";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching for the JSON values
    /// found in properties (clip mappings, lists, options objects).
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Services are resolved inside each Create call, not in the constructor, so a provider type
    /// only needs the services its own case asks for.
    /// </summary>
    private readonly IServiceProvider _services;

    public EndpointFactory(IServiceProvider services)
    {
        _services = services;
    }

    /// <summary>The built-in provider types followed by those of the installed plugins.</summary>
    public IReadOnlyList<string> SupportedProviderTypes =>
        BuiltInProviderTypes
            .Concat(Get<PluginManager>().GetProviders().Select(p => p.ProviderType))
            .ToList();

    /// <summary>
    /// Builds a closed endpoint for the config. Throws <see cref="NotSupportedException"/> for a
    /// provider type that is neither built in nor offered by an installed plugin.
    /// </summary>
    public IShowEndpoint Create(EndpointConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        // An ignore-case copy lets "TargetIp" and "targetIp" both match a lookup. Null Properties
        // count as empty, and when keys differ only in case, the later one overwrites the earlier.
        var p = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in config.Properties ?? new Dictionary<string, string>())
            p[key] = value;
        var name = config.Name;

        // Matching is exact and case-sensitive. A type that no case names falls through the switch
        // to the plugin providers below.
        switch (config.ProviderType)
        {
            case "virtual-dmx":
                return new VirtualDmxEndpoint(Int(p, "universe", 0), name, Get<IVirtualDmxStateStore>());
            case "artnet-out":
                return new ArtNetEndpoint(Int(p, "universe", 0), Str(p, "targetIp", "255.255.255.255"), name, Log<ArtNetEndpoint>());
            case "artnet-in":
                return new ArtNetInputEndpoint(Int(p, "universe", 0), Str(p, "bindAddress", "0.0.0.0"), name, Log<ArtNetInputEndpoint>());
            case "sacn-in":
                // The sACN default universe is 1, not 0 as in the Art-Net cases, and multicast is
                // on unless useMulticast parses as false.
                return new SacnInputEndpoint(Int(p, "universe", 1), Bool(p, "useMulticast", true), Str(p, "bindAddress", "0.0.0.0"),
                    name, Log<SacnInputEndpoint>());

            case "ltc-input":
                return new LtcInputEndpoint(Int(p, "deviceIndex", -1), name, Log<LtcInputEndpoint>());
            case "ltc-output":
                return new LtcOutputEndpoint(Int(p, "deviceIndex", -1), name, Log<LtcOutputEndpoint>());

            case "osc-udp":
                // OptList yields null, not an empty array, when enabledModules is missing or
                // blank. A failed bind does not throw unless throwOnBindFailure is "true".
                return new OscEndpoint(Int(p, "port", 0), Get<ICommandBus>(), Log<OscEndpoint>(), name,
                    Str(p, "bindAddress", "0.0.0.0"), OptList(p, "enabledModules"), Bool(p, "throwOnBindFailure", false),
                    Get<IEndpointMessageLog>());
            case "osc-timecode-output":
                return new OscTimecodeOutputEndpoint(Get<TimecodeSlotManager>(), IPEndPoint.Parse(Str(p, "target")),
                    Log<OscTimecodeOutputEndpoint>());
            case NetworkStorageEndpoint.ProviderTypeId:
                return new NetworkStorageEndpoint(name, Str(p, "host"), Str(p, "share"), Str(p, "path"),
                    OptStr(p, "username"), OptStr(p, "password"), Get<SmbMountService>(), Get<INetworkStorageRegistry>(),
                    Log<NetworkStorageEndpoint>());

            case "resolume-rest":
                // Defaults: REST port 8080, slot 1, 0 ms offset, 100 ms drift tolerance and 100 ms
                // trusted round trip. A clipMappings value that is not valid JSON makes OptJson
                // throw JsonException.
                return new ResolumeRestEndpoint(Get<TimecodeSlotManager>(), Get<IResolumeRestClient>(),
                    Str(p, "host"), Int(p, "restPort", 8080), Int(p, "watchSlotNumber", 1),
                    Int(p, "globalOffsetMs", 0), Int(p, "driftToleranceMs", 100), Int(p, "maxTrustedRttMs", 100),
                    OptJson<List<ClipMapping>>(p, "clipMappings"), name, Log<ResolumeRestEndpoint>());

            case "local-audio":
                // deviceId stays null when blank, while deviceName falls back to "Default". The
                // defaults are 48000 Hz and 2 channels.
                return new LocalAudioEndpoint(name, Get<IAudioMixerRegistry>(), Str(p, "deviceName", "Default"),
                    OptStr(p, "deviceId"), Int(p, "sampleRate", 48000), Int(p, "channels", 2), Log<LocalAudioEndpoint>(),
                    Get<IConfiguration>());
            case "local-audio-input":
                return new LocalAudioInputEndpoint(name, Str(p, "deviceName", "Default"), Int(p, "channels", 1),
                    Log<LocalAudioInputEndpoint>(), Get<IAudioMixerRegistry>(), Get<IEndpointRegistry>());
            case "aes67":
            {
                // A fresh stream config supplies the fallbacks. Only Id, Name and the multicast
                // address are set here; port, sample rate, channels and packet time keep that
                // type's own defaults.
                var defaults = Aes67Defaults(config);
                return new Aes67Endpoint(name, Get<AudioEngine>(), Str(p, "multicastGroup", defaults.MulticastAddress),
                    Int(p, "port", defaults.Port), Int(p, "sampleRate", defaults.SampleRate), Int(p, "channels", defaults.Channels),
                    Double(p, "packetTimeMs", defaults.PacketTimeMs), Log<Aes67Endpoint>());
            }
            case "aes67-in":
            {
                var defaults = Aes67Defaults(config);
                return new Aes67InputEndpoint(name, Str(p, "multicastGroup", defaults.MulticastAddress),
                    Int(p, "port", defaults.Port), Int(p, "sampleRate", defaults.SampleRate), Int(p, "channels", defaults.Channels),
                    Log<Aes67InputEndpoint>());
            }
            case Smpte2110Endpoint.ProviderTypeName:
                // Smpte2110 options come wholly from Bind, so each option takes its value from the
                // property of the same name.
                return new Smpte2110Endpoint(name, Get<AudioEngine>(), Bind<Smpte2110EndpointOptions>(p), Log<Smpte2110Endpoint>(),
                    Get<IAudioMixerRegistry>());
            case "sonos":
                // GetService gives null when no mDNS discovery service is registered. Every other
                // service here is required and throws when missing.
                return new SonosEndpoint(Str(p, "speakerId"), Str(p, "ipAddress"), name, Get<NetworkSpeakerService>(),
                    Get<SonosSinkService>(), Log<SonosEndpoint>(), _services.GetService<MdnsDiscoveryService>());
            case "freesound":
                // The API URL is set after construction, falling back to the endpoint's
                // DefaultApiUrl.
                return new FreesoundEndpoint(name, Str(p, "apiKey"), Log<FreesoundEndpoint>())
                {
                    ApiUrl = Str(p, "apiUrl", FreesoundEndpoint.DefaultApiUrl),
                };

            case "elevenlabs":
                return new ElevenLabsEndpoint(name, Str(p, "apiKey"), Log<ElevenLabsEndpoint>(), OptStr(p, "baseUrl"));
            case "llm":
            {
                // After binding, a blank BaseUrl is replaced by the built-in default through a
                // with-copy, so an empty string never reaches the endpoint.
                var options = Bind<LlmEndpointOptions>(p);
                if (string.IsNullOrWhiteSpace(options.BaseUrl))
                    options = options with { BaseUrl = DefaultLlmBaseUrl };
                return new LlmEndpoint(name, options, Get<AiSessionManager>(), Get<IAiEventBus>(), Get<IToolCatalog>(),
                    Get<IToolInvoker>(), Log<LlmEndpoint>(), Get<IEndpointMessageLog>());
            }
            case "voice-llm":
                // Spatial routing and the spatial service are optional: GetService gives null for
                // each one that is not registered.
                return new VoiceLlmEndpoint(name, Bind<VoiceLlmEndpointOptions>(p), Get<AiSessionManager>(), Get<IAiEventBus>(),
                    Get<IToolCatalog>(), Get<IToolInvoker>(), Get<AudioEngine>(), Get<IEndpointRegistry>(), Log<VoiceLlmEndpoint>(),
                    _services.GetService<SpatialAudioRouter>(), _services.GetService<ISpatialService>(), Get<IEndpointMessageLog>());
            case "mcp-client":
                return new McpClientEndpoint(name, Bind<McpClientEndpointOptions>(p), Log<McpClientEndpoint>());

            case "streamdeck-usb":
            case "streamdeck-network":
                // Both Stream Deck variants share one endpoint class. It gets the provider type
                // and the whole property dictionary and reads its own keys from them.
                return new StreamDeckSurfaceEndpoint(name, config.ProviderType, p, Get<IDeckSurfaceHost>(),
                    Log<StreamDeckSurfaceEndpoint>());

            case "interactive-ndi-out":
                // The capture browser points at the web console's port. Width and height default
                // to 1920×1080 for both the browser and the output, at 30 frames per second.
                return new InteractiveNdiOutEndpoint(name, Str(p, "systemId"), Str(p, "surfaceId"), Str(p, "sourceName"),
                    Int(p, "browserWidth", 1920), Int(p, "browserHeight", 1080), Int(p, "outputWidth", 1920),
                    Int(p, "outputHeight", 1080), Int(p, "frameRate", 30), Get<ServerPortInfo>().WebConsolePort,
                    Bool(p, "diagnostics", false), Get<IInteractiveCaptureTargetResolver>(), Get<ChromiumBinaryProvider>(),
                    Get<NdiBinaryProvider>(), Log<InteractiveNdiOutEndpoint>());
            case "interactive-omt-out":
                return new InteractiveOmtOutEndpoint(name, Str(p, "systemId"), Str(p, "surfaceId"), Str(p, "sourceName"),
                    Int(p, "browserWidth", 1920), Int(p, "browserHeight", 1080), Int(p, "outputWidth", 1920),
                    Int(p, "outputHeight", 1080), Int(p, "frameRate", 30), Get<ServerPortInfo>().WebConsolePort,
                    Bool(p, "diagnostics", false), Get<IInteractiveCaptureTargetResolver>(), Get<ChromiumBinaryProvider>(),
                    Get<OmtBinaryProvider>(), Log<InteractiveOmtOutEndpoint>());

            case WebRtcServerEndpoint.ProviderTypeName:
            {
                // The intercom's default settings supply the port fallbacks. Only the config with
                // the default WebRTC endpoint id receives the server manager and the credentials
                // factory; any other gets nulls for both.
                var defaults = new IntercomSettings();
                // The intercom's default server fronts the shared sidecar instead of running its own.
                var shared = config.Id == IntercomService.DefaultWebRtcEndpointId;
                return new WebRtcServerEndpoint(name, Get<WebRtcServerContext>().DataDirFor(config.Id),
                    Int(p, "httpPort", defaults.LiveKitPort), Int(p, "rtcPortStart", defaults.RtcPortStart),
                    Int(p, "rtcPortEnd", defaults.RtcPortEnd), NodeOf(config, p), Get<ILoggerFactory>(),
                    shared ? Get<LiveKitServerManager>() : null, shared ? Get<Func<LiveKitCredentials>>() : null);
            }
            case WebRtcIngestEndpoint.NdiProviderType:
            case WebRtcIngestEndpoint.RtspProviderType:
            case WebRtcIngestEndpoint.SrtProviderType:
                // The kind is the provider type with its first "webrtc-ingest-".Length characters
                // removed, so a type of the form webrtc-ingest-X passes X. A missing node becomes
                // "" here, and latencyMs stays null when it is not given.
                return new WebRtcIngestEndpoint(name, config.ProviderType, config.ProviderType["webrtc-ingest-".Length..],
                    Str(p, "ndiSource"), OptStr(p, "url"), SourceRoomOf(config, p), ServerIdOf(p), NodeOf(config, p) ?? "",
                    Get<IEndpointRegistry>(), Get<NdiBinaryProvider>(), Get<NdiDiscovery>(), Get<FfmpegBinaryProvider>(),
                    Get<ILoggerFactory>(), Get<WebRtcSidecarLease>(), Bool(p, "listen", false), OptStr(p, "passphrase"),
                    OptInt(p, "latencyMs"));
            case WebRtcAudioIngestEndpoint.ProviderTypeName:
                // Here NodeOf can pass null, while the egress cases below turn it into "".
                // startChannel defaults to 1 for ingest and 0 for egress.
                return new WebRtcAudioIngestEndpoint(name, OptStr(p, "deviceName"), Int(p, "channels", 1), SourceRoomOf(config, p),
                    ServerIdOf(p), NodeOf(config, p), OptStr(p, "audioEndpointId"), Get<IEndpointRegistry>(), Get<ILoggerFactory>(),
                    Get<WebRtcSidecarLease>(), Int(p, "startChannel", 1));
            case WebRtcAudioEgressEndpoint.ProviderTypeName:
                return new WebRtcAudioEgressEndpoint(name, Str(p, "roomName"), ServerIdOf(p), Str(p, "audioEndpointId"),
                    NodeOf(config, p) ?? "", Get<IEndpointRegistry>(), Get<ILoggerFactory>(), Get<WebRtcSidecarLease>(),
                    Int(p, "startChannel", 0), Int(p, "channelCount", 0));
            case WebRtcNdiEgressEndpoint.ProviderTypeName:
                // The NDI binary provider is optional here, unlike the ingest case, so its absence
                // gives null instead of an exception.
                return new WebRtcNdiEgressEndpoint(name, Str(p, "ndiName"), Str(p, "roomName"), ServerIdOf(p), NodeOf(config, p) ?? "",
                    Str(p, "contributorSessionId"), Get<IEndpointRegistry>(), _services.GetService<NdiBinaryProvider>(),
                    Get<ILoggerFactory>(), Get<WebRtcSidecarLease>(), Bool(p, "keyed", false), OptStr(p, "lostSource"),
                    OptStr(p, "frameFit"), OptStr(p, "frameAnchor"));
        }

        // Reached for every type no case above matched, including each "plugin:" type.
        return CreatePluginEndpoint(config, p);
    }

    /// <summary>Creates a plugin instance through the provider of the config's plugin type.</summary>
    private IShowEndpoint CreatePluginEndpoint(EndpointConfig config, Dictionary<string, string> properties)
    {
        // Only a "plugin:" type is searched for. The first provider whose type is an exact ordinal
        // match wins, and any other unmatched type gives NotSupportedException.
        var provider = config.ProviderType.StartsWith("plugin:", StringComparison.Ordinal)
            ? Get<PluginManager>().GetProviders()
                .FirstOrDefault(p => string.Equals(p.ProviderType, config.ProviderType, StringComparison.Ordinal))
            : null;
        if (provider is null)
            throw new NotSupportedException($"Unsupported endpoint provider type '{config.ProviderType}'.");
        // The values are boxed as objects, and the new dictionary keeps the ignore-case comparer
        // for the provider.
        var values = properties.ToDictionary(kv => kv.Key, kv => (object)kv.Value, StringComparer.OrdinalIgnoreCase);
        // Create blocks on the provider's async creation. GetResult throws the task's original
        // exception, not an AggregateException.
        return provider.CreateAsync(config.Name, values).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Each call builds a new config, so the AES67 cases never share or change one instance.
    /// </summary>
    private static Aes67StreamConfig Aes67Defaults(EndpointConfig config) =>
        new() { Id = config.Id, Name = config.Name, MulticastAddress = "239.69.83.67" };

    /// <summary>The node the config is assigned to, else its assignedNodeId property; null for none.</summary>
    private static string? NodeOf(EndpointConfig config, Dictionary<string, string> p) =>
        string.IsNullOrWhiteSpace(config.AssignedNodeId) ? OptStr(p, "assignedNodeId") : config.AssignedNodeId;

    /// <summary>The WebRTC server the config names, else the intercom's active one.</summary>
    private string ServerIdOf(Dictionary<string, string> p) =>
        OptStr(p, "webrtcServerId")
        ?? Get<IntercomService>().ResolveActiveWebRtcServer()?.Id
        ?? IntercomService.DefaultWebRtcEndpointId;

    /// <summary>The room the config names, else the source room the intercom derives from its id.</summary>
    private string SourceRoomOf(EndpointConfig config, Dictionary<string, string> p) =>
        OptStr(p, "roomName")
        ?? IntercomRoomNames.Source(Get<IntercomService>().TenantId, WebRtcContributorService.SanitizeId(config.Id));

    /// <summary>
    /// GetRequiredService throws InvalidOperationException when T is not registered, which makes
    /// Create fail for that provider type.
    /// </summary>
    private T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    private ILogger<T> Log<T>() => _services.GetRequiredService<ILogger<T>>();

    private static string Str(Dictionary<string, string> p, string key, string fallback = "") =>
        OptStr(p, key) ?? fallback;

    private static string? OptStr(Dictionary<string, string> p, string key) =>
        p.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;

    private static int Int(Dictionary<string, string> p, string key, int fallback) =>
        OptInt(p, key) ?? fallback;

    /// <summary>
    /// Parsing uses the invariant culture and integer style: "-3" parses, while "1.5", "" and a
    /// value beyond the int range all give null.
    /// </summary>
    private static int? OptInt(Dictionary<string, string> p, string key) =>
        int.TryParse(OptStr(p, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;

    private static double Double(Dictionary<string, string> p, string key, double fallback) =>
        double.TryParse(OptStr(p, key), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;

    /// <summary>
    /// bool.TryParse ignores case, so "True" and "false" parse. "1" and "yes" fail and give the
    /// fallback.
    /// </summary>
    private static bool Bool(Dictionary<string, string> p, string key, bool fallback) =>
        bool.TryParse(OptStr(p, key), out var value) ? value : fallback;

    /// <summary>A JSON array or a comma-separated list; null when the key is missing or blank.</summary>
    private static string[]? OptList(Dictionary<string, string> p, string key)
    {
        var raw = OptStr(p, key);
        if (raw is null)
            return null;
        // A leading '[' selects JSON, so ["a","b"] must be valid JSON or the call throws.
        // Otherwise "a, b,,c" splits into ["a","b","c"].
        if (raw.StartsWith('['))
            return JsonSerializer.Deserialize<string[]>(raw, Json) ?? [];
        return raw.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    }

    private static T? OptJson<T>(Dictionary<string, string> p, string key) where T : class
    {
        var raw = OptStr(p, key);
        // A missing or blank key gives null. Any other value must be valid JSON for T or
        // JsonException propagates.
        return raw is null ? null : JsonSerializer.Deserialize<T>(raw, Json);
    }

    /// <summary>
    /// Binds an options type from the properties: a record through its widest constructor (each
    /// parameter from the property of its name, else its default), a class through its settable
    /// properties.
    /// </summary>
    private static T Bind<T>(Dictionary<string, string> p) where T : class
    {
        var type = typeof(T);
        // The constructor with the most parameters is chosen, which for a positional record is its
        // primary constructor. First throws when T has no public constructor.
        var ctor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
        var parameters = ctor.GetParameters();
        // No parameters means a class built by its default constructor. Each public settable
        // property is then looked up by its own name, ignoring case.
        if (parameters.Length == 0)
        {
            var instance = (T)ctor.Invoke(null);
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.CanWrite && OptStr(p, property.Name) is { } raw)
                    property.SetValue(instance, Convert(raw, property.PropertyType));
            }
            return instance;
        }

        // Each parameter is looked up by its name. A missing one takes its declared default, or
        // else the Empty value for its type.
        var args = parameters
            .Select(parameter => OptStr(p, parameter.Name!) is { } raw
                ? Convert(raw, parameter.ParameterType)
                : parameter.HasDefaultValue ? parameter.DefaultValue : Empty(parameter.ParameterType))
            .ToArray();
        return (T)ctor.Invoke(args);
    }

    /// <summary>Value for a missing constructor parameter that has no default.</summary>
    private static object? Empty(Type type)
    {
        // Missing values get usable empties: "" for strings, empty arrays and dictionaries, and
        // ToolPolicy.None. Other value types get their zero value and other reference types get
        // null.
        if (type == typeof(string)) return "";
        if (type == typeof(ToolPolicy)) return ToolPolicy.None;
        if (type == typeof(string[])) return Array.Empty<string>();
        if (type == typeof(IReadOnlyDictionary<string, string>)) return new Dictionary<string, string>();
        return type.IsValueType ? Activator.CreateInstance(type) : null;
    }

    /// <summary>Converts one property value to the type an option takes.</summary>
    private static object? Convert(string raw, Type type)
    {
        // Nullable targets are unwrapped, so an int? parameter parses like an int.
        var target = Nullable.GetUnderlyingType(type) ?? type;
        if (target == typeof(string)) return raw;
        if (target == typeof(ToolPolicy)) return ToolPolicy.Parse(raw);
        // Unlike the Bool helper, bool.Parse throws on an invalid value such as "yes" instead of
        // falling back.
        if (target == typeof(bool)) return bool.Parse(raw);
        // Enum names match regardless of case, and Enum.Parse also accepts numeric strings.
        if (target.IsEnum) return Enum.Parse(target, raw, ignoreCase: true);
        if (target == typeof(string[]))
            return raw.StartsWith('[')
                ? JsonSerializer.Deserialize<string[]>(raw, Json)
                : raw.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // ChangeType uses the invariant culture: "0.7" becomes 0.7 for a double, but throws
        // FormatException for an int.
        if (target.IsPrimitive || target == typeof(decimal))
            return System.Convert.ChangeType(raw, target, CultureInfo.InvariantCulture);
        if (target == typeof(IReadOnlyDictionary<string, string>))
            return JsonSerializer.Deserialize<Dictionary<string, string>>(raw, Json);
        // Any other type must be written as JSON in the property value.
        return JsonSerializer.Deserialize(raw, target, Json);
    }
}
