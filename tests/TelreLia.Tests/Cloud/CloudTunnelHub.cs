/*
 * Hosts a real Kestrel endpoint on loopback so tests can drive the tunnel over an actual
 * WebSocket. StartAsync builds a slim web app with the shared cloud registrations and maps /tunnel
 * to AcceptAsync. AcceptAsync authenticates the bearer key by hash, wraps the socket in a
 * TunnelConnection and wires up inbound RPCs. It then registers the connection locally, records
 * presence and holds the request open until the connection reports Disconnected. DisposeAsync
 * stops the host within a bounded time.
 */
using System.Net.WebSockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TelreLia.Services.Cloud.Data;
using TelreLia.Services.Cloud.Data.Providers;
using TelreLia.Services.Cloud.Tunnel;

namespace TelreLia.Tests.Cloud;

/// <summary>
/// A cloud node on a free loopback port whose /tunnel endpoint accepts on-prem peers the way a cloud
/// host joins the tunnel classes: server key check, TunnelConnection, inbound RPCs, registry and presence.
/// </summary>
internal sealed class CloudTunnelHub : IAsyncDisposable
{
    private readonly WebApplication _app;

    private CloudTunnelHub(WebApplication app, Uri tunnelUri)
    {
        _app = app;
        TunnelUri = tunnelUri;
    }

    public IServiceProvider Services => _app.Services;
    public Uri TunnelUri { get; }

    public T Get<T>() where T : notnull => _app.Services.GetRequiredService<T>();

    public static async Task<CloudTunnelHub> StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the OS pick a free port, and the real address is read back from app.Urls
        // after start.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        CloudTestServices.AddTo(builder.Services);
        var app = builder.Build();
        app.UseWebSockets();
        app.Map("/tunnel", AcceptAsync);
        await app.StartAsync();
        var http = new Uri(app.Urls.First());
        // Uses the same host and port as the HTTP listener, with the ws scheme and the /tunnel
        // path.
        return new CloudTunnelHub(app, new Uri($"ws://{http.Host}:{http.Port}/tunnel"));
    }

    private static async Task AcceptAsync(HttpContext ctx)
    {
        var sp = ctx.RequestServices;
        // A missing header yields an empty string, which is still hashed and looked up.
        var plaintext = ctx.Request.Headers.Authorization.ToString().Replace("Bearer ", "", StringComparison.Ordinal);
        var key = await sp.GetRequiredService<ServerKeyDataProvider>()
            .FindByKeyHashAsync(sp.GetRequiredService<SecretHasher>().Hash(plaintext));
        // An unknown key and a plain HTTP request both get 401 before any socket is accepted.
        if (key is null || !ctx.WebSockets.IsWebSocketRequest)
        {
            ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }

        WebSocket socket = await ctx.WebSockets.AcceptWebSocketAsync();
        var connection = new TunnelConnection(key.Id, key, socket, sp.GetRequiredService<ILoggerFactory>().CreateLogger("tunnel"))
        {
            RemoteIp = ctx.Connection.RemoteIpAddress?.ToString(),
        };
        // Asynchronous continuations keep the rest of AcceptAsync from running inline inside the
        // Disconnected handler.
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        connection.Disconnected += _ => closed.TrySetResult();
        // The handler is attached and the connection registered before receiving starts, so the
        // first frames find both in place.
        sp.GetRequiredService<TunnelInboundRpcHandler>().Attach(connection);
        var registry = sp.GetRequiredService<ITunnelConnectionRegistry>();
        registry.RegisterLocal(connection);
        await registry.UpsertPresenceAsync(connection);
        connection.StartReceiving(ctx.RequestAborted);
        // Returning earlier would end the request and the socket with it, so the endpoint waits
        // here for the disconnect.
        await closed.Task;
    }

    public async ValueTask DisposeAsync()
    {
        // Stopping is capped at five seconds so an open connection cannot stall test cleanup.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        await _app.StopAsync(cts.Token);
        await _app.DisposeAsync();
    }
}
