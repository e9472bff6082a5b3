/*
 * Each test starts its own program with TestServer.StartAsync, drives it over HTTP and SignalR,
 * and in some cases restarts it to check what it keeps. The tests cover sign-in and roles, the
 * separate auth switches of the API, mobile and console areas, HTTPS binding from PEM or PFX
 * files, and show export, import and activation. Code, SendAsync and LoginAsync add an optional
 * bearer token to a request and return its status or parsed body. WritePemPair makes a certificate
 * in the server's data folder, and AnswersAsync checks that the HTTPS port serves health with
 * exactly that certificate.
 */
using System.Net;
using System.Net.Http.Headers;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using TelreLia.Tests.Audio;
using TelreLia.Tests.Start;
using static System.Net.HttpStatusCode;

namespace TelreLia.Tests.Program;

/// <summary>The start's jobs that change sign-in, settings or shows: each starts its own program.</summary>
public sealed class ProgramStateTests
{
    [Fact]
    public async Task With_api_auth_required_only_a_logged_in_token_passes_until_logout()
    {
        await using var server = await TestServer.StartAsync();
        var http = server.Http;
        // The first user is created before auth is required, so this request needs no token.
        using (var admin = await http.PostAsJsonAsync("/api/v1/auth/users", new { username = "Stage-Manager", password = "s3cret", role = "super-admin" }))
            Assert.Equal(OK, admin.StatusCode);
        var wav = AudioTestSupport.WriteWav(Path.Combine(server.DataDir, "cue.wav"), 48000, 1, 0.2f, (440, 1));
        var (_, file) = await AudioHttp.UploadAsync(http, wav);
        // The upload above ran without a token; from here on, API routes need a logged-in token.
        using (var put = await http.PutAsJsonAsync("/api/v1/settings", new { apiRequireAuth = true }))
            Assert.Equal(OK, put.StatusCode);

        // Commands now need a token, while health still answers without one.
        Assert.Equal(Unauthorized, await Code(http, "/api/v1/commands"));
        Assert.Equal(OK, await Code(http, "/api/v1/health"));
        // A gRPC content type is no pass; the stream URL a network speaker pulls needs no token.
        using (var forged = await SendAsync(http, HttpMethod.Get, "/api/v1/settings", null,
                   new ByteArrayContent([]) { Headers = { ContentType = new MediaTypeHeaderValue("application/grpc") } }))
            Assert.Equal(Unauthorized, forged.StatusCode);
        // The stream of the uploaded file is fetched without a token.
        Assert.Equal(OK, await Code(http, $"/api/v1/audio/library/{file.Str("id")}/stream"));
        // The wrong password is refused even though the username matches.
        using (var wrong = await http.PostAsJsonAsync("/api/v1/auth/login", new { username = "stage-manager", password = "nope" }))
            Assert.Equal(Unauthorized, wrong.StatusCode);

        // Logging in as stage-manager matches the user created as Stage-Manager, and the me check
        // below shows that the stored casing is kept.
        var token = await LoginAsync(http, "stage-manager", "s3cret");
        var me = await SendAsync<JsonElement>(http, HttpMethod.Get, "/api/v1/auth/me", token);
        Assert.Equal(("Stage-Manager", "super-admin"), (me.GetProperty("username").GetString(), me.GetProperty("role").GetString()));
        Assert.Equal(OK, await Code(http, "/api/v1/commands", token));

        // Without a token, the hub connection fails during the HTTP handshake with
        // HttpRequestException.
        await using (var anonymousHub = new HubConnectionBuilder().WithUrl($"{server.BaseUrl}/hubs/show").Build())
            await Assert.ThrowsAsync<HttpRequestException>(() => anonymousHub.StartAsync());
        // The hub takes the token through AccessTokenProvider, not through the HttpClient's
        // headers.
        await using (var hub = new HubConnectionBuilder()
            .WithUrl($"{server.BaseUrl}/hubs/show", o => o.AccessTokenProvider = () => Task.FromResult<string?>(token)).Build())
        {
            await hub.StartAsync();
            Assert.Equal(HubConnectionState.Connected, hub.State);
        }

        // The super-admin token is needed here because auth is now required for creating users.
        using (var crew = await SendAsync(http, HttpMethod.Post, "/api/v1/auth/users", token,
                   JsonContent.Create(new { username = "crew", password = "pw", role = "operator" })))
        {
            var crewId = (await crew.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
            var crewToken = await LoginAsync(http, "crew", "pw");
            Assert.Equal(OK, await Code(http, "/api/v1/commands", crewToken));
            // Deleting the user also ends that user's token: the next request with it gets 401, so
            // a token is only good while its user exists.
            Assert.Equal(NoContent, await Code(http, $"/api/v1/auth/users/{crewId}", token, HttpMethod.Delete));
            Assert.Equal(Unauthorized, await Code(http, "/api/v1/commands", crewToken));
        }

        // Logout ends the token it was sent with.
        Assert.Equal(OK, await Code(http, "/api/v1/auth/logout", token, HttpMethod.Post));
        Assert.Equal(Unauthorized, await Code(http, "/api/v1/commands", token));
    }

    [Fact]
    public async Task Admin_routes_refuse_an_operator_and_each_area_follows_its_own_auth_switch()
    {
        await using var server = await TestServer.StartAsync();
        var http = server.Http;
        (await http.PostAsJsonAsync("/api/v1/auth/users", new { username = "op", password = "pw" })).EnsureSuccessStatusCode();
        // OP differs from op only in case and is refused as taken, so usernames are compared
        // case-insensitively.
        using (var taken = await http.PostAsJsonAsync("/api/v1/auth/users", new { username = "OP", password = "x" }))
            Assert.Equal(BadRequest, taken.StatusCode);
        using (var unknown = await http.PutAsJsonAsync("/api/v1/auth/users/no-such-user", new { role = "viewer" }))
            Assert.Equal(NotFound, unknown.StatusCode);

        var token = await LoginAsync(http, "op", "pw");
        var me = await SendAsync<JsonElement>(http, HttpMethod.Get, "/api/v1/auth/me", token);
        Assert.Equal("operator", me.GetProperty("role").GetString());
        // An operator token passes auth but is forbidden from user, settings and show
        // administration.
        foreach (var path in new[] { "/api/v1/auth/users", "/api/v1/settings", "/api/v1/shows" })
            Assert.Equal(Forbidden, await Code(http, path, token));

        // API auth stays off while only the mobile switch is turned on, so the mobile settings
        // need a token and commands still do not. mDNS is switched off as well.
        await PutAsync(http, "/api/v1/mobile/settings", new { requireAuth = true, mdnsEnabled = false });
        Assert.Equal(Unauthorized, await Code(http, "/api/v1/mobile/settings"));
        Assert.Equal(OK, await Code(http, "/api/v1/commands"));
        // The console page answers 503 with a body that mentions ./build.sh.
        using (var page = await http.GetAsync("/console/page"))
        {
            Assert.Equal(ServiceUnavailable, page.StatusCode);
            Assert.Contains("./build.sh", await page.Content.ReadAsStringAsync());
        }

        // This PUT needs no token, because only the mobile and console switches are on, not API
        // auth.
        await PutAsync(http, "/api/v1/settings", new { webConsoleRequireAuth = true });
        Assert.Equal(Unauthorized, await Code(http, "/console/page"));
        Assert.Equal(OK, await Code(http, "/api/v1/commands"));
        // With a token the console request gets past auth and reaches the same 503, which shows
        // that the console switch alone gave the 401 above.
        Assert.Equal(ServiceUnavailable, await Code(http, "/console/page", token));
    }

    [Fact]
    public async Task Settings_mobile_settings_and_an_https_binding_from_a_pem_pair_survive_a_restart()
    {
        await using var server = await TestServer.StartAsync();
        var http = server.Http;
        // The certificate files go under the data folder, so the relative paths tls/cert.pem and
        // tls/key.pem in the settings below resolve to them.
        var thumbprint = WritePemPair(Path.Combine(server.DataDir, "tls"));
        var httpsPort = TestServer.FreeTcpPort();

        var put = await (await http.PutAsJsonAsync("/api/v1/settings", new
        {
            webConsoleTitle = "Main stage",
            httpsEnabled = true,
            httpsPort,
            httpsCertPath = "tls/cert.pem",
            httpsCertKeyPath = "tls/key.pem",
        })).Content.ReadFromJsonAsync<JsonElement>();
        // A null httpsError means the certificate pair was accepted.
        Assert.Equal(JsonValueKind.Null, put.GetProperty("httpsError").ValueKind);
        await PutAsync(http, "/api/v1/mobile/settings", new { mdnsEnabled = false, deckRenderIntervalMs = 400 });
        // Binding can lag behind the settings response, so the check is polled until HTTPS serves
        // this certificate.
        Assert.True(await TestServer.WaitUntilAsync(() => AnswersAsync(httpsPort, thumbprint)), "HTTPS health did not answer");

        // The restart checks that the settings were stored, not just held in memory.
        await server.RestartAsync();

        var settings = await http.GetFromJsonAsync<JsonElement>("/api/v1/settings");
        Assert.Equal(("Main stage", true), (settings.GetProperty("webConsoleTitle").GetString(), settings.GetProperty("httpsEnabled").GetBoolean()));
        var mobile = await http.GetFromJsonAsync<JsonElement>("/api/v1/mobile/settings");
        Assert.Equal((400, false), (mobile.GetProperty("deckRenderIntervalMs").GetInt32(), mobile.GetProperty("mdnsEnabled").GetBoolean()));
        // The HTTPS listener comes back after the restart from the stored paths alone, with no new
        // PUT.
        Assert.True(await TestServer.WaitUntilAsync(() => AnswersAsync(httpsPort, thumbprint)), "HTTPS health did not answer after the restart");
        var status = await http.GetFromJsonAsync<JsonElement>("/api/v1/settings/https");
        Assert.Equal((true, httpsPort), (status.GetProperty("active").GetBoolean(), status.GetProperty("port").GetInt32()));
    }

    [Fact]
    public async Task A_bad_certificate_is_reported_and_removes_the_listener_and_a_pfx_binds_with_its_password()
    {
        await using var server = await TestServer.StartAsync();
        var http = server.Http;
        var dir = Path.Combine(server.DataDir, "tls");
        // The good PEM pair is used both for the reset in each loop round and as the source of the
        // PFX.
        var thumbprint = WritePemPair(dir);
        File.WriteAllText(Path.Combine(dir, "garbage.pem"), "-----BEGIN CERTIFICATE-----\nnot a certificate\n-----END CERTIFICATE-----\n");
        using (var pem = X509Certificate2.CreateFromPemFile(Path.Combine(dir, "cert.pem"), Path.Combine(dir, "key.pem")))
            File.WriteAllBytes(Path.Combine(dir, "cert.pfx"), pem.Export(X509ContentType.Pfx, "pfx-pw"));
        var port = TestServer.FreeTcpPort();
        // Sends one HTTPS settings change on the fixed port and returns the httpsError text, which
        // is null when the change was accepted.
        async Task<string?> ApplyAsync(bool enabled, string cert, string key, string password = "")
        {
            using var put = await http.PutAsJsonAsync("/api/v1/settings", new
            {
                httpsEnabled = enabled, httpsPort = port, httpsCertPath = cert, httpsCertKeyPath = key, httpsCertPassword = password,
            });
            return (await put.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("httpsError").GetString();
        }

        // The four bad cases are a missing certificate file, a PEM file with no valid certificate,
        // a certificate with no key path, and a PFX with the wrong password.
        foreach (var (cert, key, password) in new[]
                 { ("tls/missing.pem", "tls/key.pem", ""), ("tls/garbage.pem", "tls/key.pem", ""), ("tls/cert.pem", "", ""), ("tls/cert.pfx", "", "wrong") })
        {
            // Each round first restores the good pair and waits for it to bind, so every bad case
            // has to take down a listener that is really running.
            Assert.Null(await ApplyAsync(true, "tls/cert.pem", "tls/key.pem"));
            Assert.True(await TestServer.WaitUntilAsync(() => AnswersAsync(port, thumbprint)), "the good pair did not bind");
            // A bad certificate must give a non-empty error even though HTTPS stays enabled in the
            // request.
            Assert.False(string.IsNullOrEmpty(await ApplyAsync(true, cert, key, password)), cert + " gave no httpsError");
            var status = await http.GetFromJsonAsync<JsonElement>("/api/v1/settings/https");
            Assert.False(status.GetProperty("active").GetBoolean());
            // The listener must go away, not keep serving the previous certificate.
            Assert.True(await TestServer.WaitUntilAsync(async () => !await AnswersAsync(port, thumbprint)), cert + " left the listener");
        }

        // A PFX needs no key path; the right password alone makes it bind.
        Assert.Null(await ApplyAsync(true, "tls/cert.pfx", "", "pfx-pw"));
        Assert.True(await TestServer.WaitUntilAsync(() => AnswersAsync(port, thumbprint)), "the PFX did not bind");
        // Disabling HTTPS is accepted with no error and the listener closes.
        Assert.Null(await ApplyAsync(false, "tls/cert.pfx", "", "pfx-pw"));
        Assert.True(await TestServer.WaitUntilAsync(async () => !await AnswersAsync(port, thumbprint)), "HTTPS off left the listener");
    }

    [Fact]
    public async Task First_start_writes_the_manifest_and_an_exported_show_imports_as_a_second_show_that_opens()
    {
        // The manifest is deleted before the program starts, so the check below proves the first
        // start writes it again.
        await using var server = await TestServer.StartAsync(
            prepare: dir => File.Delete(Path.Combine(dir, "shows", "shows.json")));
        var http = server.Http;
        var manifestPath = Path.Combine(server.DataDir, "shows", "shows.json");
        Assert.True(File.Exists(manifestPath));
        var shows = await http.GetFromJsonAsync<JsonElement>("/api/v1/shows");
        Assert.Equal("default", shows.GetProperty("activeShowId").GetString());
        // The title is set before the export, so the package carries this value.
        await PutAsync(http, "/api/v1/settings", new { webConsoleTitle = "Exported show" });

        using var export = await http.GetAsync("/api/v1/shows/default/package");
        Assert.Equal("application/zip", export.Content.Headers.ContentType?.MediaType);
        var zip = await export.Content.ReadAsByteArrayAsync();
        // The name comes from the query string, and Tour%20copy decodes to Tour copy.
        using var import = await http.PostAsync("/api/v1/shows/package?name=Tour%20copy", new ByteArrayContent(zip));
        var entry = await import.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Tour copy", entry.GetProperty("name").GetString());
        var copyId = entry.GetProperty("id").GetString()!;

        shows = await http.GetFromJsonAsync<JsonElement>("/api/v1/shows");
        Assert.Equal(2, shows.GetProperty("shows").GetArrayLength());
        // Importing adds a show but does not switch to it.
        Assert.Equal("default", shows.GetProperty("activeShowId").GetString());
        // This change goes to the default show after the export, so it must not reach the copy.
        await PutAsync(http, "/api/v1/settings", new { webConsoleTitle = "Changed after export" });
        await PutAsync(http, "/api/v1/shows/active", new { id = copyId });

        await server.RestartAsync();

        // After the restart the active show is the copy, and its title is the exported one, so
        // settings are stored per show.
        var settings = await http.GetFromJsonAsync<JsonElement>("/api/v1/settings");
        Assert.Equal("Exported show", settings.GetProperty("webConsoleTitle").GetString());
        Assert.Equal(copyId, (await http.GetFromJsonAsync<JsonElement>("/api/v1/shows")).GetProperty("activeShowId").GetString());
    }

    [Fact]
    public async Task Show_routes_answer_404_for_an_unknown_show_and_400_for_a_package_that_is_no_zip_or_escapes_its_folder()
    {
        await using var server = await TestServer.StartAsync();
        var http = server.Http;
        Assert.Equal(NotFound, await Code(http, "/api/v1/shows/nope/package"));
        using (var active = await http.PutAsJsonAsync("/api/v1/shows/active", new { id = "nope" }))
            Assert.Equal(NotFound, active.StatusCode);
        // A body that is not a zip archive is refused with 400.
        using (var import = await http.PostAsync("/api/v1/shows/package", new StringContent("not a zip")))
            Assert.Equal(BadRequest, import.StatusCode);
        var escaping = new MemoryStream();
        // Builds a zip whose single entry has a relative path that climbs out of the show folder.
        using (var zip = new ZipArchive(escaping, ZipArchiveMode.Create, leaveOpen: true))
        using (var writer = new StreamWriter(zip.CreateEntry("../escaped.txt").Open()))
            writer.Write("outside");
        using (var import = await http.PostAsync("/api/v1/shows/package", new ByteArrayContent(escaping.ToArray())))
            Assert.Equal(BadRequest, import.StatusCode);
        // The refused import must not have written the entry one level up, into the shows folder.
        Assert.False(File.Exists(Path.Combine(server.DataDir, "shows", "escaped.txt")));

        var shows = await http.GetFromJsonAsync<JsonElement>("/api/v1/shows");
        Assert.Equal(1, shows.GetProperty("shows").GetArrayLength());
        // Neither refused import left a show folder behind: only the default one remains.
        Assert.Single(Directory.GetDirectories(Path.Combine(server.DataDir, "shows")));
    }

    /// <summary>
    /// Logs in and returns the token from the response; a failed login throws instead of returning.
    /// </summary>
    private static async Task<string> LoginAsync(HttpClient http, string username, string password)
    {
        using var login = await http.PostAsJsonAsync("/api/v1/auth/login", new { username, password });
        login.EnsureSuccessStatusCode();
        return (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString()!;
    }

    /// <summary>
    /// Sends a PUT without a token and throws on any status other than success.
    /// </summary>
    private static async Task PutAsync(HttpClient http, string path, object body)
    {
        using var response = await http.PutAsJsonAsync(path, body);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Sends a request with an optional bearer token, GET unless another method is given, and
    /// returns only its status code.
    /// </summary>
    private static async Task<HttpStatusCode> Code(HttpClient http, string path, string? token = null, HttpMethod? method = null)
    {
        using var response = await SendAsync(http, method ?? HttpMethod.Get, path, token);
        return response.StatusCode;
    }

    /// <summary>
    /// The caller owns the returned response and has to dispose it; the header is only set when a
    /// token is given.
    /// </summary>
    private static async Task<HttpResponseMessage> SendAsync(HttpClient http, HttpMethod method, string path, string? token,
        HttpContent? content = null)
    {
        using var request = new HttpRequestMessage(method, path) { Content = content };
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await http.SendAsync(request);
    }

    /// <summary>
    /// Throws on a status other than success; otherwise reads the body as JSON of type T.
    /// </summary>
    private static async Task<T> SendAsync<T>(HttpClient http, HttpMethod method, string path, string token)
    {
        using var response = await SendAsync(http, method, path, token);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    /// <summary>Writes a self-signed certificate for 127.0.0.1 as cert.pem and key.pem; returns its thumbprint.</summary>
    private static string WritePemPair(string dir)
    {
        Directory.CreateDirectory(dir);
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=telrelia-test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(san.Build());
        // Valid from a day before now to seven days after, so it is already valid when the test
        // connects.
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(7));
        File.WriteAllText(Path.Combine(dir, "cert.pem"), cert.ExportCertificatePem());
        File.WriteAllText(Path.Combine(dir, "key.pem"), key.ExportPkcs8PrivateKeyPem());
        return cert.Thumbprint;
    }

    /// <summary>Whether the HTTPS port answers health with the certificate of <paramref name="thumbprint"/> (a new connection each time).</summary>
    private static async Task<bool> AnswersAsync(int port, string thumbprint)
    {
        // The validation callback accepts only the expected certificate. A listener that serves
        // any other certificate fails the TLS handshake, and that counts as not answering.
        using var https = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, _, _) => cert?.Thumbprint == thumbprint,
        }) { Timeout = TimeSpan.FromSeconds(5) };
        try
        {
            using var health = await https.GetAsync($"https://127.0.0.1:{port}/api/v1/health");
            return health.StatusCode == OK;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }
}
