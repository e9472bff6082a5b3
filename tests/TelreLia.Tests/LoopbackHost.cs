// Starts a small Kestrel host on 127.0.0.1 and a free port for the tests' stand-ins.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TelreLia.Tests;

internal static class LoopbackHost
{
    /// <summary>
    /// Builds the host (HTTPS with <paramref name="certificate"/> when given), lets <paramref name="map"/>
    /// add its routes, starts it and returns it with its base address.
    /// </summary>
    public static async Task<(WebApplication App, string BaseAddress)> StartAsync(Action<WebApplication> map, X509Certificate2? certificate = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, 0, l =>
        {
            if (certificate != null) l.UseHttps(certificate);
        }));
        var app = builder.Build();
        map(app);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return (app, $"{(certificate != null ? "https" : "http")}://127.0.0.1:{new Uri(address).Port}");
    }
}
