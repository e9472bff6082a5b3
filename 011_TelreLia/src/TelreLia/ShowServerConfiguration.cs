namespace TelreLia;

/// <summary>
/// How one server is started: its ports, data folder, host environment and which optional parts
/// run. <see cref="FromArgs"/> reads it from the command line.
/// </summary>
public sealed record ShowServerConfiguration
{
    /// <summary>Port of the web console, the HTTP API and the hubs.</summary>
    public int WebConsolePort { get; init; } = 7474;

    /// <summary>Address the cluster's gRPC listener binds to.</summary>
    public string ClusterGrpcHost { get; init; } = "0.0.0.0";

    /// <summary>Port of the cluster's gRPC listener (HTTP/2 only).</summary>
    public int ClusterGrpcPort { get; init; } = 7475;

    /// <summary>System data folder; null uses <c>SystemDataDirectory.ResolveRoot()</c>.</summary>
    public string? BaseStorageDirectory { get; init; }

    /// <summary>Host environment name (Development, Testing, ...); null keeps the host's default.</summary>
    public string? EnvironmentName { get; init; }

    /// <summary>Content root (holds wwwroot); null keeps the host's default.</summary>
    public string? ContentRoot { get; init; }

    /// <summary>Configuration keys set over every other configuration source.</summary>
    public IReadOnlyDictionary<string, string?> ConfigurationOverrides { get; init; } = new Dictionary<string, string?>();

    /// <summary>Runs the audio engine without a PortAudio device.</summary>
    public bool DisablePortAudio { get; init; }

    /// <summary>Port of the built-in OSC endpoint; null uses EVLAVEL_OSC_PORT or 9000.</summary>
    public int? OscPort { get; init; }

    /// <summary>Skips the Windows service lifetime.</summary>
    public bool DisableWindowsServiceIntegration { get; init; }

    /// <summary>
    /// Whether the start-up reconciliation (saved settings, HTTPS, autostart endpoints, the
    /// intercom room) runs once the server listens.
    /// </summary>
    public bool BackgroundServicesEnabled { get; init; } = true;

    /// <summary>When set, the start-up reconciliation writes this node's desired state here as JSON.</summary>
    public string? ClusterDesiredStateOutPath { get; init; }

    /// <summary>
    /// Reads <c>--port</c>, <c>--grpc-host</c>, <c>--grpc-port</c>, <c>--data-dir</c>,
    /// <c>--osc-port</c>, <c>--no-portaudio</c>, <c>--no-background-services</c> and
    /// <c>--cluster-desired-state-out</c>; any other token is ignored, and so is a number that
    /// does not parse.
    /// </summary>
    public static ShowServerConfiguration FromArgs(string[] args)
    {
        var config = new ShowServerConfiguration();
        for (int i = 0; i < args.Length; i++)
        {
            string? next = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--port" when next is not null:
                    if (int.TryParse(next, out var port)) config = config with { WebConsolePort = port };
                    i++;
                    break;
                case "--grpc-host" when next is not null:
                    config = config with { ClusterGrpcHost = next };
                    i++;
                    break;
                case "--grpc-port" when next is not null:
                    if (int.TryParse(next, out var grpcPort)) config = config with { ClusterGrpcPort = grpcPort };
                    i++;
                    break;
                case "--data-dir" when next is not null:
                    config = config with { BaseStorageDirectory = next };
                    i++;
                    break;
                case "--osc-port" when next is not null:
                    if (int.TryParse(next, out var oscPort)) config = config with { OscPort = oscPort };
                    i++;
                    break;
                case "--cluster-desired-state-out" when next is not null:
                    config = config with { ClusterDesiredStateOutPath = next };
                    i++;
                    break;
                case "--no-portaudio":
                    config = config with { DisablePortAudio = true };
                    break;
                case "--no-background-services":
                    config = config with { BackgroundServicesEnabled = false };
                    break;
            }
        }
        return config;
    }
}
