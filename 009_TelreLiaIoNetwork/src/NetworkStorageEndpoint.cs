using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelreLia.Core.Endpoints;
using TelreLia.Io.Storage;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Network;

/// <summary>
/// Network share (SMB/CIFS) as a first-class endpoint.
/// Host shares are mounted at the OS level; container runtimes receive a bind path.
/// Consumers (playlist, cartwall) run their existing media providers against <see cref="LocalRoot"/>.
/// </summary>
public sealed class NetworkStorageEndpoint : EndpointBase {
	public const string ProviderTypeId = "network-storage";

	private readonly SmbMountService _mounts;
	private readonly INetworkStorageRegistry _registry;
	private readonly ILogger<NetworkStorageEndpoint>? _logger;

	private readonly SmbShareUri _share;
	private string? _localRoot;

	public override EndpointKind Kind => EndpointKind.Custom;
	public override EndpointDirection Direction => EndpointDirection.Input; // pure library access
	public override string ProviderType => ProviderTypeId;

	/// <summary>Resolved root after mount — use this as the directory path for playlist/cartwall items.</summary>
	public string? LocalRoot => _localRoot;

	/// <summary>
	/// Host and share must be non-blank or construction throws; path may be null or blank, which
	/// addresses the share root. The password is kept on the share but left out of Config.
	/// </summary>
	public NetworkStorageEndpoint(
		string name,
		string host,
		string share,
		string path,
		string? username,
		string? password,
		SmbMountService mounts,
		INetworkStorageRegistry registry,
		ILogger<NetworkStorageEndpoint>? logger = null) : base(name) {
		ArgumentException.ThrowIfNullOrWhiteSpace(host);
		ArgumentException.ThrowIfNullOrWhiteSpace(share);
		_mounts = mounts;
		_registry = registry;
		_logger = logger;

		// Separators are trimmed so "/media/" and "media" give the same share, and backslashes in
		// the path become forward slashes.
		_share = new SmbShareUri {
			Host = host.Trim(),
			Share = share.Trim().Trim('/', '\\'),
			Path = (path ?? "").Trim().Trim('/', '\\').Replace('\\', '/'),
			Username = string.IsNullOrWhiteSpace(username) ? null : username.Trim(),
			Password = password
		};

		Config = new Dictionary<string, object?> {
			["host"] = _share.Host,
			["share"] = _share.Share,
			["path"] = _share.Path,
			["username"] = _share.Username ?? ""
		};
	}

	/// <summary>
	/// A second call on an open endpoint returns without remounting. A missing directory sets
	/// Failed and returns without throwing, while any exception sets Failed and is rethrown.
	/// </summary>
	public override async Task OpenAsync(CancellationToken ct = default) {
		if (IsOpen) {
			return;
		}

		try {
			var local = await _mounts.EnsureMountedAsync(_share, ct).ConfigureAwait(false);
			_localRoot = local;
			if (!Directory.Exists(_localRoot)) {
				SetHealth(EndpointHealth.Failed($"Mounted path '{_localRoot}' does not exist — check share and path."));
				return;
			}
			// Verify readable (cifs/bind is lazy)
			_ = Directory.EnumerateFileSystemEntries(_localRoot).Take(1).ToList();
			// IsOpen is set only after the listing succeeds, so a share that mounts but cannot be
			// read never registers.
			IsOpen = true;
			_registry.Register(Id, Name, _localRoot, _share);
			SetHealth(EndpointHealth.Healthy($"Mounted {_share.Host}/{_share.Share}{(string.IsNullOrEmpty(_share.Path) ? "" : "/" + _share.Path)}"));
			_logger?.LogInformation("Network storage '{Name}' ready at {Root}", Name, _localRoot);
		}
		catch (Exception ex) {
			_localRoot = null;
			IsOpen = false;
			var msg = $"Could not mount {_share.Host}/{_share.Share}: {ex.Message}";
			_logger?.LogWarning(ex, "Network storage '{Name}' failed to open", Name);
			SetHealth(EndpointHealth.Failed(msg));
			throw new InvalidOperationException(msg, ex);
		}
	}

	/// <summary>
	/// The registry entry and local root are dropped but nothing is unmounted. Closing twice is
	/// harmless.
	/// </summary>
	public override async Task CloseAsync(CancellationToken ct = default) {
		_registry.Unregister(Id);
		_localRoot = null; // mounts are shared; do not unmount while other endpoints may use the same share
		IsOpen = false;
		SetHealth(EndpointHealth.Offline());
		await Task.CompletedTask;
	}

	/// <summary>
	/// A closed endpoint is not probed; the last recorded health is returned as it stands.
	/// </summary>
	public override async Task<EndpointHealth> CheckHealthAsync(CancellationToken ct = default) {
		if (!IsOpen || string.IsNullOrEmpty(_localRoot)) {
			return Health;
		}

		try {
			// Re-ensure mount on every check — heals stale/failed SMB sessions after NAS outages.
			var local = await _mounts.EnsureMountedAsync(_share, ct).ConfigureAwait(false);
			// The mount can come back at a different local path, so the root and registry entry
			// are refreshed before probing.
			_localRoot = local;
			_registry.Register(Id, Name, _localRoot, _share);
			if (!Directory.Exists(_localRoot)) {
				SetHealth(EndpointHealth.Failed($"Path '{_localRoot}' is no longer reachable."));
				return Health;
			}
			_ = Directory.EnumerateFileSystemEntries(_localRoot).Take(1).ToList();
			// The previous health message is reused, so after a recovery the text may still be an
			// earlier failure message.
			SetHealth(EndpointHealth.Healthy(Health.Message));
		}
		catch (Exception ex) {
			// A listing failure here only degrades the endpoint and is not rethrown, unlike in
			// OpenAsync.
			SetHealth(EndpointHealth.Degraded($"Share not listable: {ex.Message}"));
		}

		return Health;
	}

	public override async ValueTask DisposeAsync() {
		await CloseAsync().ConfigureAwait(false);
	}
}
