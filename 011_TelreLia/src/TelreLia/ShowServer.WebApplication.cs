/*
 * Builds the ASP.NET Core host for the show server without starting it. It first creates the
 * builder, pushes overrides into configuration and the process environment, and adds the runtime
 * HTTPS configuration source. It then resolves and migrates the active show's data directory, and
 * registers the storage, audio, DMX, deck, scheduling, intercom, media, plugin, scripting, cluster
 * and cloud-tunnel services against it. After Build it links a few singletons to each other, loads
 * module and system commands into the shared command registry, and adds the internal timecode and
 * OSC endpoints. Last come the middleware, routes, hubs and fallback, and the service events are
 * wired to the cloud tunnel and the SignalR notifier before the app is returned.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using TelreLia.Api.Endpoints;
using TelreLia.Api.Hubs;
using TelreLia.Core.Audio;
using TelreLia.Io.Audio.Sonos;
using TelreLia.Core.Dmx;
using TelreLia.Io.Dmx;
using TelreLia.Core.Endpoints;
using TelreLia.Io;
using TelreLia.Core.Commands;
using TelreLia.Core.BrowserSensors;
using TelreLia.Api;
using TelreLia.Api.Auth;
using TelreLia.Api.Middleware;
using TelreLia.Api.Modules;
using TelreLia.Api.Mcp;
using TelreLia.Io.Ai;
using TelreLia.Io.Intercom;
using TelreLia.Io.Media;
using TelreLia.Io.Media.Capture;
using TelreLia.Io.Media.Ingest;
using TelreLia.Io.Media.Senders;
using TelreLia.Io.Media.Vision;
using TelreLia.Io.Network;
using TelreLia.Io.Audio.Smpte2110;
using TelreLia.Io.Timecode;
using TelreLia.Core.Modules;
using TelreLia.Core.Ai;
using TelreLia.Core.Storage;
using TelreLia.Core.Intercom;
using TelreLia.Core.Media;
using TelreLia.Core.Timecode;
using TelreLia.Cluster;
using TelreLia.Cluster.Transport;
using TelreLia.Core.Cluster;
using TelreLia.Core.Decks;
using TelreLia.Core.Scheduling;
using TelreLia.Core.Settings;
using TelreLia.Core.Spatial;
using TelreLia.Api.ShowLifecycle;
using TelreLia.Io.Storage;
using TelreLia.Iam;
using TelreLia.Io.Audio;
using TelreLia.Io.Audio.Mixing;
using TelreLia.Io.Audio.Services;
using TelreLia.Io.Audio.CloudSfx;
using TelreLia.Io.Resolume;
using TelreLia.Api.Scripting;
using TelreLia.Plugins;
using TelreLia.Https;
using TelreLia.Core.ScriptData;
using TelreLia.Api.ScriptData;
using TelreLia.Scripting;
using TelreLia.Services.Cloud.Client;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Threading;

namespace TelreLia;

/// <summary>
/// Builds the full host: HTTP on WebConsolePort, all modules wired, endpoints configured.
/// </summary>
public sealed partial class ShowServer : IAsyncDisposable
{
    /// <summary>
    /// Builds the host without starting it.
    /// </summary>
    private static WebApplication BuildWebApplication(ShowServerConfiguration config, string[] args)
    {
        // TraceStartup labels run between the steps of the whole method, so each pair of labels
        // brackets one step of the build sequence, from builder creation to the final return.
        TraceStartup("ShowServer.BuildWebApplication");
        // When an environment name or content root is given, both go through
        // WebApplicationOptions, because the builder's environment and content root are fixed at
        // creation.
        var builder = string.IsNullOrWhiteSpace(config.EnvironmentName) && string.IsNullOrWhiteSpace(config.ContentRoot)
            ? WebApplication.CreateBuilder(args)
            : WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args,
                EnvironmentName = config.EnvironmentName,
                ContentRootPath = config.ContentRoot,
            });

        // Each override is written through the configuration indexer after the builder has loaded
        // its default sources, so reading that key later returns the override instead of any
        // appsettings, environment or command-line value.
        foreach (var configurationOverride in config.ConfigurationOverrides)
        {
            // The key is used exactly as given, so nested settings need the colon-separated form,
            // for example "TelreLia:AudioEngine:DisablePortAudio".
            builder.Configuration[configurationOverride.Key] = configurationOverride.Value;
        }

        // Only a true flag writes the setting; a false flag leaves whatever the configuration
        // sources already supply.
        if (config.DisablePortAudio)
        {
            // The flag is written into configuration rather than passed directly, so
            // AudioEngineOptions.FromConfiguration reads it from the same place as a user-supplied setting.
            builder.Configuration["TelreLia:AudioEngine:DisablePortAudio"] = "true";
        }

        // When OscPort is null, nothing is written, and a value already present in the process
        // environment stays in effect for the OSC endpoint.
        if (config.OscPort is { } configuredOscPort)
        {
            // The port travels through the process environment because the OSC endpoint
            // registration further down reads it back from EVLAVEL_OSC_PORT; this also affects
            // anything else in the process that reads that variable.
            Environment.SetEnvironmentVariable("EVLAVEL_OSC_PORT", configuredOscPort.ToString());
        }

        TraceStartup("after CreateBuilder");

        // UseWindowsService only changes the host's lifetime and logging when the process really
        // runs as a Windows service; this flag lets callers leave it out entirely.
        if (!config.DisableWindowsServiceIntegration)
        {
            builder.Host.UseWindowsService();
        }

        // The runtime HTTPS source is added to the configuration provider chain before
        // Kestrel is configured, so its certificate settings are read at host startup.
        var runtimeHttpsConfig = new TelreLia.Https.RuntimeHttpsConfig();
        // The source object is kept in a local because the same instance is also registered in DI
        // and handed to HttpsBindingService below, so all of them refer to one source.
        builder.Configuration.Sources.Add(runtimeHttpsConfig);

        // Kestrel runs ApplyKestrelEndpoints when it resolves its options, which happens after
        // this method has added the runtime HTTPS source to configuration.
        builder.WebHost.ConfigureKestrel(ApplyKestrelEndpoints);

        // BackgroundServiceExceptionBehavior is the default StopHost. Log faulting hosted
        // services instead so one failure cannot tear down the whole local server.
        builder.Services.Configure<HostOptions>(options =>
        {
            options.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.Ignore;
        });

        TraceStartup("before SystemDataDirectory");
        // Resolve the system root once and share it via DI.
        var systemRoot = config.BaseStorageDirectory ?? SystemDataDirectory.ResolveRoot();
        // A configured BaseStorageDirectory takes precedence; only when it is null does
        // ResolveRoot pick the root. The resulting SystemDataDirectory holds data shared across
        // shows, such as secrets, plugins and caches.
        var systemDir = new SystemDataDirectory(systemRoot);
        builder.Services.AddSingleton(systemDir);
        // The resolved root is written into the trace label, so the trace shows which directory
        // the server actually used.
        TraceStartup($"after SystemDataDirectory (root={systemDir.Root})");

        // Migration, validation and path lookup all run before any data-directory service is constructed.
        var showManifests = new ShowManifestStore(systemDir);
        TraceStartup("before EnsureMigratedAndReady");
        // Returns the id of the show to open. Every repository factory below captures the dataDir
        // built from this id, so this host instance works on that single show's data.
        var activeShowId = showManifests.EnsureMigratedAndReady();
        TraceStartup("after EnsureMigratedAndReady");
        // dataDir is both registered in DI and captured directly by the factory lambdas that
        // follow; both paths lead to the same instance.
        var dataDir = new ShowDataDirectory(showManifests.GetShowRoot(activeShowId));
        builder.Services.AddSingleton(dataDir);
        builder.Services.AddSingleton(showManifests);
        builder.Services.AddSingleton<TelreLia.Api.ShowLifecycle.ShowLifecycleService>();
        builder.Services.AddSingleton<TelreLia.Api.ShowLifecycle.ShowPackageService>();
        builder.Services.AddSingleton<TelreLia.Io.Storage.SmbMountService>();
        builder.Services.AddSingleton<TelreLia.Io.Storage.INetworkStorageRegistry, TelreLia.Io.Storage.NetworkStorageRegistry>();
        builder.Services.AddSingleton<TelreLia.Plugins.MediaFolderResolver>();
        builder.Services.AddSingleton<TelreLia.Plugins.HeicJpegCache>();
        builder.Services.AddSingleton<TelreLia.Plugins.MovMp4Cache>();
        // Persistent repositories backed by the show database
        builder.Services.AddSingleton<IRepository<TelreLia.Io.Audio.Models.AudioFile>>(
            _ => new LiteDbRepository<TelreLia.Io.Audio.Models.AudioFile>(dataDir));
        // CategoryStore gets the raw show directory path rather than a subfolder, unlike the
        // library and backup services, which use the "audio" folder.
        builder.Services.AddSingleton<TelreLia.Io.Audio.Services.CategoryStore>(
            _ => new TelreLia.Io.Audio.Services.CategoryStore(dataDir.Directory));
        // Analysis data goes under the system directory while the audio library itself lives in
        // the show directory, so the two are stored in different roots.
        builder.Services.AddSingleton<TelreLia.Io.Audio.Services.IAudioAnalysisService>(
            sp => new TelreLia.Io.Audio.Services.AudioAnalysisService(
                sp.GetRequiredService<IRepository<TelreLia.Io.Audio.Models.AudioFile>>(),
                systemDir.For("audio-analysis")));
        // The hosted-service registration resolves the interface singleton and casts it back to
        // AudioAnalysisService, so the background worker and interface consumers share one object;
        // the cast throws if the interface registration is changed to another type.
        builder.Services.AddHostedService<TelreLia.Io.Audio.Services.AudioAnalysisService>(
            sp => (TelreLia.Io.Audio.Services.AudioAnalysisService)
                  sp.GetRequiredService<TelreLia.Io.Audio.Services.IAudioAnalysisService>());
        // LibraryService and BackupService both work on the show's "audio" folder with the same
        // repository and CategoryStore, so library edits and backups see the same records.
        builder.Services.AddSingleton<TelreLia.Io.Audio.Services.ILibraryService>(
            sp => new TelreLia.Io.Audio.Services.LibraryService(
                sp.GetRequiredService<IRepository<TelreLia.Io.Audio.Models.AudioFile>>(),
                sp.GetRequiredService<TelreLia.Io.Audio.Services.CategoryStore>(),
                sp.GetRequiredService<TelreLia.Io.Audio.Services.IAudioAnalysisService>(),
                dataDir.For("audio")));
        builder.Services.AddSingleton<TelreLia.Io.Audio.Services.BackupService>(
            sp => new TelreLia.Io.Audio.Services.BackupService(
                sp.GetRequiredService<IRepository<TelreLia.Io.Audio.Models.AudioFile>>(),
                sp.GetRequiredService<TelreLia.Io.Audio.Services.CategoryStore>(),
                dataDir.For("audio")));
        // Options are read from IConfiguration when first resolved, so they include command-line
        // overrides and the DisablePortAudio flag written into configuration above.
        builder.Services.AddSingleton(sp => TelreLia.Io.Audio.AudioEngineOptions.FromConfiguration(
            sp.GetRequiredService<IConfiguration>()));
        builder.Services.AddSingleton<TelreLia.Io.Audio.AudioEngine>();
        // The hosted registration returns the existing AudioEngine singleton instead of letting
        // AddHostedService build a second engine; the same pattern is used for every
        // "AddHostedService(sp => sp.GetRequiredService<...>())" line below.
        builder.Services.AddHostedService<TelreLia.Io.Audio.AudioEngine>(
            sp => sp.GetRequiredService<TelreLia.Io.Audio.AudioEngine>());
        builder.Services.AddSingleton<TelreLia.Io.Audio.SpatialAudioRouter>();
        // ISpatialService is registered further down; order within the collection doesn't matter
        // because nothing is resolved until after Build.
        builder.Services.AddSingleton<TelreLia.Io.Audio.Services.IPlayerService>(sp =>
            new TelreLia.Io.Audio.Services.PlayerService(
                sp.GetRequiredService<IServiceScopeFactory>(),
                sp.GetRequiredService<TelreLia.Io.Audio.AudioEngine>(),
                sp.GetRequiredService<TelreLia.Io.Audio.ISpatialService>(),
                sp.GetRequiredService<TelreLia.Io.Audio.SpatialAudioRouter>()));
        // The SFX generation cache sits under the system root, so cached generations are shared by
        // every show.
        builder.Services.AddSingleton<TelreLia.Io.Audio.CloudSfx.SfxGenerationCache>(sp =>
            new TelreLia.Io.Audio.CloudSfx.SfxGenerationCache(
                systemDir.CreateDirectory("cloud-sfx-cache"),
                sp.GetRequiredService<ILogger<TelreLia.Io.Audio.CloudSfx.SfxGenerationCache>>()));
        builder.Services.AddSingleton<TelreLia.Io.Audio.CloudSfx.SfxPreviewService>(sp =>
            new TelreLia.Io.Audio.CloudSfx.SfxPreviewService(
                sp.GetRequiredService<TelreLia.Io.Audio.Services.IPlayerService>()));
        // TimecodeSlotManager is registered here; its TimecodeUpdated event is later hooked to the
        // SignalR notifier.
        builder.Services.AddSingleton<TimecodeSlotManager>();
        builder.Services.AddSingleton<IRepository<TimecodeSlot>>(
            _ => new LiteDbRepository<TimecodeSlot>(dataDir));
        builder.Services.AddSingleton<DmxHub>();
        builder.Services.AddSingleton<SequenceRunner>();
        builder.Services.AddSingleton<IRepository<DmxScene>>(
            _ => new LiteDbRepository<DmxScene>(dataDir));
        builder.Services.AddSingleton<DmxSceneStore>();
        builder.Services.AddSingleton<IRepository<TelreLia.Core.Dmx.Flow.DmxFlowGraph>>(
            _ => new LiteDbRepository<TelreLia.Core.Dmx.Flow.DmxFlowGraph>(dataDir));
        builder.Services.AddSingleton<TelreLia.Core.Dmx.Flow.IDmxFlowOscSender, TelreLia.Api.DmxFlowOscSender>();
        builder.Services.AddSingleton<TelreLia.Core.Dmx.Flow.IDmxFlowAudioVolumeController, TelreLia.Api.DmxFlowAudioVolumeController>();
        builder.Services.AddSingleton<TelreLia.Core.Dmx.Flow.IDmxFlowCartwallController, TelreLia.Api.DmxFlowCartwallController>();
        // DmxFlowEngine takes its collaborators through settable properties, set in the object
        // initializer as soon as it is constructed. IBrowserSensorReader resolves to the
        // BrowserSensorService singleton registered further down.
        builder.Services.AddSingleton<TelreLia.Core.Dmx.Flow.DmxFlowEngine>(sp => new TelreLia.Core.Dmx.Flow.DmxFlowEngine(
            sp.GetRequiredService<ILogger<TelreLia.Core.Dmx.Flow.DmxFlowEngine>>())
        {
            Repository = sp.GetRequiredService<IRepository<TelreLia.Core.Dmx.Flow.DmxFlowGraph>>(),
            OscSender = sp.GetRequiredService<TelreLia.Core.Dmx.Flow.IDmxFlowOscSender>(),
            AudioVolumeController = sp.GetRequiredService<TelreLia.Core.Dmx.Flow.IDmxFlowAudioVolumeController>(),
            CartwallController = sp.GetRequiredService<TelreLia.Core.Dmx.Flow.IDmxFlowCartwallController>(),
            BrowserSensors = sp.GetRequiredService<IBrowserSensorReader>(),
        });
        builder.Services.AddSingleton<IRepository<Sequence>>(
            _ => new LiteDbRepository<Sequence>(dataDir));
        builder.Services.AddSingleton<SequenceStore>();
        builder.Services.AddSingleton<IRepository<CartwallPage>>(
            _ => new LiteDbRepository<CartwallPage>(dataDir));
        builder.Services.AddSingleton<CartwallStore>();
        builder.Services.AddSingleton<IRepository<Playlist>>(
            _ => new LiteDbRepository<Playlist>(dataDir));
        builder.Services.AddSingleton<PlaylistStore>();
        builder.Services.AddSingleton<IRepository<ActionDeck>>(
            _ => new LiteDbRepository<ActionDeck>(dataDir));
        builder.Services.AddSingleton<DeckStore>();
        builder.Services.AddSingleton<IRepository<SwitchableFrame>>(
            _ => new LiteDbRepository<SwitchableFrame>(dataDir));
        builder.Services.AddSingleton<SwitchableFrameStore>();
        // The coordinator is registered as a singleton and again as a hosted service through the
        // same instance.
        builder.Services.AddSingleton<SwitchableFrameCommandCoordinator>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<SwitchableFrameCommandCoordinator>());
        builder.Services.AddSingleton<DeckNavigationService>();
        builder.Services.AddSingleton<DeckTriggerService>();
        builder.Services.AddSingleton<DeckDynamicPageService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<DeckDynamicPageService>());
        // AddHostedService<T>() registers DeckRenderStreamService only as IHostedService, so it
        // can't be resolved by its own type, unlike the services above that go through a separate
        // singleton.
        builder.Services.AddHostedService<DeckRenderStreamService>();
        // Several IDeckPageProvider registrations accumulate; GetServices returns all three in
        // registration order: cartwall, timecode, switchable frame.
        builder.Services.AddSingleton<TelreLia.Core.Decks.IDeckPageProvider,
            TelreLia.Api.DeckPages.CartwallDeckPageProvider>();
        builder.Services.AddSingleton<TelreLia.Core.Decks.IDeckPageProvider,
            TelreLia.Api.DeckPages.TimecodeDeckPageProvider>();
        builder.Services.AddSingleton<TelreLia.Core.Decks.IDeckPageProvider>(
            sp => new TelreLia.Api.DeckPages.SwitchableFrameDeckPageProvider(sp.GetRequiredService<SwitchableFrameStore>()));
        // DeckFeedbackService is built explicitly so it can receive the system "media-processors"
        // folder and the full set of page providers.
        builder.Services.AddSingleton(sp =>
            new TelreLia.Api.DeckFeedbackService(
                sp.GetRequiredService<TelreLia.Core.Decks.DeckStore>(),
                sp.GetRequiredService<ILogger<TelreLia.Api.DeckFeedbackService>>(),
                sp.GetServices<TelreLia.Core.Decks.IDeckPageProvider>(),
                systemDir.For("media-processors"),
                sp.GetRequiredService<IPluginVariableReader>()));
        builder.Services.AddHostedService(sp => sp.GetRequiredService<TelreLia.Api.DeckFeedbackService>());
        builder.Services.AddSingleton<TelreLia.Core.Decks.IDeckSurfaceHost,
            TelreLia.Api.DeckSurfaceHost>();
        // SurfaceLockNotifier is built and started by the host and is not resolvable as its own
        // type.
        builder.Services.AddHostedService<SurfaceLockNotifier>();
        builder.Services.AddSingleton<IRepository<Schedule>>(
            _ => new LiteDbRepository<Schedule>(dataDir));
        builder.Services.AddSingleton<ScheduleStore>();
        builder.Services.AddSingleton<IScheduleActionExecutor, ScheduleActionExecutor>();
        builder.Services.AddSingleton<ScheduleEngine>();
        // The schedule store, executor and engine are plain singletons; SchedulerHostedService is
        // the one the host starts.
        builder.Services.AddHostedService<SchedulerHostedService>();
        builder.Services.AddSingleton<EndpointRegistry>();
        // Both the concrete EndpointRegistry and IEndpointRegistry resolve to one registry;
        // PluginManager and PluginCatalogService below ask for the concrete type.
        builder.Services.AddSingleton<IEndpointRegistry>(sp => sp.GetRequiredService<EndpointRegistry>());
        builder.Services.AddHostedService<TelreLia.Io.Dmx.DmxIoRouter>();
        builder.Services.AddHostedService<TelreLia.Io.Dmx.DmxFlowRouter>();
        builder.Services.AddHostedService<TelreLia.Api.DmxFlowNotifier>();

        // Secrets are kept under the system root, so every show shares one secret store.
        builder.Services.AddSingleton<TelreLia.Core.Secrets.ISecretStore>(sp =>
            new TelreLia.Io.AesSecretStore(systemDir.For("secrets")));
        builder.Services.AddSingleton<TelreLia.Core.Ai.AiSessionManager>();
        builder.Services.AddSingleton<IAiEventBus, AiEventBus>();
        builder.Services.AddSingleton<TelreLia.Api.Ai.AiToolService>();
        // One AiToolService instance serves as both IToolCatalog and IToolInvoker, so the tools
        // listed are the same ones invoked.
        builder.Services.AddSingleton<IToolCatalog>(sp => sp.GetRequiredService<TelreLia.Api.Ai.AiToolService>());
        builder.Services.AddSingleton<IToolInvoker>(sp => sp.GetRequiredService<TelreLia.Api.Ai.AiToolService>());
        builder.Services.AddSingleton<TelreLia.Core.Ai.IAiPromptGateway, TelreLia.Api.Ai.AiPromptGateway>();
        builder.Services.AddSingleton<TelreLia.Core.Ai.IVoiceRouteControl, TelreLia.Api.Ai.VoiceRouteControl>();
        builder.Services.AddSingleton<TelreLia.Io.Ai.McpClientCommandCoordinator>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<TelreLia.Io.Ai.McpClientCommandCoordinator>());
        builder.Services.AddSingleton<TelreLia.Api.Mcp.McpServerService>();

        // Intercom shares one system WebRTC sidecar and one generated local WebRTC credential - resolved once here so services can consume it
        var intercomDataDir = systemDir.For("intercom");
        // Intercom settings, channels, routes and guest invites are stored per show, while
        // credentials and the sidecar data use the shared system "intercom" folder.
        builder.Services.AddSingleton<IRepository<IntercomSettings>>(_ => new LiteDbRepository<IntercomSettings>(dataDir));
        builder.Services.AddSingleton<IRepository<IntercomChannel>>(_ => new LiteDbRepository<IntercomChannel>(dataDir));
        builder.Services.AddSingleton<IRepository<IntercomRoute>>(_ => new LiteDbRepository<IntercomRoute>(dataDir));
        builder.Services.AddSingleton<IRepository<IntercomGuestInvite>>(_ => new LiteDbRepository<IntercomGuestInvite>(dataDir));
        // Holds the credentials once loaded; the closure below captures this variable and its lock
        // object.
        LiveKitCredentials? intercomCredentials = null;
        var intercomCredentialsLock = new object();
        Func<LiveKitCredentials> intercomCredentialsFactory = () =>
        {
            // The lock makes concurrent first calls share one LoadOrCreate result, so two
            // consumers can't each create credentials. After the first call, ??= returns the
            // cached object without touching disk.
            lock (intercomCredentialsLock)
            {
                return intercomCredentials ??= LiveKitCredentials.LoadOrCreate(intercomDataDir);
            }
        };
        // Registering the delegate rather than the credentials lets the token service, room client
        // and IntercomService fetch credentials on first use instead of during DI construction.
        builder.Services.AddSingleton<Func<LiveKitCredentials>>(intercomCredentialsFactory);
        // The WebRTC context is created immediately, during registration, rather than on first
        // resolve.
        builder.Services.AddSingleton(new WebRtcServerContext(systemDir.For("webrtc")));
        builder.Services.AddSingleton(sp => new LiveKitServerManager(
            intercomDataDir,
            sp.GetRequiredService<ILogger<LiveKitServerManager>>()));
        // The token service and room-service client both go through the same delegate, so they
        // always sign with the same credentials.
        builder.Services.AddSingleton(sp => new LiveKitTokenService(sp.GetRequiredService<Func<LiveKitCredentials>>()));
        builder.Services.AddSingleton(sp => new LiveKitRoomServiceClient(sp.GetRequiredService<Func<LiveKitCredentials>>()));
        builder.Services.AddSingleton<WebRtcSidecarLease>();
        builder.Services.AddSingleton<IRepository<WebRtcContributorRecipe>>(
            _ => new LiteDbRepository<WebRtcContributorRecipe>(dataDir));
        builder.Services.AddSingleton<IRepository<WebRtcMix>>(
            _ => new LiteDbRepository<WebRtcMix>(dataDir));
        builder.Services.AddSingleton<IRepository<MediaProcessor>>(
            _ => new LiteDbRepository<MediaProcessor>(dataDir));
        builder.Services.AddSingleton<TelreLia.Api.MediaProcessors.MediaProcessorSnapshotStore>();
        // The snapshot store singleton also serves as IMediaProcessorValueSource, so readers see
        // the values the store holds.
        builder.Services.AddSingleton<TelreLia.Core.Media.IMediaProcessorValueSource>(
            sp => sp.GetRequiredService<TelreLia.Api.MediaProcessors.MediaProcessorSnapshotStore>());
        // The two Func dependencies call GetService each time they are invoked, so the lifecycle
        // and cluster services are resolved only when IntercomService asks for them, and a missing
        // registration gives null instead of an exception.
        builder.Services.AddSingleton(sp => new IntercomService(
            sp.GetRequiredService<Func<LiveKitCredentials>>(),
            sp.GetRequiredService<IRepository<IntercomSettings>>(),
            sp.GetRequiredService<IRepository<IntercomChannel>>(),
            sp.GetRequiredService<IRepository<IntercomRoute>>(),
            sp.GetRequiredService<LiveKitServerManager>(),
            sp.GetRequiredService<LiveKitTokenService>(),
            sp.GetRequiredService<LiveKitRoomServiceClient>(),
            sp.GetRequiredService<ILogger<IntercomService>>(),
            sp.GetRequiredService<IEndpointRegistry>(),
            sp.GetRequiredService<IEndpointConfigStore>(),
            sp.GetRequiredService<Func<IEndpointLifecycleService?>>(),
            sp.GetRequiredService<Func<IClusterService?>>(),
            sidecarLease: sp.GetRequiredService<WebRtcSidecarLease>()));
        // Registered after IntercomService, which is fine because the container resolves these
        // delegates only when IntercomService is first constructed.
        builder.Services.AddSingleton<Func<IEndpointLifecycleService?>>(sp => () => sp.GetService<IEndpointLifecycleService>());
        builder.Services.AddSingleton<Func<IClusterService?>>(sp => () => sp.GetService<IClusterService>());
        builder.Services.AddSingleton<WebRtcContributorService>();
        builder.Services.AddSingleton<IRepository<RemoteBrowserSlot>>(
            _ => new LiteDbRepository<RemoteBrowserSlot>(dataDir));
        builder.Services.AddSingleton<RemoteBrowserSlotService>();
        builder.Services.AddSingleton<RemoteBrowserSlotEventMonitor>();
        builder.Services.AddSingleton<RemoteBrowserSlotEventDispatcher>();
        // The host starts hosted services in registration order, so the event dispatcher starts
        // before the monitor that feeds it.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<RemoteBrowserSlotEventDispatcher>());
        builder.Services.AddHostedService(sp => sp.GetRequiredService<RemoteBrowserSlotEventMonitor>());
        builder.Services.AddSingleton<IntercomLevelMonitor>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<IntercomLevelMonitor>());
        builder.Services.AddSingleton<IntercomRouteRunner>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<IntercomRouteRunner>());
        builder.Services.AddSingleton<IntercomSourceBridgeRunner>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<IntercomSourceBridgeRunner>());
        builder.Services.AddSingleton<IntercomLlmParticipantRunner>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<IntercomLlmParticipantRunner>());
        builder.Services.AddSingleton<AssistantRoomService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<AssistantRoomService>());
        // IntercomModule is resolved after Build to register commands and to relay intercom
        // service events.
        builder.Services.AddSingleton<IntercomModule>();
        // Endpoint configuration is stored as JSON under the system root, not per show;
        // IEndpointConfigStore forwards to this same instance.
        builder.Services.AddSingleton(_ => new JsonEndpointConfigStore(systemDir));
        builder.Services.AddSingleton<IEndpointConfigStore>(sp => sp.GetRequiredService<JsonEndpointConfigStore>());
        // The virtual DMX state store gets the configuration and the system directory, so its
        // state is not tied to a show.
        builder.Services.AddSingleton<IVirtualDmxStateStore>(sp =>
            new VirtualDmxStateStore(sp.GetRequiredService<IConfiguration>(), systemDir));
        builder.Services.AddSingleton<IEndpointFactory, EndpointFactory>();
        builder.Services.AddSingleton<TelreLia.Api.BrowserSensorService>();
        builder.Services.AddSingleton<IBrowserSensorReader>(sp => sp.GetRequiredService<TelreLia.Api.BrowserSensorService>());
        builder.Services.AddSingleton<TelreLia.Io.Media.IInteractiveCaptureTargetResolver,
            TelreLia.Api.InteractiveCaptureTargetResolver>();
        // The binary providers for Chromium, OMT, NDI, ffmpeg and web output are all rooted at the
        // show's data directory, not the system root.
        builder.Services.AddSingleton(
            sp => new ChromiumBinaryProvider(dataDir.Directory, sp.GetRequiredService<ILogger<ChromiumBinaryProvider>>()));
        builder.Services.AddHostedService<ChromiumOrphanCleanupHostedService>();
        builder.Services.AddSingleton(
            sp => new OmtBinaryProvider(dataDir.Directory, sp.GetRequiredService<ILogger<OmtBinaryProvider>>()));
        builder.Services.AddSingleton(
            sp => new NdiBinaryProvider(dataDir.Directory, sp.GetRequiredService<ILogger<NdiBinaryProvider>>()));
        // NdiDiscovery depends on the NDI binary provider, so resolving it also constructs that
        // provider.
        builder.Services.AddSingleton<NdiDiscovery>(sp =>
        {
            return new NdiDiscovery(sp.GetRequiredService<NdiBinaryProvider>(), sp.GetRequiredService<ILogger<NdiDiscovery>>());
        });
        builder.Services.AddSingleton(
            sp => new FfmpegBinaryProvider(dataDir.Directory, sp.GetRequiredService<ILogger<FfmpegBinaryProvider>>()));
        builder.Services.AddSingleton(
            sp => new WebOutBinaryProvider(dataDir.Directory, sp.GetRequiredService<ILogger<WebOutBinaryProvider>>()));
        // One EndpointLifecycleService instance serves as the concrete type, as
        // IEndpointLifecycleService, and as a hosted service.
        builder.Services.AddSingleton<EndpointLifecycleService>();
        builder.Services.AddSingleton<IEndpointLifecycleService>(sp => sp.GetRequiredService<EndpointLifecycleService>());
        builder.Services.AddHostedService(sp => sp.GetRequiredService<EndpointLifecycleService>());
        // The log buffer is also IEndpointMessageLog, which the OSC endpoint writes to.
        builder.Services.AddSingleton<EndpointLogBuffer>();
        builder.Services.AddSingleton<IEndpointMessageLog>(sp => sp.GetRequiredService<EndpointLogBuffer>());
        builder.Services.AddHostedService(sp => sp.GetRequiredService<EndpointLogBuffer>());
        builder.Services.AddSingleton<PluginLogBuffer>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<PluginLogBuffer>());
        builder.Services.AddSingleton<TelreLia.Api.ActivityLogService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<TelreLia.Api.ActivityLogService>());
        builder.Services.AddSingleton<TelreLia.Core.Cluster.IClusterConfigResetHandler,
            ShowClusterConfigResetHandler>();
        // The local cluster endpoint is built from the configured gRPC host and port; AddGrpc and
        // the mapped ClusterCommGrpcService carry the cluster transport.
        builder.Services.AddEvlaVelClustering(options =>
        {
            options.LocalEndpoint = new ClusterEndpoint(
                config.ClusterGrpcHost,
                config.ClusterGrpcPort);
        });
        builder.Services.AddSingleton<TelreLia.Core.Cluster.IClusterDesiredStateEndpointApplier,
            TelreLia.Io.ClusterDesiredStateEndpointApplier>();
        builder.Services.AddSingleton<TelreLia.Core.Cluster.IClusterDesiredStatePublisher,
            TelreLia.Io.ClusterDesiredStatePublisher>();
        builder.Services.AddGrpc();
        builder.Services.AddSingleton<IRepository<ServerSettings>>(
            _ => new LiteDbRepository<ServerSettings>(dataDir));
        builder.Services.AddSingleton<SettingsService>();
        // The on-prem cloud options come from stored server settings together with IConfiguration.
        builder.Services.AddSingleton<IOnPremCloudOptionsSource>(sp =>
            new TelreLia.Services.Cloud.Client.OnPremCloudOptionsSource(
                sp.GetRequiredService<IRepository<ServerSettings>>(),
                sp.GetRequiredService<IConfiguration>(),
                sp.GetRequiredService<ILogger<TelreLia.Services.Cloud.Client.OnPremCloudOptionsSource>>()));
        builder.Configuration["Cloud:LoopbackBaseUrl"] ??= $"http://127.0.0.1:{config.WebConsolePort}";
        builder.Services.AddHttpClient("cloud-tunnel-loopback");
        builder.Services.AddSingleton<CloudTunnelSessionTrust>();
        // CloudTunnelClient is one instance used as a singleton, as a hosted service and as
        // ICloudReconnectable; most events wired after Build broadcast through it.
        builder.Services.AddSingleton<TelreLia.Services.Cloud.Client.CloudTunnelClient>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<TelreLia.Services.Cloud.Client.CloudTunnelClient>());
        // HttpsBindingService collects every ICloudReconnectable through GetServices; at present
        // the tunnel client is the only registration in this method.
        builder.Services.AddSingleton<ICloudReconnectable>(sp => sp.GetRequiredService<TelreLia.Services.Cloud.Client.CloudTunnelClient>());
        builder.Services.AddSingleton<IRepository<MobileSettings>>(
            _ => new LiteDbRepository<MobileSettings>(dataDir));
        builder.Services.AddSingleton<MobileSettingsService>();
        builder.Services.AddSingleton(new ServerPortInfo(config.WebConsolePort));
        builder.Services.AddSingleton<TelreLia.Io.Network.Mdns.MdnsService>();
        builder.Services.AddSingleton<TelreLia.Io.Network.Mdns.IMdnsService>(sp => sp.GetRequiredService<TelreLia.Io.Network.Mdns.MdnsService>());
        builder.Services.AddHostedService(sp => sp.GetRequiredService<TelreLia.Io.Network.Mdns.MdnsService>());
        builder.Services.AddHostedService<MdnsAdvertiseService>();
        // The same RuntimeHttpsConfig object that was added as a configuration source is
        // registered here, so changes made through DI act on the source that configuration reads.
        builder.Services.AddSingleton(runtimeHttpsConfig);
        // builder.Configuration is a ConfigurationManager, which implements IConfigurationRoot, so
        // the cast succeeds; the lambda captures the builder's configuration object, not a
        // snapshot.
        builder.Services.AddSingleton<IHttpsBindingService>(sp => new HttpsBindingService(
            (IConfigurationRoot)builder.Configuration,
            runtimeHttpsConfig,
            sp.GetRequiredService<SystemDataDirectory>(),
            sp.GetServices<ICloudReconnectable>(),
            sp.GetRequiredService<ILogger<HttpsBindingService>>()));
        builder.Services.AddSingleton<IRepository<TelreLia.Core.Iam.UserAccount>>(
            _ => new LiteDbRepository<TelreLia.Core.Iam.UserAccount>(dataDir));
        builder.Services.AddSingleton<TelreLia.Iam.UserStore>();
        builder.Services.AddSingleton<TelreLia.Iam.AuthService>();
        builder.Services.AddSingleton<TelreLia.Iam.DefaultPermissionService>();
        // IPermissionService forwards to the DefaultPermissionService singleton, so both names
        // share state.
        builder.Services.AddSingleton<IPermissionService>(
            sp => sp.GetRequiredService<TelreLia.Iam.DefaultPermissionService>());
        builder.Services.AddSingleton<CommandRegistry>();
        // The concrete CommandRegistry and ICommandRegistry are one object; the modules and system
        // command sets fill it after Build.
        builder.Services.AddSingleton<ICommandRegistry>(sp => sp.GetRequiredService<CommandRegistry>());
        builder.Services.AddSingleton<TelreLia.Core.Commands.CommandBus>();
        builder.Services.AddSingleton<TelreLia.Core.Commands.ICommandBus>(
            sp => sp.GetRequiredService<TelreLia.Core.Commands.CommandBus>());

        // The module singletons are resolved after Build and asked to register their commands;
        // only TimecodeOutputDispatcher and ResolumeCommandCoordinator among these also run as
        // hosted services.
        builder.Services.AddSingleton<DmxModule>();
        builder.Services.AddSingleton<AudioModule>();
        builder.Services.AddSingleton<TimecodeModule>();
        builder.Services.AddSingleton<TimecodeOutputDispatcher>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<TimecodeOutputDispatcher>());
        builder.Services.AddSingleton<ResolumeModule>();
        builder.Services.AddSingleton<ResolumeCommandCoordinator>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<ResolumeCommandCoordinator>());

        // Scripting
        builder.Services.AddSingleton<IRepository<TelreLia.Core.Modules.ScriptDefinition>>(
            _ => new LiteDbRepository<TelreLia.Core.Modules.ScriptDefinition>(dataDir));
        // ScriptStore, LuaScriptHost, ScriptLastRunStore and ScriptTriggerService are resolved
        // after Build and passed to the system and scripting command sets.
        builder.Services.AddSingleton<TelreLia.Api.Endpoints.ScriptStore>();
        builder.Services.AddSingleton<TelreLia.Scripting.ScriptRunTracker>();
        builder.Services.AddSingleton<TelreLia.Scripting.LuaScriptHost>();
        builder.Services.AddSingleton<TelreLia.Scripting.IScriptObjectCatalog,
            TelreLia.Api.Scripting.ScriptObjectCatalog>();
        builder.Services.AddSingleton<TelreLia.Scripting.IScriptCallCatalog,
            TelreLia.Api.Scripting.ScriptCallCatalog>();
        builder.Services.AddSingleton<IRepository<TelreLia.Api.Endpoints.ScriptVersionHistory>>(
            _ => new LiteDbRepository<TelreLia.Api.Endpoints.ScriptVersionHistory>(dataDir));
        builder.Services.AddSingleton<TelreLia.Api.Endpoints.ScriptVersionStore>();
        // The folder store gets the whole show directory rather than a repository.
        builder.Services.AddSingleton<TelreLia.Api.Endpoints.ScriptFolderStore>(
            _ => new TelreLia.Api.Endpoints.ScriptFolderStore(dataDir));
        builder.Services.AddSingleton<IRepository<ScriptDataCollection>>(
            _ => new LiteDbRepository<ScriptDataCollection>(dataDir));
        builder.Services.AddSingleton<IRepository<ScriptDataRecord>>(
            _ => new LiteDbRepository<ScriptDataRecord>(dataDir));
        // IScriptDataStore's Changed event is later forwarded to the cloud tunnel as
        // "scriptDataChanged".
        builder.Services.AddSingleton<TelreLia.Core.ScriptData.IScriptDataStore,
            TelreLia.Api.ScriptData.ScriptDataStore>();
        builder.Services.AddSingleton<TelreLia.Scripting.ScriptActivityLog>();
        builder.Services.AddSingleton<TelreLia.Scripting.ScriptLastRunStore>();
        builder.Services.AddSingleton<TelreLia.Api.Endpoints.ScriptTriggerService>();
        // CocoSsdDetector is constructed with the show data directory.
        builder.Services.AddSingleton<CocoSsdDetector>(sp => new CocoSsdDetector(dataDir));

        builder.Services.AddSingleton<TelreLia.Api.MediaProcessors.MediaProcessorService>();
        builder.Services.AddHostedService<TelreLia.Api.MediaProcessors.MediaProcessorTickerHostedService>();

        // Plugins
        var pluginsRequireSignature = builder.Configuration.GetValue<bool>("Plugins:RequireSignature");
        // pluginsRequireSignature was read from configuration during build, so command-line and
        // override values count, but a later change to "Plugins:RequireSignature" doesn't reach
        // PluginManager; a missing key reads as false.
        builder.Services.AddSingleton<TelreLia.Plugins.PluginTrustStore>(sp =>
            new TelreLia.Plugins.PluginTrustStore(
                systemDir.For("plugin-keys.json"),
                sp.GetRequiredService<ILogger<TelreLia.Plugins.PluginTrustStore>>()));
        // The reader gets a Lazy wrapping GetRequiredService, so LuaScriptHost is resolved only
        // the first time the reader uses it, not when the reader is built.
        builder.Services.AddSingleton(sp => new PluginPackageReader(new Lazy<LuaScriptHost>(sp.GetRequiredService<LuaScriptHost>)));
        builder.Services.AddSingleton<TelreLia.Plugins.IInteractiveStatePersistence>(sp =>
            new LiteDbInteractiveStatePersistence(dataDir));
        builder.Services.AddSingleton<TelreLia.Plugins.IPluginScriptRunner,
            TelreLia.Api.Endpoints.PluginScriptRunner>();
        // Plugin packages live in a system-level "plugins" folder shared by all shows, while
        // per-plugin state goes to the show's "plugin-state" folder and the show's
        // interactive-state persistence.
        builder.Services.AddSingleton<TelreLia.Plugins.PluginManager>(
            sp => new TelreLia.Plugins.PluginManager(
                systemDir.CreateDirectory("plugins"),
                dataDir.For("plugin-state"),
                sp.GetRequiredService<PluginTrustStore>(),
                sp.GetRequiredService<PluginPackageReader>(),
                sp.GetRequiredService<EndpointRegistry>(),
                dataDir,
                sp.GetRequiredService<TelreLia.Plugins.IInteractiveStatePersistence>(),
                sp.GetRequiredService<TelreLia.Core.Cluster.IClusterDesiredStatePublisher>(),
                sp.GetRequiredService<TelreLia.Plugins.IPluginScriptRunner>(),
                requireSignature: pluginsRequireSignature,
                loggerFactory: sp.GetRequiredService<ILoggerFactory>(),
                mediaFolderResolver: sp.GetRequiredService<TelreLia.Plugins.MediaFolderResolver>()));
        // The catalog service wraps the same PluginManager and EndpointRegistry singletons.
        builder.Services.AddSingleton<TelreLia.Plugins.PluginCatalogService>(
            sp => new TelreLia.Plugins.PluginCatalogService(
                sp.GetRequiredService<TelreLia.Plugins.PluginManager>(),
                sp.GetRequiredService<EndpointRegistry>(),
                sp.GetRequiredService<ILogger<TelreLia.Plugins.PluginCatalogService>>()));
        builder.Services.AddHostedService<TelreLia.Plugins.PluginsHostedService>();
        // Plugin workspaces are kept under the system root and read with the same
        // PluginPackageReader as installed plugins.
        builder.Services.AddSingleton<PluginWorkspaceService>(
            sp => new PluginWorkspaceService(
                systemDir.CreateDirectory("plugin-workspaces"),
                sp.GetRequiredService<PluginPackageReader>()));
        builder.Services.AddSingleton<TelreLia.Api.Ai.PluginBuilderTools>();
        builder.Services.AddSingleton<TelreLia.Api.Ai.PluginBuilderChatService>();
        builder.Services.AddSingleton<TelreLia.Plugins.PluginCommandCoordinator>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<TelreLia.Plugins.PluginCommandCoordinator>());
        builder.Services.AddSingleton<PluginEventBus>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<PluginEventBus>());
        // IPluginVariableReader is also injected into DeckFeedbackService above.
        builder.Services.AddSingleton<IPluginVariableReader, PluginVariableReader>();
        builder.Services.AddSingleton<InteractiveService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<InteractiveService>());

        // Audio mixing
        builder.Services.AddSingleton<AudioSinkRegistry>();
        // The spatial layout is stored under the system root; the ISpatialService registration
        // forwards to this same instance.
        builder.Services.AddSingleton<TelreLia.Io.Audio.SpatialLayoutService>(
            _ => new TelreLia.Io.Audio.SpatialLayoutService(systemDir));
        builder.Services.AddSingleton<TelreLia.Io.Audio.ISpatialService>(
            sp => sp.GetRequiredService<TelreLia.Io.Audio.SpatialLayoutService>());
        // The mixer registry is built with only the engine options; the AudioEngine is bound to it
        // after Build.
        builder.Services.AddSingleton<AudioMixerRegistry>(sp =>
            new AudioMixerRegistry(
                sp.GetRequiredService<TelreLia.Io.Audio.AudioEngineOptions>()));
        builder.Services.AddSingleton<TelreLia.Io.Audio.Abstractions.IAudioMixerRegistry>(sp =>
            sp.GetRequiredService<AudioMixerRegistry>());

        // SignalR show hub and background meter broadcaster
        builder.Services.AddSingleton<TelreLia.Api.Hubs.ShowHubNotifier>();
        // The meter broadcaster runs as a hosted service through its singleton instance.
        builder.Services.AddSingleton<TelreLia.Api.Audio.AudioMeterBroadcastService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<TelreLia.Api.Audio.AudioMeterBroadcastService>());
        builder.Services.AddHostedService<TelreLia.Api.EndpointHealthService>();

        // Resolume Arena HTTP REST client + endpoint
        builder.Services.AddSingleton<TelreLia.Io.Resolume.IResolumeRestClient>(
            sp => new TelreLia.Io.Resolume.ResolumeRestClient(
                sp.GetRequiredService<IHttpClientFactory>().CreateClient(),
                sp.GetRequiredService<ILogger<TelreLia.Io.Resolume.ResolumeRestClient>>()));

        // Network speakers — shared HttpClient for Sonos calls + discovery + sink service.
        builder.Services.AddHttpClient();
        // Only clients created under the name "sonos" get the 5-second timeout; the unnamed client
        // used by the Resolume REST client keeps the default.
        builder.Services.AddHttpClient("sonos", c => c.Timeout = TimeSpan.FromSeconds(5));
        builder.Services.AddSingleton<TelreLia.Io.Audio.INetworkSpeakerProvider, TelreLia.Io.Audio.Sonos.SonosProvider>();
        // DetectPublicBaseUrl runs inside the factory, so the base URL is worked out from
        // WebConsolePort when the service is first resolved, not at registration.
        builder.Services.AddSingleton<TelreLia.Io.Audio.NetworkSpeakerService>(
            sp => new TelreLia.Io.Audio.NetworkSpeakerService(
                sp.GetServices<TelreLia.Io.Audio.INetworkSpeakerProvider>(),
                TelreLia.Io.Audio.NetworkSpeakerService.DetectPublicBaseUrl(config.WebConsolePort),
                sp.GetRequiredService<ILogger<TelreLia.Io.Audio.NetworkSpeakerService>>()));
        builder.Services.AddSingleton<TelreLia.Io.Audio.Sonos.SonosSinkService>();
        builder.Services.AddSingleton<TelreLia.Io.Audio.Sonos.MdnsDiscoveryService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<TelreLia.Io.Audio.Sonos.MdnsDiscoveryService>());
        // CartwallTriggerService and PlaylistPlaybackService are plain singletons created when
        // first requested.
        builder.Services.AddSingleton<TelreLia.Api.CartwallTriggerService>();
        builder.Services.AddSingleton<TelreLia.Api.PlaylistPlaybackService>();
        // Spatial: the SignalR notifier implements ISpatialPositionNotifier.
        builder.Services.AddSingleton<ISpatialPositionNotifier>(
            sp => sp.GetRequiredService<TelreLia.Api.Hubs.ShowHubNotifier>());
        // DmxSpatialBridge runs as a hosted service through its singleton instance.
        builder.Services.AddSingleton<TelreLia.Io.Audio.Services.DmxSpatialBridge>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<TelreLia.Io.Audio.Services.DmxSpatialBridge>());
        // Reads back the value written near the top, or one set in the outer environment. For
        // example, OscPort 8000 gives "8000" and port 8000; with neither set, or a non-numeric
        // value, the port is 9000.
        var oscPort = int.TryParse(Environment.GetEnvironmentVariable("EVLAVEL_OSC_PORT"), out var p) ? p : 9000;
        // The OSC endpoint routes incoming messages to the command bus and logs to the endpoint
        // message log; after Build it is also added to the endpoint registry.
        builder.Services.AddSingleton<OscEndpoint>(sp => new OscEndpoint(oscPort,
            sp.GetRequiredService<ICommandBus>(), sp.GetRequiredService<ILogger<OscEndpoint>>(),
            messageLog: sp.GetRequiredService<IEndpointMessageLog>()));
        builder.Services.AddHostedService(sp => sp.GetRequiredService<OscEndpoint>());
        // The internal timecode endpoint is one instance used as a hosted service and as an entry
        // added to the endpoint registry after Build.
        builder.Services.AddSingleton<TelreLia.Io.Timecode.InternalTimecodeEndpoint>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<TelreLia.Io.Timecode.InternalTimecodeEndpoint>());
        builder.Services.AddSignalR();
        builder.Services.AddCors(options =>
        {
            options.AddPolicy("EvlaVelClient", policy =>
                policy.WithOrigins("app://evlavel-client")
                    .AllowAnyHeader()
                    .AllowAnyMethod()
                    .WithExposedHeaders("x-evlavel-truncated-bytes", "x-evlavel-next-offset"));
            options.AddPolicy("EvlaVelAuthoring", policy =>
                policy.WithOrigins("http://127.0.0.1", "http://localhost")
                    .SetIsOriginAllowed(origin => Uri.TryCreate(origin, UriKind.Absolute, out var uri)
                        && uri.Scheme == Uri.UriSchemeHttp
                        && (uri.IsLoopback || (uri.IsDefaultPort && IPAddress.TryParse(uri.Host, out var ip)
                            && (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Parse("10.0.2.2"))))))
                    .AllowAnyHeader()
                    .AllowAnyMethod()
                    .SetPreflightMaxAge(TimeSpan.FromMinutes(10))
                    .WithExposedHeaders("x-evlavel-truncated-bytes", "x-evlavel-next-offset"));
        });
        TraceStartup("before builder.Build()");
        // Nothing is constructed until this point; after Build each GetRequiredService call below
        // creates its singleton and any dependencies on first use.
        var app = builder.Build();
        TraceStartup("after builder.Build()");

        // Resolving here constructs the AudioEngine and mixer registry before any hosted service
        // starts, and links them so the mixer registry has its engine from the start.
        app.Services.GetRequiredService<TelreLia.Io.Audio.Mixing.AudioMixerRegistry>()
            .BindAudioEngine(app.Services.GetRequiredService<TelreLia.Io.Audio.AudioEngine>());
        // SpatialRouter is set as a property after construction; PlayerService also receives the
        // same router singleton.
        app.Services.GetRequiredService<TelreLia.Io.Audio.AudioEngine>().SpatialRouter =
            app.Services.GetRequiredService<TelreLia.Io.Audio.SpatialAudioRouter>();
        TraceStartup("after BindAudioEngine");

        // Surface hosted-service and thread-pool faults in the launcher log.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // SetObserved marks the task exception as handled, so the runtime doesn't escalate it;
            // the only record of it is this stderr line.
            Console.Error.WriteLine($"[unobserved-task] {e.Exception}");
            e.SetObserved();
        };
        // This handler can't keep the process alive; it only writes the exception object to stderr
        // before the runtime terminates.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Console.Error.WriteLine($"[unhandled] {e.ExceptionObject}");
        };

        TraceStartup("before resolving SettingsService");
        // Resolving SettingsService here constructs it during build rather than on the first
        // request that needs it.
        var settingsService = app.Services.GetRequiredService<SettingsService>();
        TraceStartup("before resolving IntercomService");
        // IntercomService is kept in a local because both the started callback and the event
        // wiring below use it.
        var intercomService = app.Services.GetRequiredService<IntercomService>();
        TraceStartup("after resolving IntercomService");

        // The callback runs once the host reports started. Neither task is awaited, so the
        // try/catch only sees exceptions thrown before each method's first await; later failures
        // stay in the discarded tasks.
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            // This flag only controls these two calls; the hosted services registered above start
            // regardless of it.
            if (!config.BackgroundServicesEnabled)
            {
                return;
            }
            try
            {
                // Receives the service provider and the configured cluster desired-state output
                // path.
                _ = ReconcileAutostartEndpointsAsync(
                    app.Services,
                    config.ClusterDesiredStateOutPath);
                _ = intercomService.InitializeAsync();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[autostart-failure] {ex}");
                app.Services.GetRequiredService<ILogger<ShowServer>>()
                    .LogError(ex, "TelreLia startup reconciliation failed.");
            }
        });

        TraceStartup("before wire-up block");
        // ── Wire-up ──────────────────────────────────────────
        var registry = app.Services.GetRequiredService<TelreLia.Core.Commands.ICommandRegistry>();
        TraceStartup("got ICommandRegistry");
        // The concrete EndpointRegistry is needed here because the internal timecode and OSC
        // endpoints are added to it directly.
        var endpointRegistry = app.Services.GetRequiredService<EndpointRegistry>();
        TraceStartup("got EndpointRegistry");
        // GetRequiredService throws here, failing the build, if IClusterTransport has no
        // registration.
        var clusterTransport = app.Services.GetRequiredService<TelreLia.Core.Cluster.IClusterTransport>();
        TraceStartup("got IClusterTransport");
        var timecodeSlotManager = app.Services.GetRequiredService<TimecodeSlotManager>();
        TraceStartup("got TimecodeSlotManager");

        // Add built-in internal timecode endpoint
        var internalTcEndpoint = app.Services.GetRequiredService<TelreLia.Io.Timecode.InternalTimecodeEndpoint>();
        TraceStartup("got InternalTimecodeEndpoint");
        // The internal timecode endpoint is added to the registry before any module registers its
        // commands.
        endpointRegistry.AddEndpoint(internalTcEndpoint);
        TraceStartup("added InternalTimecodeEndpoint");

        // Register modules
        var dmxModule = app.Services.GetRequiredService<DmxModule>();
        TraceStartup("got DmxModule");
        var audioModule = app.Services.GetRequiredService<AudioModule>();
        TraceStartup("got AudioModule");
        var timecodeModule = app.Services.GetRequiredService<TimecodeModule>();
        TraceStartup("got TimecodeModule");
        var resolumeModule = app.Services.GetRequiredService<ResolumeModule>();
        TraceStartup("got ResolumeModule");
        var intercomModule = app.Services.GetRequiredService<IntercomModule>();
        TraceStartup("got IntercomModule");
        // All five modules add their commands to the same registry during build, so the commands
        // exist before the app is returned and run.
        dmxModule.RegisterCommands(registry);
        audioModule.RegisterCommands(registry);
        timecodeModule.RegisterCommands(registry);
        resolumeModule.RegisterCommands(registry);
        intercomModule.RegisterCommands(registry);
        TraceStartup("registered module commands");

        var endpointConfigStore = app.Services.GetRequiredService<IEndpointConfigStore>();
        TraceStartup("got IEndpointConfigStore");
        // The publisher is resolved only to construct it now; the instance is not kept in a local.
        app.Services.GetRequiredService<TelreLia.Core.Cluster.IClusterDesiredStatePublisher>();
        TraceStartup("got IClusterDesiredStatePublisher");
        var endpointLifecycle = app.Services.GetRequiredService<IEndpointLifecycleService>();
        TraceStartup("got IEndpointLifecycleService");
        var scriptStore = app.Services.GetRequiredService<TelreLia.Api.Endpoints.ScriptStore>();
        TraceStartup("got ScriptStore");
        var luaScriptHost = app.Services.GetRequiredService<TelreLia.Scripting.LuaScriptHost>();
        TraceStartup("got LuaScriptHost");
        var scriptLastRunStore = app.Services.GetRequiredService<TelreLia.Scripting.ScriptLastRunStore>();
        TraceStartup("got ScriptLastRunStore");
        var scriptTriggerService = app.Services.GetRequiredService<TelreLia.Api.Endpoints.ScriptTriggerService>();
        TraceStartup("got ScriptTriggerService");
        var activityLogService = app.Services.GetRequiredService<TelreLia.Api.ActivityLogService>();
        TraceStartup("got ActivityLogService");
        // The system command set gets the cluster transport, the endpoint registry, config and
        // lifecycle services, and the scripting stores and host resolved just above.
        TelreLia.Api.Modules.SystemCommands.Register(
            registry,
            clusterTransport,
            endpointRegistry,
            endpointConfigStore,
            endpointLifecycle,
            scriptStore,
            luaScriptHost,
            scriptLastRunStore,
            scriptTriggerService,
            activityLogService);
        TraceStartup("SystemCommands.Register done");
        // AI commands go through the prompt gateway and voice-route control singletons.
        TelreLia.Api.Modules.AiCommands.Register(
            registry,
            app.Services.GetRequiredService<TelreLia.Core.Ai.IAiPromptGateway>(),
            app.Services.GetRequiredService<TelreLia.Core.Ai.IVoiceRouteControl>());
        TraceStartup("AiCommands.Register done");
        // Lua scripts reach the AI gateway through this attach call rather than through
        // constructor injection.
        app.Services.GetRequiredService<TelreLia.Scripting.LuaScriptHost>().AttachAiGateway(
            app.Services.GetRequiredService<TelreLia.Core.Ai.IAiPromptGateway>());
        TraceStartup("AttachAiGateway done");
        TelreLia.Api.Modules.DeckCommands.Register(
            registry,
            app.Services.GetRequiredService<TelreLia.Core.Decks.DeckStore>(),
            app.Services.GetRequiredService<TelreLia.Api.DeckTriggerService>());
        TraceStartup("DeckCommands.Register done");
        TelreLia.Api.Modules.ScheduleCommands.Register(
            registry,
            app.Services.GetRequiredService<TelreLia.Core.Scheduling.ScheduleStore>(),
            app.Services.GetRequiredService<TelreLia.Core.Scheduling.ScheduleEngine>());
        TraceStartup("ScheduleCommands.Register done");
        // The scripting command set reuses the same ScriptStore and LuaScriptHost passed to the
        // system commands, so both work on one script store.
        TelreLia.Api.Modules.ScriptingCommands.Register(
            registry,
            scriptStore,
            app.Services.GetRequiredService<TelreLia.Api.Endpoints.ScriptFolderStore>(),
            luaScriptHost,
            app.Services.GetRequiredService<TelreLia.Api.Endpoints.ScriptVersionStore>(),
            app.Services.GetRequiredService<TelreLia.Scripting.IScriptObjectCatalog>());
        TraceStartup("ScriptingCommands.Register done");
        TraceStartup("before resolving OscEndpoint");
        // The OSC endpoint is added to the registry after every command set is registered.
        endpointRegistry.AddEndpoint(app.Services.GetRequiredService<OscEndpoint>());
        TraceStartup("after resolving+adding OscEndpoint");
        // Neither CORS policy is configured as the default, so UseCors applies a policy only to
        // endpoints that name one of the two.
        app.UseCors();
        app.UseWebSockets();
        // The no-store headers are set before next() runs, so they are on every response, API and
        // hub replies included, before any later middleware can start writing the body.
        app.Use(async (context, next) =>
        {
            context.Response.Headers.CacheControl = "no-store, no-cache, max-age=0, must-revalidate";
            context.Response.Headers.Pragma = "no-cache";
            context.Response.Headers.Expires = "0";
            await next();
        });
        // ShowAuthMiddleware is placed before static files and routing, so every request, static
        // assets included, passes through it first.
        app.UseMiddleware<ShowAuthMiddleware>();
        var env = app.Services.GetRequiredService<IWebHostEnvironment>();
        // WebRootPath is null when the host has no web root, and then no SPA is served.
        var spaIndexPath = env.WebRootPath is null
            ? null
            : Path.Combine(env.WebRootPath, "index.html");
        var hasSpaIndex = spaIndexPath is not null && File.Exists(spaIndexPath);
        if (hasSpaIndex)
        {
            // UseDefaultFiles rewrites "/" to "/index.html" and must come before UseStaticFiles,
            // which then serves the file.
            app.UseDefaultFiles();
            // Static file responses get the same no-cache headers through OnPrepareResponse, just
            // before each file is sent.
            app.UseStaticFiles(new StaticFileOptions
            {
                OnPrepareResponse = context =>
                {
                    context.Context.Response.Headers.CacheControl = "no-store, no-cache, max-age=0, must-revalidate";
                    context.Context.Response.Headers.Pragma = "no-cache";
                    context.Context.Response.Headers.Expires = "0";
                }
            });
        }

        // ── API endpoints ──────────────────────────────────────
        HealthEndpoints.Map(app);
        // Each Map class adds its routes to the app; endpoint routing picks a match by route
        // template precedence, not by the order of these calls.
        CommandEndpoints.Map(app);
        AuthEndpoints.Map(app);
        SettingsEndpoints.Map(app);
        MobileEndpoints.Map(app);
        TelreLia.Api.Endpoints.ShowDataEndpoints.Map(app);
        DmxEndpoints.Map(app);
        TelreLia.Api.Endpoints.DmxFlowEndpoints.Map(app);
        TelreLia.Api.BrowserSensorEndpoints.Map(app);
        TimecodeEndpoints.Map(app);
        AudioEndpoints.Map(app);
        SfxEndpoints.Map(app);
        ClusterEndpoints.Map(app);
        EndpointEndpoints.Map(app);
        ProviderCatalogEndpoints.Map(app);
        Smpte2110Endpoints.Map(app);
        HueEndpoints.Map(app);
        PluginEndpoints.Map(app);
        PluginBuilderEndpoints.Map(app);
        ResolumeEndpoints.Map(app);
        NetworkSpeakerEndpoints.Map(app);
        IntercomEndpoints.Map(app);
        IntercomInviteVenueEndpoints.Map(app);
        WebRtcMediaEndpoints.Map(app);
        MediaProcessorEndpoints.Map(app);
        RemoteBrowserSlotEndpoints.Map(app);
        ScriptEndpoints.Map(app);
        TelreLia.Api.Endpoints.ScriptFolderEndpoints.Map(app);
        TelreLia.Api.Endpoints.ScriptDataEndpoints.Map(app);
        ScriptingCompletionEndpoints.Map(app);
        DeckEndpoints.Map(app);
        SchedulingEndpoints.Map(app);
        OscCatalogEndpoints.Map(app);
        SurfaceEndpoints.Map(app);
        TelreLia.Api.Endpoints.ActivityEndpoints.Map(app);
        AiEndpoints.Map(app);
        McpClientEndpoints.Map(app);
        McpEndpoints.Map(app);
        InteractiveEndpoints.Map(app);
        TelreLia.Api.Endpoints.SwitchableFrameEndpoints.Map(app);

        // ── SignalR show hub ──────────────────────────────────────────────
        app.MapHub<ShowHub>("/hubs/show");
        // Interactive clients use a separate hub path from the show hub.
        app.MapHub<InteractiveHub>("/hubs/interactive");

        // ── gRPC cluster transport ───────────────────────────────────────
        app.MapGrpcService<ClusterCommGrpcService>();

        // ── Embedded web client ──────────
        if (hasSpaIndex)
        {
            // MapFallback matches only paths with no other endpoint and no file extension, so
            // "/decks/3" returns index.html for client-side routing while "/missing.js" gets a
            // 404.
            app.MapFallback(async context =>
            {
                context.Response.Headers.CacheControl = "no-store, no-cache, max-age=0, must-revalidate";
                context.Response.Headers.Pragma = "no-cache";
                context.Response.Headers.Expires = "0";
                // spaIndexPath can't be null here because hasSpaIndex is true only when the path
                // was built and the file exists.
                await context.Response.SendFileAsync(spaIndexPath!);
            });
        }
        else
        {
            // Without an index.html every unmatched non-file path returns a 503 problem response
            // carrying the build instruction.
            app.MapFallback(() => Results.Problem(
                "TelreLia was started without an embedded Web Console. Run ./build.sh --all or ./build.sh --app-only before starting this server.",
                statusCode: StatusCodes.Status503ServiceUnavailable));
        }

        // ── Event wiring ─────────────────────────────────────────────────
        var playerSvc = app.Services.GetRequiredService<TelreLia.Io.Audio.Services.IPlayerService>();
        // The notifier and tunnel client are fetched once and captured by every handler below.
        var hubNotifier = app.Services.GetRequiredService<TelreLia.Api.Hubs.ShowHubNotifier>();
        var cloudTunnel = app.Services.GetRequiredService<TelreLia.Services.Cloud.Client.CloudTunnelClient>();

        // BroadcastAsync is not awaited, so the try/catch only catches exceptions thrown
        // synchronously; an asynchronous failure stays in the discarded task. The same holds for
        // every tunnel broadcast below.
        hubNotifier.StateChanged += (type, id, data) =>
        {
            try { cloudTunnel.BroadcastAsync(type, id, data); }
            catch { }
        };

        // Timecode ticks go through ShowHubNotifier.
        timecodeSlotManager.TimecodeUpdated += (_, slot) =>
        {
            // Each timecode tick is forwarded to SignalR; an exception from the notifier is
            // swallowed so the slot manager's event keeps firing.
            try { hubNotifier.NotifyTimecodeSlotTicked(slot); }
            catch { }
        };

        var scriptActivityLog = app.Services.GetRequiredService<TelreLia.Scripting.ScriptActivityLog>();
        // Each script activity entry is broadcast under "script-activity" and keyed by its script
        // id.
        scriptActivityLog.EntryAdded += entry =>
        {
            try { cloudTunnel.BroadcastAsync("script-activity", entry.ScriptId, entry); }
            catch { }
        };

        var runTracker = app.Services.GetRequiredService<TelreLia.Scripting.ScriptRunTracker>();
        // Run start and end are broadcast separately under their own event names, both keyed by
        // script id.
        runTracker.RunStarted += runningScript =>
        {
            try { cloudTunnel.BroadcastAsync("script-run-started", runningScript.ScriptId, runningScript); }
            catch { }
        };
        runTracker.RunEnded += runningScript =>
        {
            try { cloudTunnel.BroadcastAsync("script-run-ended", runningScript.ScriptId, runningScript); }
            catch { }
        };

        var scheduleStore = app.Services.GetRequiredService<TelreLia.Core.Scheduling.ScheduleStore>();
        // Builds a ScheduleTriggered event from the schedule's runtime state and broadcasts it
        // under its Kind.
        scheduleStore.RuntimeChanged += s =>
        {
            // A run count of zero or less becomes null. For example, RunCount 3 with LastPickedId
            // "a" and LastPickedName "Intro" gives Pool "Intro", PickedName "Intro" and RunCount
            // 3, while RunCount 0 with an empty LastPickedId gives a null Pool and a null
            // RunCount.
            var runCount = s.RunCount > 0 ? s.RunCount : (long?)null;
            var evt = new TelreLia.Core.Scheduling.ScheduleTriggered(
                Timestamp: DateTimeOffset.UtcNow,
                ScheduleId: s.Id,
                ScheduleName: s.Name,
                Pool: !string.IsNullOrEmpty(s.LastPickedId) ? s.LastPickedName : null,
                PickedId: s.LastPickedId,
                PickedName: s.LastPickedName,
                RunCount: runCount);
            try { cloudTunnel.BroadcastAsync(evt.Kind, evt.ScheduleId, evt); }
            catch { }
        };
        // Schedule definition changes only send the id, wrapped as { scheduleId }.
        scheduleStore.Changed += id =>
        {
            try { cloudTunnel.BroadcastAsync("scheduleStateChanged", id, new { scheduleId = id }); }
            catch { }
        };

        var scriptDataStore = app.Services.GetRequiredService<TelreLia.Core.ScriptData.IScriptDataStore>();
        // Any change to the script data store sends one fixed payload; clients are told that
        // something changed, not what.
        scriptDataStore.Changed += () =>
        {
            try { _ = cloudTunnel.BroadcastAsync("scriptDataChanged", "store", new { store = "script-data" }); } catch { }
        };

        // Run-history fan-out: every recorded run forwards as `scriptRunRecorded`.
        var runRecordStore = app.Services.GetRequiredService<TelreLia.Scripting.ScriptLastRunStore>();
        // Every recorded run is broadcast with its full record.
        runRecordStore.RunRecorded += record =>
        {
            try { cloudTunnel.BroadcastAsync("scriptRunRecorded", record.ScriptId, record); } catch { }
        };

        // ── Plugin event pump ────────────────────────────────────────────
        var pluginEventBus = app.Services.GetRequiredService<TelreLia.Plugins.PluginEventBus>();
        var scriptTriggers = app.Services.GetRequiredService<TelreLia.Api.Endpoints.ScriptTriggerService>();
        var interactiveService = app.Services.GetRequiredService<TelreLia.Api.InteractiveService>();
        // Relays each queued plugin event to the bus and then to the interactive service, in
        // sequence; if EmitAsync throws, the interactive service doesn't receive that event.
        async Task RelayPluginEventAsync(TelreLia.Plugins.PluginEventArgs args)
        {
            await pluginEventBus.EmitAsync(args.Kind, args.Payload);
            await interactiveService.HandlePluginEventAsync(args.Kind, args.Payload);
        }
        // The pump calls RelayPluginEventAsync for each queued event; its capacity is set to 256.
        var pluginEventPump = new TelreLia.Plugins.PluginEventPump(
            RelayPluginEventAsync,
            capacity: 256,
            logger: app.Services.GetRequiredService<ILogger<TelreLia.Plugins.PluginEventPump>>());
        // Events raised by plugin instances go through the pump rather than straight to EmitAsync,
        // so the raising side only enqueues.
        pluginEventBus.InstanceEventEmitted += (_, e) => pluginEventPump.TryEnqueue(e);
        // Stopping callbacks run synchronously, so the drain is started but not awaited here, and
        // shutdown doesn't wait for it at this point.
        app.Lifetime.ApplicationStopping.Register(() => _ = pluginEventPump.StopAndDrainAsync());
        // The value capture and the tunnel broadcast are started without waiting for them; only
        // the script dispatch is awaited, and it is skipped when no script subscribes to event
        // kinds.
        pluginEventBus.EventReceived += async (_, e) =>
        {
            // Tee the event into the per-script variable store first.
            _ = scriptTriggers.CaptureEventValuesAsync(e.Kind, e.Payload);
            _ = cloudTunnel.BroadcastAsync("pluginEvent", e.Kind, e.Payload);

            var subscribers = scriptTriggers.GetEventKindSubscribers();
            if (subscribers.Count == 0) return;

            // Each dispatch gets a fresh correlation id in "N" format, 32 hex digits with no
            // dashes, and the current UTC time.
            await scriptTriggers.DispatchEventAsync(
                e.Kind,
                e.Payload,
                timestamp: DateTimeOffset.UtcNow,
                correlationId: Guid.NewGuid().ToString("N"));
        };

        // On AI session lifecycle changes, broadcast the updated state so
        // the web client can show the live machine across page reloads.
        var aiEventBus = app.Services.GetRequiredService<TelreLia.Core.Ai.IAiEventBus>();
        // AI events are queued and then broadcast with the event's EventId as the event name and
        // its EndpointId as the key.
        var aiEventPump = new TelreLia.Api.Ai.AiEventPump(
            evt => cloudTunnel.BroadcastAsync(evt.EventId, evt.EndpointId, evt),
            capacity: 256,
            logger: app.Services.GetRequiredService<ILogger<TelreLia.Api.Ai.AiEventPump>>());
        // As with the plugin pump, the drain is started on stopping but not awaited.
        app.Lifetime.ApplicationStopping.Register(() => _ = aiEventPump.StopAndDrainAsync());
        aiEventBus.EventReceived += (_, evt) => aiEventPump.TryEnqueue(evt);
        var aiSessionManager = app.Services.GetRequiredService<TelreLia.Core.Ai.AiSessionManager>();
        // Looks up the endpoint's session when the event fires, so the broadcast carries the state
        // at that moment, wrapped as { session }.
        aiSessionManager.Changed += endpointId =>
        {
            var state = aiSessionManager.GetForEndpoint(endpointId);
            try { cloudTunnel.BroadcastAsync("aiSessionChanged", endpointId, new { session = state }); } catch { }
        };

        // Plugin lifecycle: fan catalog changes out to the cloud tunnel.
        var pluginManager = app.Services.GetRequiredService<TelreLia.Plugins.PluginManager>();
        // Catalog changes broadcast an empty payload under the key "*", so clients reload the
        // whole plugin catalog.
        pluginManager.PluginsChanged += (_, _) =>
        {
            try { cloudTunnel.BroadcastAsync("pluginCatalogChanged", "*", new { }); } catch { }
        };

        var pluginCommandCoordinator = app.Services.GetRequiredService<TelreLia.Plugins.PluginCommandCoordinator>();
        // Plugin commands and MCP client tools both broadcast "scriptCallListChanged" keyed by the
        // endpoint whose list changed.
        pluginCommandCoordinator.DynamicCommandsChanged += (_, workerEndpointId) =>
        {
            try { cloudTunnel.BroadcastAsync("scriptCallListChanged", workerEndpointId, new { }); } catch { }
        };

        // Mobile settings: fan out to the cloud tunnel so connected clients refresh.
        var mobileSettingsSvc = app.Services.GetRequiredService<TelreLia.Core.Settings.MobileSettingsService>();
        // The full mobile settings object is broadcast under the key "*".
        mobileSettingsSvc.Changed += s =>
        {
            try { cloudTunnel.BroadcastAsync("mobileSettingsChanged", "*", new { settings = s }); } catch { }
        };

        // MCP client tools: fan out command list changes.
        var mcpClientSvc = app.Services.GetRequiredService<TelreLia.Io.Ai.McpClientCommandCoordinator>();
        mcpClientSvc.CommandsChanged += (_, providerEndpointId) =>
        {
            try { cloudTunnel.BroadcastAsync("scriptCallListChanged", providerEndpointId, new { }); } catch { }
        };

        // Plugin author tooling: fan workspace saves out so open editors pick up edits.
        var pluginWorkspaceSvc = app.Services.GetRequiredService<TelreLia.Plugins.PluginWorkspaceService>();
        // Workspace saves broadcast the workspace id both as the key and in the payload.
        pluginWorkspaceSvc.WorkspaceChanged += (workspaceId, _) =>
        {
            try { cloudTunnel.BroadcastAsync("pluginWorkspaceChanged", workspaceId, new { workspaceId }); } catch { }
        };

        // Slot occupancy changes go to SignalR through the notifier, not to the cloud tunnel.
        var remoteBrowserSlots = app.Services.GetRequiredService<TelreLia.Io.Intercom.RemoteBrowserSlotService>();
        remoteBrowserSlots.OccupancyChanged +=
            (slotId, occupant) => hubNotifier.NotifyRemoteBrowserSlotOccupancyChanged(slotId, occupant);

        // Intercom enabled, channel and route changes are relayed through IntercomModule's emit
        // methods, not through the notifier.
        intercomService.EnabledChanged += intercomModule.EmitEnabledChanged;
        intercomService.ChannelsChanged += intercomModule.EmitChannelsChanged;
        intercomService.RoutesChanged += intercomModule.EmitRoutesChanged;
        var intercomLevelMonitor = app.Services.GetRequiredService<IntercomLevelMonitor>();
        // Roster updates go straight to the SignalR notifier per room.
        intercomLevelMonitor.RosterUpdated += (roomName, participants) =>
            hubNotifier.NotifyIntercomRosterChanged(roomName, participants);
        // Live per-participant levels.
        intercomLevelMonitor.LevelsUpdated += (roomName, levels) =>
        {
            // Sends one notification per participant entry in the levels map, so a room with five
            // participants produces five calls.
            foreach (var kvp in levels)
            {
                hubNotifier.NotifyIntercomLevelChanged(roomName, kvp.Key, kvp.Value);
            }
        };

        // Per-participant LLM state changes.
        var llmRunner = app.Services.GetRequiredService<IntercomLlmParticipantRunner>();

        // LLM participant state changes go to SignalR, keyed by room and participant identity.
        llmRunner.StateChanged +=
            (roomName, participantIdentity, state) =>
                hubNotifier.NotifyIntercomLlmParticipantStateChanged(roomName, participantIdentity, state);
        intercomService.LlmBindingsChanged += intercomModule.EmitLlmBindingsChanged;
        // Tone detection from the level monitor is relayed through IntercomModule, like the
        // binding changes above.
        intercomLevelMonitor.ToneDetected += intercomModule.EmitToneDetected;

        // Player transport events → SignalR
        playerSvc.PlayerStarted += (_, p) => hubNotifier.NotifyPlayerStarted(p);
        // PlayerStateChanged is routed to the stop notification as well, so both events send the
        // same message to clients.
        playerSvc.PlayerStopped += (_, p) => hubNotifier.NotifyPlayerStopped(p);
        playerSvc.PlayerStateChanged += (_, p) => hubNotifier.NotifyPlayerStopped(p);  // reuse stop to trigger list refresh
        // The master-change notification is started without being awaited.
        playerSvc.MasterChanged += (_, _) => _ = hubNotifier.NotifyMasterChangedAsync();
        TraceStartup("after wire-up block, before final logger resolve");
        var logger = app.Services.GetRequiredService<ILogger<ShowServer>>();
        // Logged during build, before the server is listening; the activity-log entry below is
        // written only once the host has started.
        logger.LogInformation(
            "TelreLia v1.0 starting on port {Port}", config.WebConsolePort);
        TraceStartup("after LogInformation call");
        var activityLog = app.Services.GetRequiredService<TelreLia.Api.ActivityLogService>();
        // This second started callback writes to the activity log whether or not background
        // services are enabled.
        app.Lifetime.ApplicationStarted.Register(
            () => activityLog.WriteSystem("Info", $"TelreLia v1.0 started on port {config.WebConsolePort}"));
        TraceStartup("before app.Run()");
        TraceStartup("ShowServer built");
        // Returns the fully configured host without starting it; the caller runs it.
        return app;
    }
}
