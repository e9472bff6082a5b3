/*
 * Runs the built program as a separate dotnet process, the way a user calls it, and checks exit
 * codes and output text. The CLI tests send their commands to the show server of the shared class
 * fixture, taking its base URL and data folder from it, so every test in the class works against
 * one server and its plugin key state. RunProgramAsync starts the process, reads both output
 * streams while waiting, and allows it up to sixty seconds to exit.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using TelreLia.Tests.Start;

namespace TelreLia.Tests.Program;

/// <summary>The program's other modes, run as a user runs them: <c>dotnet TelreLia.dll ...</c>.</summary>
public sealed class ProgramModesTests(ShowServerFixture fixture) : IClassFixture<ShowServerFixture>
{
    /// <summary>
    /// Returns the exit code and the full standard output and error text of one run of TelreLia.dll
    /// with the given arguments.
    /// </summary>
    private static async Task<(int Exit, string Out, string Err)> RunProgramAsync(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "TelreLia.dll") },
        };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Both streams start reading before the wait, so a child that writes a lot cannot stall on
        // a full pipe and keep the wait from ending.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // If the process runs longer than sixty seconds, the token cancels the wait and the test
        // fails with a cancellation exception.
        await process.WaitForExitAsync(timeout.Token);
        return (process.ExitCode, await output, await error);
    }

    [Fact]
    public async Task Cli_adds_lists_and_removes_a_plugin_key_on_the_running_server()
    {
        var server = fixture.Server.BaseUrl;
        var pemFile = Path.Combine(fixture.Server.DataDir, "operator.pem");
        // Only the public half of a fresh P-256 key is written, as a SubjectPublicKeyInfo PEM,
        // which is the file format the add command reads.
        using (var key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
        {
            await File.WriteAllTextAsync(pemFile, key.ExportSubjectPublicKeyInfoPem());
        }

        var added = await RunProgramAsync("--mode", "cli", "--server", server, "plugin", "keys", "add", "Operator", pemFile);
        Assert.Equal(0, added.Exit);
        // The key id is taken as the third space-separated word of the add output, so the add
        // message must keep the id in that place.
        var keyId = added.Out.Split(' ', StringSplitOptions.RemoveEmptyEntries)[2];

        var listed = await RunProgramAsync("--mode", "cli", "--server", server, "plugin", "keys", "list");
        Assert.Equal(0, listed.Exit);
        // The list output puts the id and the name on one line, separated by two spaces.
        Assert.Contains($"{keyId}  Operator", listed.Out);

        Assert.Equal(0, (await RunProgramAsync("--mode", "cli", "--server", server, "plugin", "keys", "remove", keyId)).Exit);
        // Once the only key is removed, list prints the empty-list message.
        Assert.Contains("no trusted plugin keys", (await RunProgramAsync("--mode", "cli", "--server", server, "plugin", "keys", "list")).Out);
    }

    [Fact]
    public async Task Cli_errors_end_with_exit_codes_usage_two_and_failure_one()
    {
        var server = fixture.Server.BaseUrl;
        // The add command given a name but no file counts as a usage error: exit code 2 and a
        // usage line on standard error.
        var missing = await RunProgramAsync("--mode", "cli", "--server", server, "plugin", "keys", "add", "Operator");
        Assert.Equal(2, missing.Exit);
        Assert.Contains("usage:", missing.Err);

        var notAKey = Path.Combine(fixture.Server.DataDir, "not-a-key.pem");
        await File.WriteAllTextAsync(notAKey, "not a key");
        // A file that is not a PEM key gets past the CLI but is refused by the server; the CLI
        // reports the HTTP 400 on standard error and exits with 1.
        var refused = await RunProgramAsync("--mode", "cli", "--server", server, "plugin", "keys", "add", "Bad", notAKey);
        Assert.Equal(1, refused.Exit);
        Assert.Contains("400", refused.Err);

        // Removing an id the server does not know also ends with exit code 1.
        Assert.Equal(1, (await RunProgramAsync("--mode", "cli", "--server", server, "plugin", "keys", "remove", "no-such-key")).Exit);
    }

    [Fact]
    public async Task Audio_preflight_and_maintain_deps_end_with_exit_zero()
    {
        // Both modes run without the --server argument and must finish with exit code 0.
        Assert.Equal(0, (await RunProgramAsync("--audio-preflight")).Exit);

        var maintain = await RunProgramAsync("--mode", "maintain-deps");
        Assert.Equal(0, maintain.Exit);
        Assert.Contains("maintain-deps mode", maintain.Out);
    }
}
