/*
 * Wraps an ASP.NET Core WebApplication and its configuration as one server host. Create builds the
 * app through BuildWebApplication without starting it, StartAsync also starts it, RunAsync runs it
 * until shutdown, and DisposeAsync releases it once.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using TelreLia.Api;
using TelreLia.Core;
using TelreLia.Core.Cluster;
using TelreLia.Io;
using TelreLia.Io.Timecode;
using TelreLia.Scripting;
using TelreLia.Plugins;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using System.Security.Cryptography;
using TelreLia.Io.Ai;
using TelreLia.Io.Audio;
using TelreLia.Io.Intercom;
using TelreLia.Io.Media;
using TelreLia.Io.Network;


namespace TelreLia;

public sealed partial class ShowServer : IAsyncDisposable
{
	private readonly WebApplication _app;
	private readonly ShowServerConfiguration _config;
	private int _disposed;

	public ShowServerConfiguration Configuration => _config;

	public IServiceProvider Services => _app.Services;

	/// <summary>
	/// Resolved from the container on every access, and GetRequiredService throws if no
	/// IClusterService is registered.
	/// </summary>
	public IClusterService Clustering => _app.Services.GetRequiredService<IClusterService>();

	public IClusterTransport ClusterTransport => _app.Services.GetRequiredService<IClusterTransport>();

	public WebApplication App => _app;


	private ShowServer(WebApplication app, ShowServerConfiguration config)
	{
		_app    = app;
		_config = config;
	}

	public static ShowServer Create(ShowServerConfiguration config, string[]? args = null)
	{
		ArgumentNullException.ThrowIfNull(config);
		// Null args become an empty array, so the builder always receives an argument list.
		WebApplication app = BuildWebApplication(config, args ?? Array.Empty<string>());
		return new ShowServer(app, config);
	}

	public static async Task<ShowServer> StartAsync(
		ShowServerConfiguration config,
		string[]?               args = null,
		CancellationToken       ct   = default)
	{
		ShowServer server = Create(config, args);
		// Returns once the host has started, instead of waiting for shutdown as RunAsync does.
		await server._app.StartAsync(ct).ConfigureAwait(false);
		return server;
	}

	public Task RunAsync(CancellationToken ct = default) => _app.RunAsync(ct);

	public Task StopAsync(CancellationToken ct = default) => _app.StopAsync(ct);

	public async ValueTask DisposeAsync()
	{
		// Exchange sets _disposed to 1 and returns its old value atomically, so a repeated or
		// concurrent call sees 1 and skips disposing the app again.
		if (Interlocked.Exchange(ref _disposed, 1) != 0)
		{ return; }
		await _app.DisposeAsync().ConfigureAwait(false);
	}
}
