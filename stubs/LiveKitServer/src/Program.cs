// Stand-in for the livekit-server program (the binary can't be had): started as `livekit-server --config <yaml>`,
// it answers GET / (health), serves the Twirp RoomService and relays what participants publish over the
// signalling WebSocket of the LiveKit SDK stand-in (stubs/LiveKit/Wire.cs).
using System.Net;
using LiveKitServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

// Only --config is read, and without it the stub exits with 2; livekit-server can also start from
// flags such as --dev or --keys.
var configIndex = Array.IndexOf(args, "--config");
if (configIndex < 0 || configIndex + 1 >= args.Length)
{
    Console.Error.WriteLine("usage: livekit-server --config <livekit.yaml>");
    return 2;
}
ServerConfig config;
try
{
    config = ServerConfig.Parse(File.ReadAllText(args[configIndex + 1]));
}
catch (Exception ex) when (ex is IOException or FormatException or UnauthorizedAccessException)
{
    Console.Error.WriteLine($"could not read config: {ex.Message}");
    return 1;
}

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    var addresses = config.BindAddresses.Count == 0 ? [""] : config.BindAddresses;
    foreach (var address in addresses)
        kestrel.Listen(address.Length == 0 ? IPAddress.Any : IPAddress.Parse(address), config.Port);
});
var app = builder.Build();
var rooms = new RoomRegistry();
var roomService = new RoomServiceApi(rooms, config);

app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(15) });
app.MapGet("/", () => Results.Text("OK"));
app.MapPost("/twirp/livekit.RoomService/{method}", (HttpContext ctx, string method) => roomService.HandleAsync(ctx, method));
// Media frames travel over this signalling WebSocket in the stub; livekit-server carries media
// over WebRTC instead.
app.Map("/rtc", async ctx =>
{
    var token = AccessToken.Verify(ctx.Request.Query["access_token"], config.Keys, out var error);
    if (token is null)
    {
        ctx.Response.StatusCode = 401;
        await ctx.Response.WriteAsync(error);
        return;
    }
    if (!token.Grant("roomJoin") || string.IsNullOrEmpty(token.Room) || token.Identity.Length == 0)
    {
        ctx.Response.StatusCode = 403;
        await ctx.Response.WriteAsync("token does not grant joining a room");
        return;
    }
    if (!ctx.WebSockets.IsWebSocketRequest)
    {
        ctx.Response.StatusCode = 400;
        await ctx.Response.WriteAsync("websocket upgrade required");
        return;
    }
    using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
    var connection = new SignalConnection(socket, rooms, ctx.Request.Query["auto_subscribe"] != "0");
    await connection.RunAsync(token, ctx.RequestAborted);
});
app.Lifetime.ApplicationStopping.Register(() => rooms.CloseAll("server_shutdown"));

try
{
    await app.StartAsync();
}
catch (IOException ex)
{
    Console.Error.WriteLine($"could not start server: {ex.Message}");
    return 1;
}
Console.WriteLine($"livekit-server stand-in listening on port {config.Port} ({config.Keys.Count} key(s))");
await app.WaitForShutdownAsync();
return 0;
