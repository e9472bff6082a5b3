/*
 * Describes the OSC address, path placeholders, message arguments and notes for a command id so
 * the dashboard can show them. A fixed table of hand-written entries is consulted first, and any
 * command id not in it gets an address built from the id itself. Two small builders fill most
 * table entries with the same shape. An empty MessageArgs list means the command takes no OSC
 * arguments, while null means the arguments are not listed here.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelreLia.Io.Network;

/// <summary>
/// OSC address layout published to the dashboard.
/// Registry commands without an override use <c>/bpss/{commandId with dots → slashes}</c> and expose
/// <see cref="OscAddressInfo.MessageArgs"/> = null (see notes).
/// </summary>
public class OscAddressInfo {
	/// <summary>
	/// Placeholders appear in braces, such as {playlistId}, and are listed in the same order in
	/// PathArgs; an address with no braces has an empty PathArgs.
	/// </summary>
	public required string Address { get; init; }

	/// <summary>Ordered URL placeholder names inside <see cref="Address"/> (e.g. playlistId, row, col).</summary>
	public List<string> PathArgs { get; init; } = new();

	/// <summary>Ordered OSC argument names after any path captures. Null = not catalogued (use schema or Notes).</summary>
	public List<string>? MessageArgs { get; init; }

	/// <summary>
	/// Null when an entry has nothing extra to say; set entries use it to list aliases and accepted
	/// value formats.
	/// </summary>
	public string? Notes { get; init; }
}

/// <summary>
/// Describe is the only public member; the table and builders behind it are fixed once the type is
/// initialised.
/// </summary>
public static class OscAddressCatalog {
	/// <summary>
	/// The ordinal comparer makes lookups exact and case-sensitive, so "Audio.stop" misses this
	/// table and gets the default mapping instead of the audio.stop entry.
	/// </summary>
	private static readonly Dictionary<string, OscAddressInfo> Overrides = new(StringComparer.Ordinal) {
		["dmx.virtual.set"] = new OscAddressInfo {
			Address = "/bpss/dmx/virtual/{endpointId}/set",
			PathArgs = new List<string> { "endpointId" },
			MessageArgs = new List<string> { "channel", "value" }
		},
		["dmx.virtual.set-bulk"] = new OscAddressInfo {
			Address = "/bpss/dmx/virtual/{endpointId}/set-bulk",
			PathArgs = new List<string> { "endpointId" },
			MessageArgs = new List<string>(),
			Notes = "Send repeating channel/value pairs as OSC arguments: ch1 val1 ch2 val2 …"
		},
		["endpoint.start"] = PathOnly("/bpss/endpoint/{endpointId}/start", "endpointId"),
		["endpoint.stop"] = PathOnly("/bpss/endpoint/{endpointId}/stop", "endpointId"),
		["audio.cartwall.trigger"] = new OscAddressInfo {
			Address = "/bpss/audio/cartwall/{pageId}/{row}/{col}/down", // legacy alias ( …/trigger ) same handler as …/down
			PathArgs = new List<string> { "pageId", "row", "col" },
			MessageArgs = new List<string>(),
			Notes = "Legacy alias: …/trigger is treated the same as …/down."
		},
		["audio.cartwall.release"] = new OscAddressInfo {
			Address = "/bpss/audio/cartwall/{pageId}/{row}/{col}/up",
			PathArgs = new List<string> { "pageId", "row", "col" },
			MessageArgs = new List<string>()
		},
		["audio.playlist.start"] = new OscAddressInfo {
			Address = "/bpss/audio/playlist/{playlistId}/start",
			PathArgs = new List<string> { "playlistId" },
			MessageArgs = new List<string>(),
			Notes = "playlistId accepts GUID, numeric id, or PL{n} tag."
		},
		["audio.playlist.stop"] = PathOnly("/bpss/audio/playlist/{playlistId}/stop", "playlistId"),
		["audio.playlist.next"] = PathOnly("/bpss/audio/playlist/{playlistId}/next", "playlistId"),
		["audio.playlist.prev"] = PathOnly("/bpss/audio/playlist/{playlistId}/prev", "playlistId"),
		["audio.playlist.playItem"] = new OscAddressInfo {
			Address = "/bpss/audio/playlist/{playlistId}/item/{itemId}/play",
			PathArgs = new List<string> { "playlistId", "itemId" },
			MessageArgs = new List<string>()
		},
		["audio.stop"] = new OscAddressInfo {
			Address = "/bpss/audio/player/{playerId}/stop",
			PathArgs = new List<string> { "playerId" },
			MessageArgs = new List<string>(),
			Notes = "playerId accepts a friendly ID (e.g. \"3\"), a full player GUID, or a PlayerTag (stops every player currently sharing that tag). Legacy alias: /bpss/audio/stop with playerId as a single OSC argument."
		},
		["audio.pause"] = new OscAddressInfo {
			Address = "/bpss/audio/player/{playerId}/pause",
			PathArgs = new List<string> { "playerId" },
			MessageArgs = new List<string>(),
			Notes = "playerId accepts a friendly ID, GUID, or PlayerTag."
		},
		["audio.resume"] = new OscAddressInfo {
			Address = "/bpss/audio/player/{playerId}/resume",
			PathArgs = new List<string> { "playerId" },
			MessageArgs = new List<string>(),
			Notes = "playerId accepts a friendly ID, GUID, or PlayerTag."
		},
		["audio.fade"] = new OscAddressInfo {
			Address = "/bpss/audio/player/{playerId}/fade",
			PathArgs = new List<string> { "playerId" },
			MessageArgs = new List<string> { "targetVolume", "durationMs" },
			Notes = "playerId accepts a friendly ID, GUID, or PlayerTag."
		},
		["audio.mixer.setMasterVolume"] = new OscAddressInfo {
			Address = "/bpss/audio/{endpointId}/volume",
			PathArgs = new List<string> { "endpointId" },
			MessageArgs = new List<string> { "volume" }
		},
		["audio.mixer.setOutputDelay"] = new OscAddressInfo {
			Address = "/bpss/audio/{endpointId}/delay",
			PathArgs = new List<string> { "endpointId" },
			MessageArgs = new List<string> { "delayMs" }
		},
		["audio.tone.start"] = new OscAddressInfo {
			Address = "/bpss/audio/{endpointId}/tone/start",
			PathArgs = new List<string> { "endpointId" },
			MessageArgs = new List<string> { "type" }
		},
		["audio.tone.stop"] = PathOnly("/bpss/audio/{endpointId}/tone/stop", "endpointId"),
		["intercom.llm.listen"] = new OscAddressInfo {
			Address = "/bpss/intercom/llm/{bindingId}/{action}",
			PathArgs = new List<string> { "bindingId", "action" },
			MessageArgs = new List<string>(),
			Notes = "action: enable | disable | ptl-down | ptl-up"
		},
		["timecode.create"] = new OscAddressInfo {
			Address = "/bpss/timecode/create",
			MessageArgs = new List<string> { "name", "framerate" }
		},
		["timecode.start"] = TimecodeSlotAction("start", notes: "Alias: play"),
		["timecode.stop"] = TimecodeSlotAction("stop"),
		["timecode.pause"] = TimecodeSlotAction("pause"),
		["timecode.resume"] = TimecodeSlotAction("resume"),
		["timecode.reset"] = TimecodeSlotAction("reset"),
		["timecode.goto"] = TimecodeSlotAction("goto", notes: "Aliases: timecode, jump. Accepts SMPTE (HH:MM:SS:FF), flexible duration (10m, 1h3m, 10h32m4s), or 4-int form.", messageArgs: new List<string> { "tc" }),
		["timecode.gotoAndPause"] = TimecodeSlotAction("gotoAndPause", notes: "Alias: gotoPause. Pause then jump. Same tc formats as goto.", messageArgs: new List<string> { "tc" }),
		["timecode.gotoAndPlay"] = TimecodeSlotAction("gotoAndPlay", notes: "Alias: gotoPlay. Jump then play if not already playing. Same tc formats as goto.", messageArgs: new List<string> { "tc" }),
		["timecode.nudge"] = TimecodeSlotAction("nudge", notes: "Alias: seek", messageArgs: new List<string> { "seconds" }),
		["timecode.snap"] = TimecodeSlotAction("snap", messageArgs: new List<string> { "interval", "tolerance" }),
		["timecode.snapback"] = TimecodeSlotAction("snapback", notes: "Alias: snapprev", messageArgs: new List<string> { "interval", "tolerance" }),
		["timecode.snapforward"] = TimecodeSlotAction("snapforward", notes: "Alias: snapnext", messageArgs: new List<string> { "interval" }),
		["timecode.setframerate"] = TimecodeSlotAction("framerate", notes: "Aliases: fps, setframerate", messageArgs: new List<string> { "framerate" }),
		["timecode.preset"] = TimecodeSlotAction("preset", notes: "Aliases: cue, gotopreset", messageArgs: new List<string> { "preset" }),
		["timecode.query"] = TimecodeSlotAction("query", notes: "Alias: current", messageArgs: new List<string>())
	};

	/// <summary>
	/// The params order becomes the PathArgs order and must match the order of the braces in the
	/// address. MessageArgs is set to an empty list rather than null, so these commands are shown
	/// as taking no OSC arguments.
	/// </summary>
	private static OscAddressInfo PathOnly(string address, params string[] pathArgs) {
		// Example: PathOnly("/bpss/endpoint/{endpointId}/stop", "endpointId") gives PathArgs
		// ["endpointId"] and MessageArgs [].
		return new OscAddressInfo {
			Address = address,
			PathArgs = pathArgs.ToList(),
			MessageArgs = new List<string>()
		};
	}

	/// <summary>
	/// Builds every per-slot timecode entry: the action becomes the last path segment, and omitted
	/// message args become an empty list, not null.
	/// </summary>
	private static OscAddressInfo TimecodeSlotAction(string action, string? notes = null, List<string>? messageArgs = null) {
		// The doubled braces in the interpolated string produce a literal {slot}, so "goto" gives
		// "/bpss/timecode/{slot}/goto". The segment is the action, not the key, so
		// timecode.setframerate maps to "/bpss/timecode/{slot}/framerate".
		return new OscAddressInfo {
			Address = $"/bpss/timecode/{{slot}}/{action}",
			PathArgs = new List<string> { "slot" },
			MessageArgs = messageArgs ?? new List<string>(),
			Notes = notes
		};
	}

	/// <summary>
	/// A null commandId throws from the dictionary lookup before any mapping is tried.
	/// </summary>
	public static OscAddressInfo Describe(string commandId) {
		// A table hit returns the stored instance itself, so every caller for that id gets the
		// same object and the same lists.
		if (Overrides.TryGetValue(commandId, out var o)) {
			return o;
		}

		// The fallback builds a new object on each call. Example: "mixer.bus.mute" becomes
		// "/bpss/mixer/bus/mute", and an empty id becomes "/bpss/". PathArgs stays empty, and
		// MessageArgs is null, so the dashboard treats the arguments as positional fields from
		// elsewhere rather than as none.
		return new OscAddressInfo {
			Address = "/bpss/" + commandId.Replace('.', '/'),
			MessageArgs = null,
			Notes = "Default mapping: the command id becomes the address path. Arguments are positional OSC arguments (sent in order) matching the fields below."
		};
	}
}
