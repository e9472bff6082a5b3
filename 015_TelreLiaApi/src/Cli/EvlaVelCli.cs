/*
 * Splits the arguments into an optional --server URL and command words, and checks that the URL is
 * absolute http or https. It then sends plugin keys list, add or remove to the server's key routes
 * over one HttpClient. Results print to standard output. Usage mistakes go to standard error with
 * exit 2, and request failures with exit 1. A non-success status is reported with its code, reason
 * and trimmed body. Unreachable servers and timeouts are caught in RunAsync and also give exit 1.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace TelreLia.Cli;

/// <summary>
/// The program's command line (<c>--mode cli</c>): manages the plugin signing keys of a running
/// server through its <c>/api/v1/plugins/keys</c> routes, since the server's trust store caches
/// its file. <c>--server URL</c> names the server (default the loopback web console port).
/// Exit codes: 0 success, 1 error, 2 usage error.
/// </summary>
public static class EvlaVelCli
{
    /// <summary>The server the commands go to when <c>--server</c> is not given.</summary>
    public const string DefaultServer = "http://127.0.0.1:7474";

    private const string Usage =
        "usage: TelreLia --mode cli [--server URL] plugin keys list | plugin keys add <name> <pem-file> | plugin keys remove <keyId>";

    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    /// <summary>Runs one command line and returns its exit code.</summary>
    public static async Task<int> RunAsync(string[] args)
    {
        var server = DefaultServer;
        var words = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--server")
            {
                if (i + 1 >= args.Length)
                {
                    return UsageError("--server needs a URL");
                }
                server = args[++i];
            }
            else
            {
                words.Add(args[i]);
            }
        }
        if (!Uri.TryCreate(server.TrimEnd('/') + "/", UriKind.Absolute, out var baseUri)
            || (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps))
        {
            return UsageError($"'{server}' is not an http(s) URL");
        }
        if (words.Count < 3 || words[0] != "plugin" || words[1] != "keys")
        {
            return UsageError(null);
        }

        using var http = new HttpClient { BaseAddress = baseUri };
        try
        {
            // Matching on the word count fixes each verb's arity, so "add name" without a file is
            // a usage error.
            return (words[2], words.Count) switch
            {
                ("list", 3) => await ListAsync(http),
                ("add", 5) => await AddAsync(http, words[3], words[4]),
                ("remove", 4) => await RemoveAsync(http, words[3]),
                _ => UsageError(null),
            };
        }
        catch (HttpRequestException ex)
        {
            return Fail($"cannot reach {server}: {ex.Message}");
        }
        catch (TaskCanceledException)
        {
            return Fail($"{server} did not answer in time");
        }
    }

    private static async Task<int> ListAsync(HttpClient http)
    {
        using var response = await http.GetAsync("api/v1/plugins/keys");
        if (!response.IsSuccessStatusCode)
        {
            return await FailAsync(response);
        }
        // A null JSON body is treated as an empty list.
        var keys = await response.Content.ReadFromJsonAsync<List<KeyRow>>(JsonOpts) ?? [];
        if (keys.Count == 0)
        {
            Console.WriteLine("no trusted plugin keys");
        }
        foreach (var key in keys)
        {
            // The "u" format prints the date as, for example, 2020-01-02 03:04:05Z.
            Console.WriteLine($"{key.KeyId}  {key.Name}  {key.AddedAt:u}");
        }
        return 0;
    }

    private static async Task<int> AddAsync(HttpClient http, string name, string pemFile)
    {
        string pem;
        try
        {
            // A file that cannot be read ends with exit 1 before any request is sent.
            pem = await File.ReadAllTextAsync(pemFile);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return Fail($"cannot read {pemFile}: {ex.Message}");
        }
        using var response = await http.PostAsJsonAsync("api/v1/plugins/keys", new { name, publicKeyPem = pem }, JsonOpts);
        if (!response.IsSuccessStatusCode)
        {
            return await FailAsync(response);
        }
        var key = await response.Content.ReadFromJsonAsync<KeyRow>(JsonOpts);
        Console.WriteLine($"added key {key?.KeyId} ({key?.Name})");
        return 0;
    }

    private static async Task<int> RemoveAsync(HttpClient http, string keyId)
    {
        // Escaping keeps a slash or space in the id inside one path segment.
        using var response = await http.DeleteAsync("api/v1/plugins/keys/" + Uri.EscapeDataString(keyId));
        if (!response.IsSuccessStatusCode)
        {
            return await FailAsync(response);
        }
        Console.WriteLine($"removed key {keyId}");
        return 0;
    }

    private static int UsageError(string? problem)
    {
        if (problem is not null)
        {
            Console.Error.WriteLine(problem);
        }
        Console.Error.WriteLine(Usage);
        return 2;
    }

    private static int Fail(string message)
    {
        Console.Error.WriteLine("error: " + message);
        return 1;
    }

    private static async Task<int> FailAsync(HttpResponseMessage response)
    {
        var body = (await response.Content.ReadAsStringAsync()).Trim();
        // For example, a 404 with body "unknown key" prints "error: 404 Not Found: unknown key";
        // an empty body drops the colon part.
        return Fail($"{(int)response.StatusCode} {response.ReasonPhrase}{(body.Length > 0 ? ": " + body : "")}");
    }

    /// <summary>
    /// Only these three fields are read from the JSON. Web options match the server's camelCase
    /// names case-insensitively.
    /// </summary>
    private sealed record KeyRow(string KeyId, string Name, DateTime AddedAt);
}
