/*
 * Reads the command line and runs the audio preflight, the CLI, a no-op dependency step or the
 * show server, returning the process exit code.
 */
using TelreLia;
using TelreLia.Api;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

public class Program
{
    // Entry point: selects the run mode (`node`, `cli`, `maintain-deps`) from the command line.
    private static async Task<int> Main(string[] args)
    {
        // The preflight flag is checked before any mode parsing, so it takes precedence over every
        // --mode value.
        if (args.Contains("--audio-preflight"))
        {
            return TelreLia.Io.Audio.WindowsAudioPreflight.RunPreflightStep();
        }
        string mode = "node";
        for (int i = 0; i < args.Length; i++)
        {
            // If --mode appears more than once, the last one wins; a trailing --mode with no value
            // is ignored and the mode stays node.
            if (args[i] == "--mode" && i + 1 < args.Length)
            {
                mode = args[i + 1].ToLowerInvariant();
            }
        }

        if (mode == "cli")
        {
            return await TelreLia.Cli.EvlaVelCli.RunAsync(args.Where(a => a != "--mode" && a != "cli").ToArray());
        }
        if (mode == "maintain-deps")
        {
            Console.WriteLine("maintain-deps mode: no external dependencies to maintain in v1.");
            return 0;
        }
        // Any mode other than cli or maintain-deps, including an unrecognised one, starts the
        // server.
        var config = ShowServerConfiguration.FromArgs(args);
        await using var server = ShowServer.Create(config, args);
        return await RunServerAsync(server);
    }

    internal static async Task<int> RunServerAsync(ShowServer server)
    {
        await server.RunAsync();
        return 0;
    }
}
