/*
 * Listens for OSC packets on a UDP socket and turns each decoded message into a command-bus call.
 * OpenAsync binds the socket and starts ReceiveLoopAsync, which hands each datagram to
 * ProcessPacket; bundles are split by ProcessBundle, and every parsed message is logged, raised
 * through MessageReceived and passed, without being awaited, to DispatchToCommandBusAsync. That
 * method routes /script/ addresses directly, maps /bpss/ addresses through ResolveOscCommand, and
 * drops commands whose module (from ModuleForCommand) is not in EnabledModules before ExecuteAsync
 * calls the bus. CloseAsync cancels the token before closing the socket, and DisposeAsync closes
 * before disposing.
 */
using System.Net;
using System.Net.Sockets;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using TelreLia.Core.Commands;
using TelreLia.Core.Endpoints;

namespace TelreLia.Io.Network;

/// <summary>
/// OSC-over-UDP input endpoint. Inbound OSC messages (single or bundled) are
/// decoded and dispatched to the command bus:
///
///   • <c>/bpss/&lt;command-path-with-slashes&gt;</c>  —  command bus call, resolved by
///     <see cref="ResolveOscCommand"/>. Unmatched paths map to the command id with
///     '/' replaced by '.' and the OSC arguments as arg0..argN.
///   • <c>/script/&lt;tail&gt;</c> — <c>script.osc-trigger</c> with the address as path.
///
/// Commands belonging to a module not listed in <see cref="EnabledModules"/> are ignored.
/// </summary>
public class OscEndpoint : EndpointBase, IControlEndpoint, IHostedService
{
	private readonly ICommandBus _commandBus;
	private readonly ILogger<OscEndpoint>? _logger;
	private readonly IEndpointMessageLog? _messageLog;
	/// <summary>
	/// When true, OpenAsync rethrows a socket bind failure as InvalidOperationException after
	/// recording the Failed health; when false the failure is only visible through health and the
	/// logger.
	/// </summary>
	private readonly bool _throwOnBindFailure;

	/// <summary>Feature modules an OSC endpoint can expose.</summary>
	public static class Modules
	{
		/// <summary>
		/// Module names are matched case-insensitively through EnabledModules; ModuleForCommand
		/// maps a command id prefix such as "dmx." to one of these values.
		/// </summary>
		public const string Dmx = "dmx";
		public const string Audio = "audio";
		public const string Timecode = "timecode";
		public const string Scripts = "scripts";
		public const string Plugin = "plugin";
		public const string Mcp = "mcp";

		/// <summary>All feature modules — the defaults for a new endpoint.</summary>
		public static readonly string[] All = [Dmx, Audio, Timecode, Scripts, Plugin, Mcp];
	}

	/// <summary>
	/// Created together in OpenAsync and stopped by CloseAsync; the receive loop re-reads _client
	/// on every iteration and stops once it is null or the token is cancelled.
	/// </summary>
	private UdpClient? _client;
	private CancellationTokenSource? _cts;
	private Task? _receiveTask;

	public override EndpointKind Kind => EndpointKind.Osc;
	public override EndpointDirection Direction => EndpointDirection.Input;
	public override string ProviderType => "osc-udp";
	/// <summary>
	/// A port of 0 makes OpenAsync a no-op that reports healthy without binding anything.
	/// </summary>
	public int Port { get; }
	public string BindAddress { get; }

	/// <summary>The subset of command-bus modules this endpoint may control
	/// (see <see cref="Modules"/>). Commands belonging to any other module are
	/// ignored.</summary>
	public IReadOnlySet<string> EnabledModules { get; }

	/// <summary>Fires after a message is decoded from the wire. Useful for
	/// custom address-directed handling that doesn't fit the command-bus
	/// pattern.</summary>
	public event EventHandler<OscMessageReceivedEventArgs>? MessageReceived;

	public OscEndpoint(int port, ICommandBus commandBus,
		ILogger<OscEndpoint>? logger = null, string? name = null,
		string? bindAddress = "0.0.0.0", IEnumerable<string>? enabledModules = null,
		bool throwOnBindFailure = false, IEndpointMessageLog? messageLog = null) : base(name ?? "OSC UDP")
	{
		Port = port;
		BindAddress = string.IsNullOrWhiteSpace(bindAddress) ? "0.0.0.0" : bindAddress.Trim();
		// A null list enables every module, while an empty list enables none; commands that
		// ModuleForCommand maps to no module, such as endpoint.start, still pass the filter either
		// way.
		EnabledModules = new HashSet<string>(enabledModules ?? Modules.All,
			StringComparer.OrdinalIgnoreCase);
		_throwOnBindFailure = throwOnBindFailure;
		_commandBus = commandBus;
		_logger = logger;
		_messageLog = messageLog;
	}

	public override Task OpenAsync(CancellationToken ct = default)
	{
		// Repeat calls while open return immediately, so a second socket is never bound on the
		// same endpoint.
		if (IsOpen) return Task.CompletedTask;
		// Port 0 = unconfigured sentinel. Report a no-op instead of binding
		// an arbitrary ephemeral port.
		if ( Port == 0 )
		{
			// IsOpen stays false here, so later OpenAsync calls repeat this same no-op check.
			SetHealth( Core.Endpoints.EndpointHealth.Healthy( "No-op (port 0)" ) );
			return Task.CompletedTask;
		}
		try
		{
			// This InvalidOperationException is not a SocketException, so the catch below does not
			// handle it and it reaches the caller whatever _throwOnBindFailure is set to.
			if ( !IPAddress.TryParse( BindAddress, out var ip ) )
				throw new InvalidOperationException( $"'{BindAddress}' is not a valid listening interface address." );
			var endpoint = new IPEndPoint( ip, Port );
			_client = new UdpClient( endpoint );
			// Linked to the caller's token, so either that token or CloseAsync's Cancel stops the
			// receive loop.
			_cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
			// Not awaited: the loop runs in the background, and its task is kept so CloseAsync can
			// wait for it to finish.
			_receiveTask = ReceiveLoopAsync(_cts.Token);
			IsOpen = true;
			SetHealth(Core.Endpoints.EndpointHealth.Healthy($"Listening on {BindAddress}:{Port} (UDP)"));
			_logger?.LogInformation("OSC server started on {Bind}:{Port} (UDP)", BindAddress, Port);
		}
		catch ( SocketException ex )
		{
			// A bind failure is reported through the endpoint health; it is only
			// rethrown when the endpoint was configured to do so.
			var message = ex.SocketErrorCode == SocketError.AddressAlreadyInUse
				? $"UDP port {Port} on {BindAddress} is already in use — another OSC endpoint " +
				  $"(or the built-in OSC server) is listening there. Choose a different port or interface."
				: $"Could not bind {BindAddress}:{Port}: {ex.Message}";
			// AddressAlreadyInUse gets a dedicated message because it is the usual cause when two
			// endpoints share a port; every other socket error carries the exception text.
			_logger?.LogWarning(ex, "OSC server could not bind to {Bind}:{Port}", BindAddress, Port);
			SetHealth(Core.Endpoints.EndpointHealth.Failed(message));
			if ( _throwOnBindFailure )
				throw new InvalidOperationException( message, ex );
		}
		return Task.CompletedTask;
	}

	public override async Task CloseAsync(CancellationToken ct = default)
	{
		// Cancelling before closing the socket lets the loop leave through its cancellation catch,
		// rather than meeting the closed socket while the token is still live and logging that as
		// a receive error.
		try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
		_client?.Close();
		// Waiting for the loop ensures no packet is still being processed once IsOpen is false;
		// the exceptions a cancelled or closed socket raises are swallowed.
		if (_receiveTask is not null) try { await _receiveTask; } catch (OperationCanceledException) { } catch (ObjectDisposedException) { }
		IsOpen = false;
		SetHealth(Core.Endpoints.EndpointHealth.Offline());
	}

	/// <summary>
	/// Host start and stop map directly onto the endpoint's open and close, so the same instance
	/// can run as a hosted service.
	/// </summary>
	Task IHostedService.StartAsync(CancellationToken cancellationToken) => OpenAsync(cancellationToken);
	Task IHostedService.StopAsync(CancellationToken cancellationToken) => CloseAsync(cancellationToken);

	private async Task ReceiveLoopAsync(CancellationToken ct)
	{
		// The catch blocks below end the loop only on cancellation or an interrupted socket; any
		// other failure is logged and the next receive is attempted.
		while (!ct.IsCancellationRequested && _client is not null)
		{
			try
			{
				var result = await _client.ReceiveAsync(ct);
				// Processing runs inline, so the next datagram is not read until this one has been
				// parsed and its dispatches started.
				ProcessPacket(result.Buffer, result.RemoteEndPoint);
			}
			catch (OperationCanceledException) { break; }
			catch (SocketException ex) when (ex.SocketErrorCode == SocketError.Interrupted) { break; }
			catch (Exception ex) { _logger?.LogWarning(ex, "OSC receive error"); }
		}
	}

	/// <summary>
	/// Any exception from parsing, from a MessageReceived handler or from ProcessBundle lands in
	/// the catch below, so one bad packet never ends the receive loop.
	/// </summary>
	private void ProcessPacket (byte[] data, IPEndPoint remote)
	{
		try
		{
			// OSC bundle: starts with "#bundle\0" (0x23). A bundle's elements
			// are each themselves OSC messages with a 4-byte length prefix.
			if ( data.Length > 8 && data[ 0 ] == (byte)'#' )
			{
				// Only the first byte is checked here; ProcessBundle assumes the fixed 16-byte
				// header that follows.
				ProcessBundle( data, remote );
				return;
			}
			var msg = OscMessage.Parse( data );
			if ( msg is not null )
			{
				_logger?.LogDebug( "OSC received: {Address} from {Remote}", msg.Address, remote );
				// Every message is written to the message log before the event fires and before
				// dispatch starts.
				LogReceived( msg, remote );
				MessageReceived?.Invoke( this, new OscMessageReceivedEventArgs( msg, remote ) );
				// The dispatch task is discarded, so the receive path does not wait for the
				// command; ExecuteAsync catches bus exceptions itself.
				_ = DispatchToCommandBusAsync( msg );
			}
			else
			{
				// A null from OscMessage.Parse is treated as an unrecognized packet rather than an
				// error.
				LogInfo( $"Unrecognized OSC packet ({data.Length} bytes) from {remote}" );
			}
		}
		catch ( Exception ex )
		{
			_logger?.LogWarning( ex, "Failed to parse OSC packet" );
			LogInfo( $"Parse failure from {remote}: {ex.Message}" );
		}
	}

	private void ProcessBundle (byte[] data, IPEndPoint remote)
	{
		// Walk length-prefixed bundle elements (int32 big-endian length + OSC
		// message), skipping the "#bundle" string + 8-byte timetag header.
		int pos = 16;
		// Example: with a 20-byte element, the length is read at offsets 16 to 19, the element is
		// copied from 20 to 39, and pos moves on to 40 for the next element.
		while ( pos < data.Length )
		{
			if ( pos + 4 > data.Length ) break;
			var lenBytes = data.Skip(pos).Take(4).ToArray();
			// OSC lengths are big-endian, so the bytes are reversed on little-endian hosts before
			// conversion; 00 00 00 14 then reads as 20.
			if ( BitConverter.IsLittleEndian ) Array.Reverse( lenBytes );
			int length = BitConverter.ToInt32( lenBytes );
			pos += 4;
			// A non-positive length or one running past the packet ends the walk, and any elements
			// after it are dropped; elements already handled stay dispatched.
			if ( pos + length > data.Length || length <= 0 ) break;
			var elem = new byte[ length ];
			Array.Copy( data, pos, elem, 0, length );
			pos += length;
			// Each element is parsed as a single message with OscMessage.Parse; this method does
			// not call itself on an element.
			var msg = OscMessage.Parse( elem );
			if ( msg is not null )
			{
				LogReceived( msg, remote );
				MessageReceived?.Invoke( this, new OscMessageReceivedEventArgs( msg, remote ) );
				// As with single messages, each element's dispatch is started without waiting, so
				// commands from one bundle can overlap.
				_ = DispatchToCommandBusAsync( msg );
			}
			else
			{
				LogInfo( $"Unrecognized OSC bundle element ({length} bytes) from {remote}" );
			}
		}
	}

	private async Task DispatchToCommandBusAsync(OscMessage msg)
	{
		// Script endpoint: /script/<tail> → script.osc-trigger, with the full
		// address as "path" and the OSC arguments as arg0..argN.
		if ( msg.Address.StartsWith( "/script/", StringComparison.OrdinalIgnoreCase ) )
		{
			// Scripts are filtered here by module name directly because this branch bypasses
			// ResolveOscCommand and ModuleForCommand.
			if ( !EnabledModules.Contains( Modules.Scripts ) )
			{
				_logger?.LogDebug( "OSC {Address} ignored: Scripts module disabled on endpoint {Name}",
					msg.Address, Name );
				LogInfo( "ignored (module scripts disabled)" );
				return;
			}
			// Example: "/script/go" with arguments [1, "x"] yields { path = "/script/go", arg0 =
			// 1, arg1 = "x" }.
			var scriptArgs = new Dictionary<string, object?> { ["path"] = msg.Address };
			for ( int i = 0; i < msg.Arguments.Count; i++ )
				scriptArgs[ $"arg{i}" ] = msg.Arguments[ i ];
			await ExecuteAsync( "script.osc-trigger", scriptArgs, msg.Address );
			return;
		}
		// Addresses outside /script/ and /bpss/ are logged and never reach the bus or the module
		// filter.
		if ( !msg.Address.StartsWith( "/bpss/", StringComparison.OrdinalIgnoreCase ) )
		{
			LogInfo( $"no mapping for {msg.Address}" );
			return;
		}

		var (commandId, args) = ResolveOscCommand( msg );
		// A null id comes only from an unrecognized playlist verb; every other unmatched path
		// falls back to the dotted default id.
		if ( commandId is null )
		{
			LogInfo( $"no mapping for {msg.Address}" );
			return;
		}
		var module = ModuleForCommand( commandId );
		// A null module means no filter applies, so endpoint.* and intercom.* ids, and dotted ids
		// with unlisted prefixes, are always executed.
		if ( module is not null && !EnabledModules.Contains( module ) )
		{
			_logger?.LogDebug( "OSC {Address} ignored: {Module} module disabled on endpoint {Name}",
				msg.Address, module, Name );
			LogInfo( $"ignored (module {module} disabled)" );
			return;
		}
		await ExecuteAsync( commandId, args, msg.Address );
	}

	private async Task ExecuteAsync (string commandId, Dictionary<string, object?> args, string address)
	{
		try
		{
			// Runs with the system show context and no cancellation token, so closing the endpoint
			// does not cancel a command that is already running.
			var result = await _commandBus.ExecuteAsync( commandId, args, ShowContext.System, CancellationToken.None );
			if (!result.Success)
			{
				_logger?.LogDebug("OSC command {Id} failed: {Error}", commandId, result.Error);
				// The bus error text is preferred; when it is null, the command id is logged
				// instead.
				LogInfo($"command failed: {result.Error ?? commandId}");
			}
			else LogInfo( $"dispatched {commandId}" );
		}
		catch (Exception ex)
		{
			_logger?.LogWarning(ex, "OSC command dispatch error for {Address}", address);
			LogInfo( $"command failed: {ex.Message}" );
		}
	}

	private void LogReceived (OscMessage msg, IPEndPoint remote)
	{
		var argStr = FormatArgs( msg.Arguments );
		LogInfo( $"Received {msg.Address} {argStr} from {remote}" );
	}

	private void LogInfo (string message)
	{
		// The endpoint's Id tags each log line; with no log configured, all LogInfo calls do
		// nothing.
		_messageLog?.Write( Id, "Info", message );
	}

	private static string FormatArgs (IReadOnlyList<object?> arguments)
	{
		// Example: arguments [3, "go", 0.5f] format as [3, "go", 0.5], and an empty list formats
		// as "(no args)".
		if ( arguments.Count == 0 ) return "(no args)";
		return "[" + string.Join( ", ", arguments.Select( FormatArg ) ) + "]";
	}

	/// <summary>
	/// Floats and doubles use the invariant culture, so 0.5 always prints with a dot regardless of
	/// the host locale; strings are quoted to show empty or padded values.
	/// </summary>
	private static string FormatArg (object? value) => value switch
	{
		null => "null",
		string s => $"\"{s}\"",
		bool b => b ? "true" : "false",
		float f => f.ToString(System.Globalization.CultureInfo.InvariantCulture),
		double d => d.ToString(System.Globalization.CultureInfo.InvariantCulture),
		_ => value.ToString() ?? "null",
	};

	/// <summary>Returns the feature module (see <see cref="Modules"/>) a command id
	/// belongs to, or null when it belongs to none.</summary>
	public static string? ModuleForCommand (string commandId)
	{
		// Checks run in order with a trailing dot, so "dmxfoo.x" maps to no module while "DMX.set"
		// maps to dmx.
		if ( commandId.StartsWith( "dmx.", StringComparison.OrdinalIgnoreCase ) ) return Modules.Dmx;
		if ( commandId.StartsWith( "audio.", StringComparison.OrdinalIgnoreCase ) ) return Modules.Audio;
		if ( commandId.StartsWith( "timecode.", StringComparison.OrdinalIgnoreCase ) ) return Modules.Timecode;
		if ( commandId.StartsWith( "script.", StringComparison.OrdinalIgnoreCase ) ) return Modules.Scripts;
		if ( commandId.StartsWith( "plugin.", StringComparison.OrdinalIgnoreCase ) ) return Modules.Plugin;
		if ( commandId.StartsWith( "mcp.", StringComparison.OrdinalIgnoreCase ) ) return Modules.Mcp;
		return null;
	}

	/// <summary>Mapping from an OSC address (the part after the <c>/bpss/</c> prefix)
	/// to a command id and its arguments.
	///
	///   dmx/virtual/&lt;endpointId&gt;/set arg[channel, value]      → dmx.virtual.set
	///   dmx/virtual/&lt;endpointId&gt;/set-bulk                     → dmx.virtual.set-bulk
	///   timecode/&lt;name&gt;/&lt;action&gt;                              → timecode.* (see NormalizeTimecodeAction)
	///   timecode/{create,list}                                → timecode.create / timecode.list
	///   endpoint/&lt;id&gt;/{start,stop}                            → endpoint.start / endpoint.stop
	///   audio/cartwall/&lt;page&gt;/&lt;row&gt;/&lt;col&gt;/down                → audio.cartwall.trigger (action=down)
	///   audio/cartwall/&lt;page&gt;/&lt;row&gt;/&lt;col&gt;/up                  → audio.cartwall.release
	///   audio/cartwall/&lt;page&gt;/&lt;row&gt;/&lt;col&gt;/…/trigger             → audio.cartwall.trigger
	///   audio/playlist/&lt;playlistId&gt;/item/&lt;itemId&gt;/play          → audio.playlist.playItem
	///   audio/playlist/&lt;playlistId&gt;/{start,stop,next,prev}     → audio.playlist.*
	///   audio/player/&lt;playerId&gt;/{stop,pause,resume,volume,fade} → audio.*
	///   audio/library/&lt;name&gt;/preview                           → audio.play { file }
	///   audio/&lt;endpointId&gt;/volume                              → audio.mixer.setMasterVolume
	///   audio/&lt;endpointId&gt;/delay                               → audio.mixer.setOutputDelay
	///   audio/&lt;endpointId&gt;/tone/{start,stop}                   → audio.tone.start / audio.tone.stop
	///   intercom/llm/&lt;bindingId&gt;/&lt;action&gt;                      → intercom.llm.listen
	///
	/// Anything else maps to the path with '/' replaced by '.' and the OSC
	/// arguments as arg0..argN.</summary>
	public static (string? commandId, Dictionary<string, object?> args) ResolveOscCommand (OscMessage msg)
	{
		// The caller has already checked the prefix case-insensitively, so this removes exactly
		// six characters whatever their case.
		var path = msg.Address.Substring("/bpss/".Length);
		// Patterns are tried in order and the first match wins, so more specific shapes must stay
		// above broader ones that share a prefix.
		var parts = path.Split('/');
		var args = new Dictionary<string, object?>();

		// dmx/virtual/{endpointId}/set → dmx.virtual.set
		if ( parts.Length >= 4 && string.Equals( parts[ 0 ], "dmx", StringComparison.OrdinalIgnoreCase ) &&
		     string.Equals( parts[ 1 ], "virtual", StringComparison.OrdinalIgnoreCase ) &&
		     string.Equals( parts[ 3 ], "set", StringComparison.OrdinalIgnoreCase ) )
		{
			args["endpointId"] = parts[2];
			// Example: "/bpss/dmx/virtual/u1/set" with [5, 255] yields endpointId u1, channel 5,
			// value 255; with a single argument only channel is set.
			if (msg.Arguments.Count >= 2) { args["channel"] = msg.Arguments[0]; args["value"] = msg.Arguments[1]; }
			else if (msg.Arguments.Count == 1) args["channel"] = msg.Arguments[0];
			return ("dmx.virtual.set", args);
		}

		// dmx/virtual/{endpointId}/set-bulk → dmx.virtual.set-bulk
		// Dynamically maps OSC arguments to args.arg0, arg1, etc.
		if ( parts.Length >= 4 && string.Equals( parts[ 0 ], "dmx", StringComparison.OrdinalIgnoreCase ) &&
		     string.Equals( parts[ 1 ], "virtual", StringComparison.OrdinalIgnoreCase ) &&
		     string.Equals( parts[ 3 ], "set-bulk", StringComparison.OrdinalIgnoreCase ) )
		{
			args["endpointId"] = parts[ 2 ];
			for ( int i = 0; i < msg.Arguments.Count; i++ )
				args[ $"arg{i}" ] = msg.Arguments[ i ];
			return ("dmx.virtual.set-bulk", args);
		}

		// new-style: timecode/<name>/<action> — the timecode name becomes arg0,
		// the OSC arguments follow as arg1..argN.
		if (parts.Length >= 3 && string.Equals(parts[0], "timecode", StringComparison.OrdinalIgnoreCase))
		{
			var tcName = parts[1];
			// The action is lowercased first, so "gotoAndPlay" matches "gotoandplay"; an unknown
			// action falls through, and after the later checks such as "timecode/main/foo" becomes
			// "timecode.main.foo".
			var newAction = NormalizeTimecodeAction(parts[2].ToLowerInvariant());
			if (newAction is not null)
			{
				// Example: "/bpss/timecode/main/goto" with ["01:00:00:00"] yields arg0 "main",
				// arg1 "01:00:00:00" and id timecode.goto.
				args["arg0"] = tcName;
				for (int i = 0; i < msg.Arguments.Count; i++)
					args[$"arg{i + 1}"] = msg.Arguments[i];
				return (newAction, args);
			}
		}

		// timecode/create | /timecode/list — OSC arguments passed as arg0..argN.
		if ( parts.Length == 2 && string.Equals( parts[ 0 ], "timecode", StringComparison.OrdinalIgnoreCase ) )
		{
			var action = parts[1].ToLowerInvariant();
			if ( action == "create" || action == "list" )
			{
				for (int i = 0; i < msg.Arguments.Count; i++)
					args[$"arg{i}"] = msg.Arguments[i];
				return ($"timecode.{action}", args);
			}
		}

		// endpoint/<id>/<action> — Endpoint start/stop commands
		if (parts.Length >= 3 && string.Equals(parts[0], "endpoint", StringComparison.OrdinalIgnoreCase))
		{
			var endpointId = parts[1];
			var action = parts[2].ToLowerInvariant();
			// Any other verb falls through to the later patterns and usually ends in the dotted
			// default id.
			if (action == "start" || action == "stop")
			{
				args["endpointId"] = endpointId;
				return ($"endpoint.{action}", args);
			}
		}

		// audio/cartwall/<page>/<row>/<col>/<action>
		// down → audio.cartwall.trigger (action=down); up → audio.cartwall.release.
		if (parts.Length >= 6
			&& string.Equals(parts[0], "audio", StringComparison.OrdinalIgnoreCase)
			&& string.Equals(parts[1], "cartwall", StringComparison.OrdinalIgnoreCase)
			&& string.Equals(parts[5], "down", StringComparison.OrdinalIgnoreCase))
		{
			// Page, row and column are passed as the raw path strings; no numeric conversion
			// happens here.
			args["pageId"] = parts[2];
			args["row"] = parts[3];
			args["col"] = parts[4];
			args["action"] = "down";
			return ("audio.cartwall.trigger", args);
		}
		if (parts.Length >= 6
			&& string.Equals(parts[0], "audio", StringComparison.OrdinalIgnoreCase)
			&& string.Equals(parts[1], "cartwall", StringComparison.OrdinalIgnoreCase)
			&& string.Equals(parts[5], "up", StringComparison.OrdinalIgnoreCase))
		{
			args["pageId"] = parts[2];
			args["row"] = parts[3];
			args["col"] = parts[4];
			return ("audio.cartwall.release", args);
		}

		// cartwall <page> <row> <col> <action>   [legacy]
		// Last element must be "trigger" — anything else falls through unmatched.
		if (parts.Length >= 5
			&& string.Equals(parts[0], "audio", StringComparison.OrdinalIgnoreCase)
			&& string.Equals(parts[1], "cartwall", StringComparison.OrdinalIgnoreCase)
			&& string.Equals(parts[^1], "trigger", StringComparison.OrdinalIgnoreCase))
		{
			// Example: "audio/cartwall/p1/2/3/trigger" reaches this branch because its sixth
			// segment is neither down nor up, and yields pageId p1, row 2, col 3 with no action
			// argument.
			args["pageId"] = parts[2];
			args["row"] = parts[3];
			args["col"] = parts[4];
			return ("audio.cartwall.trigger", args);
		}

		// audio/playlist/<playlistId>/item/<itemId>/play → audio.playlist.playItem {playlistId, itemId}
		// Must be matched before the generic playlist pattern below, since the
		// generic pattern inspects parts[3] as a verb (next/prev/start/stop).
		if (parts.Length >= 6
			&& string.Equals(parts[0], "audio", StringComparison.OrdinalIgnoreCase)
			&& string.Equals(parts[1], "playlist", StringComparison.OrdinalIgnoreCase)
			&& string.Equals(parts[3], "item", StringComparison.OrdinalIgnoreCase)
			&& string.Equals(parts[5], "play", StringComparison.OrdinalIgnoreCase))
		{
			args["playlistId"] = parts[2];
			args["itemId"] = parts[4];
			return ("audio.playlist.playItem", args);
		}

		// audio/playlist/<playlistId>/{start|stop|next|prev}
		if (parts.Length >= 4
			&& string.Equals(parts[0], "audio", StringComparison.OrdinalIgnoreCase)
			&& string.Equals(parts[1], "playlist", StringComparison.OrdinalIgnoreCase))
		{
			args["playlistId"] = parts[2];
			var verb = parts[3].ToLowerInvariant();
			// Unlike other branches, an unknown verb returns a null id instead of falling through,
			// so the dispatcher logs it as unmapped and sends nothing.
			return verb switch
			{
				"start" => ("audio.playlist.start", args),
				"stop"  => ("audio.playlist.stop", args),
				"next"  => ("audio.playlist.next", args),
				"prev"  => ("audio.playlist.prev", args),
				_       => (null, args),
			};
		}

		// audio/player/<playerId>/<cmd>
		if (parts.Length >= 4
			&& string.Equals(parts[0], "audio", StringComparison.OrdinalIgnoreCase)
			&& string.Equals(parts[1], "player", StringComparison.OrdinalIgnoreCase))
		{
			var playerId = parts[2];
			var cmd = parts[3].ToLowerInvariant();
			args["playerId"] = playerId;
			// An unknown command leaves the switch without returning, so the address continues
			// through the remaining audio and default patterns.
			switch (cmd)
			{
				case "stop":   return ("audio.stop", args);
				case "pause":  return ("audio.pause", args);
				case "resume": return ("audio.resume", args);
				case "volume":
					if (msg.Arguments.Count > 0) args["volume"] = msg.Arguments[0];
					return ("audio.volume", args);
				case "fade":
					if (msg.Arguments.Count > 0) args["targetVolume"] = msg.Arguments[0];
					// Arguments are positional: the first is the target volume and the second the
					// duration; missing ones are simply omitted.
					if (msg.Arguments.Count > 1) args["durationMs"] = msg.Arguments[1];
					return ("audio.fade", args);
			}
		}

		// audio/library/<name>/preview  → audio.play {file=<name>}
		// Example: /bpss/audio/library/Safety_Briefing_Intro/preview
		if (parts.Length == 4
			&& string.Equals(parts[0], "audio", StringComparison.OrdinalIgnoreCase)
			&& string.Equals(parts[1], "library", StringComparison.OrdinalIgnoreCase)
			&& string.Equals(parts[3], "preview", StringComparison.OrdinalIgnoreCase))
		{
			// Example: "/bpss/audio/library/Intro/preview" yields audio.play with file "Intro"; a
			// fifth segment stops this branch from matching.
			args["file"] = parts[2];
			return ("audio.play", args);
		}

		// audio/<stationId>/volume | /audio/<stationId>/delay | /audio/<stationId>/tone/{start,stop}
		if (parts.Length >= 3 && string.Equals(parts[0], "audio", StringComparison.OrdinalIgnoreCase))
		{
			// This catch-all audio branch treats the second segment as an endpoint id, so it must
			// stay below the cartwall, playlist, player and library patterns that share the
			// "audio" prefix.
			var endpointId = parts[1];
			var verb = parts[2].ToLowerInvariant();
			if (verb == "volume")
			{
				args["endpointId"] = endpointId;
				if (msg.Arguments.Count > 0) args["volume"] = msg.Arguments[0];
				return ("audio.mixer.setMasterVolume", args);
			}
			if (verb == "delay")
			{
				args["endpointId"] = endpointId;
				if (msg.Arguments.Count > 0) args["delayMs"] = msg.Arguments[0];
				return ("audio.mixer.setOutputDelay", args);
			}
			if (verb == "tone" && parts.Length >= 4)
			{
				var toneAction = parts[3].ToLowerInvariant();
				args["endpointId"] = endpointId;
				if (toneAction == "start")
				{
					// Optional first arg: tone type.
					if (msg.Arguments.Count > 0) args["type"] = msg.Arguments[0];
					return ("audio.tone.start", args);
				}
				if (toneAction == "stop")
				{
					return ("audio.tone.stop", args);
				}
			}
		}

		// intercom/llm/{bindingId}/{action} → intercom.llm.listen
		if (parts.Length >= 4
			&& string.Equals(parts[0], "intercom", StringComparison.OrdinalIgnoreCase)
			&& string.Equals(parts[1], "llm", StringComparison.OrdinalIgnoreCase))
		{
			args["bindingId"] = parts[2];
			// The action is forwarded lowercased as an argument; every action maps to the same
			// listen command.
			args["action"] = parts[3].ToLowerInvariant();
			return ("intercom.llm.listen", args);
		}

		// Default mapping: /bpss/<commandPath with '/' as '.'>
		for (int i = 0; i < msg.Arguments.Count; i++)
			args[$"arg{i}"] = msg.Arguments[i];
		// Example: "/bpss/scene/recall" with [3] yields id scene.recall and arg0 3; the id keeps
		// the path's original case.
		return (path.Replace('/', '.'), args);
	}

	/// <summary>
	/// Expects an already lowercased action and maps several aliases onto one command, for example
	/// "jump", "goto" and "timecode" all to timecode.goto; null means no timecode command applies.
	/// </summary>
	private static string? NormalizeTimecodeAction(string action) => action switch
	{
		"play"          or "start"   => "timecode.start",
		"stop"                       => "timecode.stop",
		"pause"                      => "timecode.pause",
		"resume"                     => "timecode.resume",
		"reset"                      => "timecode.reset",
		"jump"          or "goto"    or "timecode" => "timecode.goto",
		"gotoandpause"  or "gotopause"      => "timecode.gotoAndPause",
		"gotoplay"      or "gotoandplay"    => "timecode.gotoAndPlay",
		"seek"          or "nudge"          => "timecode.nudge",
		"snap"                              => "timecode.snap",
		"snapback"      or "snapprev"       => "timecode.snapback",
		"snapnext"      or "snapforward"    => "timecode.snapforward",
		"setframerate"  or "framerate" or "fps" => "timecode.setframerate",
		"preset"        or "cue"    or "gotopreset" => "timecode.preset",
		"query"         or "current"       => "timecode.query",
		_ => null,
	};

	public override async ValueTask DisposeAsync()
	{
		// Closing first stops and awaits the receive loop before the socket and token source are
		// disposed.
		await CloseAsync(CancellationToken.None);
		_client?.Dispose();
		_cts?.Dispose();
	}
}

/// <summary>Event args for incoming OSC messages routed through
/// <see cref="OscEndpoint.MessageReceived"/>.</summary>
public class OscMessageReceivedEventArgs : EventArgs
{
	/// <summary>
	/// Captured in UTC when the args are created, which happens on the receive path just before the
	/// event is raised.
	/// </summary>
	public DateTime Timestamp { get; } = DateTime.UtcNow;
	public OscMessage Message { get; }
	public IPEndPoint RemoteEndpoint { get; }

	public OscMessageReceivedEventArgs(OscMessage message, IPEndPoint remoteEndpoint)
	{
		Message = message;
		RemoteEndpoint = remoteEndpoint;
	}
}
