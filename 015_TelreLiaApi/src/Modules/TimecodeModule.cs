/*
 * Links the timecode slot manager to the command registry and to a slot repository. Construction
 * loads the stored slots into the manager in slot-number order and only then subscribes to its
 * update and delete events, so every later change is persisted. Updates are queued per slot id and
 * written by one background saver at a time, deletes drop the pending save and remove the row, and
 * a semaphore lets only one repository call run at once. Commands read each argument by name or by
 * position through ArgKey, so the same handler serves named callers and OSC messages, where the
 * slot is arg0 and values follow from arg1. Most commands go through RegisterSlotCommand, which
 * resolves the slot, runs an action that returns null or error text, and replies with the slot.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using TelreLia.Core.Commands;
using TelreLia.Core.Storage;
using TelreLia.Core.Timecode;

namespace TelreLia.Api.Modules;

/// <summary>
/// The timecode commands (<c>timecode.*</c>) over the <see cref="TimecodeSlotManager"/>, and the
/// slots' persistence: the saved slots are loaded on construction, every updated slot is saved
/// and every deleted slot is deleted from the show database.
/// A slot is named by <c>slot</c> (id, number or name; scripts and decks) or by <c>arg0</c> (the
/// name in an OSC address <c>/bpss/timecode/{slot}/{action}</c>, whose arguments follow as
/// <c>arg1..argN</c>).
/// </summary>
public sealed class TimecodeModule
{
    /// <summary>The frame rates a slot can run at.</summary>
    public static readonly IReadOnlyList<FrameRate> FrameRates =
    [
        FrameRate.Fps23_976, FrameRate.Fps24, FrameRate.Fps25, FrameRate.Fps29_97, FrameRate.Fps29_97DropFrame,
        FrameRate.Fps30, FrameRate.Fps50, FrameRate.Fps59_94DropFrame, FrameRate.Fps60,
    ];

    private readonly TimecodeSlotManager _slots;
    private readonly IRepository<TimecodeSlot> _repository;
    private readonly ILogger<TimecodeModule> _logger;
    /// <summary>
    /// Latest state per slot id still waiting to be written. A newer update for the same id
    /// replaces the older entry, so a slot written late is written in its newest state.
    /// </summary>
    private readonly ConcurrentDictionary<string, TimecodeSlot> _pendingSaves = new(StringComparer.Ordinal);
    /// <summary>
    /// Lets one repository call run at a time, so a save and a delete of the same slot cannot
    /// overlap.
    /// </summary>
    private readonly SemaphoreSlim _storeGate = new(1, 1);
    /// <summary>
    /// 1 while a SavePendingAsync loop owns the queue, 0 otherwise; changed only through
    /// Interlocked and Volatile calls.
    /// </summary>
    private int _saving;

    public TimecodeModule(TimecodeSlotManager slots, IRepository<TimecodeSlot> repository, ILogger<TimecodeModule> logger)
    {
        _slots = slots;
        _repository = repository;
        _logger = logger;

        // Blocks until the repository returns. Slots are added before the handlers are attached,
        // so loading them queues no saves from this module.
        foreach (var slot in repository.GetAllAsync().GetAwaiter().GetResult().OrderBy(s => s.SlotNumber))
            _slots.AddSlot(slot);
        _slots.SlotUpdated += OnSlotUpdated;
        _slots.SlotDeleted += OnSlotDeleted;
    }

    /// <summary>
    /// The frame rate whose label (<c>25</c>, <c>29.97 DF</c>, <c>23.976</c>, ...) is
    /// <paramref name="label"/>, ignoring case and spaces.
    /// </summary>
    public static bool TryParseFrameRate(string? label, out FrameRate frameRate)
    {
        var wanted = Normalize(label);
        // Both sides are stripped of spaces and upper-cased, so "29.97 df" matches a rate whose
        // label normalizes to "29.97DF".
        frameRate = FrameRates.FirstOrDefault(r => Normalize(r.ToString()) == wanted)!;
        // The length check makes a null or blank label fail whatever FirstOrDefault returned;
        // otherwise the result is true only when some rate matched.
        return wanted.Length > 0 && frameRate is not null;

        static string Normalize(string? text) => (text ?? "").Replace(" ", "").ToUpperInvariant();
    }

    /// <summary>
    /// Parses a timecode in any form <see cref="Timecode.TryParseFlexible"/> accepts
    /// (<c>HH:MM:SS:FF</c>, <c>1h3m</c>, <c>90s</c>, ...).
    /// </summary>
    public static bool TryParseTimecode(string? text, out Timecode timecode)
    {
        // timecode is set to Zero first, so it holds a value when the text is blank and parsing is
        // skipped.
        timecode = Timecode.Zero;
        return !string.IsNullOrWhiteSpace(text) && Timecode.TryParseFlexible(text.Trim(), out timecode);
    }

    /// <summary>Registers the timecode commands in <paramref name="registry"/>.</summary>
    public void RegisterCommands(ICommandRegistry registry)
    {
        registry.Register(new Command
        {
            Id = "timecode.create",
            Summary = "Create a timecode slot",
            Module = "timecode",
            Args =
            [
                new CommandArgDef { Key = "name", Label = "Name" },
                new CommandArgDef { Key = "framerate", Label = "Frame rate", Type = "select", Default = FrameRate.Fps25.ToString(), Options = RateOptions() },
            ],
            Handler = (_, args, _) =>
            {
                // name is "name" or arg0, and the rate is "framerate" or arg1. An empty rate keeps
                // 25 fps, any other text must match one of FrameRates, and an empty name becomes
                // "Untitled Slot".
                var name = Text(args, "name", 0);
                var rateText = Text(args, "framerate", 1);
                var rate = FrameRate.Fps25;
                if (rateText.Length > 0 && !TryParseFrameRate(rateText, out rate))
                    return Done(CommandResult.Fail($"Unknown frame rate '{rateText}'"));
                var slot = _slots.CreateSlot(name.Length > 0 ? name : "Untitled Slot", rate);
                return Done(CommandResult.Ok(slot));
            },
        });

        registry.Register(new Command
        {
            Id = "timecode.list",
            Summary = "List the timecode slots",
            Module = "timecode",
            Handler = (_, _, _) => Done(CommandResult.Ok(_slots.Slots.ToList())),
        });

        RegisterSlotCommand(registry, "timecode.start", "Start a slot", [], (slot, _) =>
        {
            _slots.StartSlot(slot.Id);
            return null;
        });
        RegisterSlotCommand(registry, "timecode.stop", "Stop a slot", [], (slot, _) =>
        {
            _slots.StopSlot(slot.Id);
            return null;
        });
        RegisterSlotCommand(registry, "timecode.pause", "Pause a slot", [], (slot, _) =>
        {
            _slots.PauseSlot(slot.Id);
            return null;
        });
        RegisterSlotCommand(registry, "timecode.resume", "Resume a paused slot", [], (slot, _) =>
        {
            // Resume is the same StartSlot call as start.
            _slots.StartSlot(slot.Id);
            return null;
        });
        RegisterSlotCommand(registry, "timecode.reset", "Stop a slot and return it to 00:00:00:00", [], (slot, _) =>
        {
            // The reset flag, per the summary, returns the slot to 00:00:00:00 as well as stopping
            // it.
            _slots.StopSlot(slot.Id, reset: true);
            return null;
        });

        var tcArg = new CommandArgDef { Key = "tc", Label = "Timecode", Required = true, Placeholder = "HH:MM:SS:FF" };
        RegisterSlotCommand(registry, "timecode.goto", "Jump a slot to a timecode", [tcArg], (slot, args) =>
        {
            // The timecode comes from "tc" or arg1 as text, or from arg1..arg4 as numbers; see
            // TryTimecodeArg.
            if (!TryTimecodeArg(args, out var tc)) return "tc must be HH:MM:SS:FF, a duration such as 1h3m, or four numbers";
            _slots.GotoTimecode(slot.Id, tc);
            return null;
        });
        RegisterSlotCommand(registry, "timecode.gotoAndPause", "Pause a slot, then jump it to a timecode", [tcArg], (slot, args) =>
        {
            if (!TryTimecodeArg(args, out var tc)) return "tc must be HH:MM:SS:FF, a duration such as 1h3m, or four numbers";
            // Pausing comes before the jump, in the order the summary gives.
            _slots.PauseSlot(slot.Id);
            _slots.GotoTimecode(slot.Id, tc);
            return null;
        });
        RegisterSlotCommand(registry, "timecode.gotoAndPlay", "Jump a slot to a timecode, then play it unless it plays", [tcArg], (slot, args) =>
        {
            if (!TryTimecodeArg(args, out var tc)) return "tc must be HH:MM:SS:FF, a duration such as 1h3m, or four numbers";
            _slots.GotoTimecode(slot.Id, tc);
            // State is read from the slot object after the jump; StartSlot runs only when the slot
            // is not already Playing.
            if (slot.State != SlotState.Playing) _slots.StartSlot(slot.Id);
            return null;
        });
        RegisterSlotCommand(registry, "timecode.nudge", "Move a slot by a number of seconds (negative = back)",
            [new CommandArgDef { Key = "seconds", Label = "Seconds", Type = "number", Required = true }],
            (slot, args) =>
            {
                // seconds comes from "seconds" or arg1. A missing value, or one that DoubleArg
                // reports as null, gives the error; a negative value moves back.
                if (DoubleArg(args, "seconds", 1) is not { } seconds) return "seconds is required";
                _slots.NudgeSlotTimecode(slot.Id, seconds);
                return null;
            });

        // tolerance defaults to 500 ms both in this definition and in Snap, so a caller who omits
        // it gets the same value either way.
        List<CommandArgDef> snapArgs =
        [
            new CommandArgDef { Key = "interval", Label = "Interval (s)", Type = "number", Required = true },
            new CommandArgDef { Key = "tolerance", Label = "Rewind tolerance (ms)", Type = "number", Default = "500" },
        ];
        // timecode.snap and timecode.snapback register the same action, direction -1, under two
        // ids.
        RegisterSlotCommand(registry, "timecode.snap", "Snap a slot back to the previous interval boundary", snapArgs,
            (slot, args) => Snap(slot, args, -1));
        RegisterSlotCommand(registry, "timecode.snapback", "Snap a slot back to the previous interval boundary", snapArgs,
            (slot, args) => Snap(slot, args, -1));
        // snapforward offers only the interval argument, though Snap still reads a tolerance if
        // one is sent.
        RegisterSlotCommand(registry, "timecode.snapforward", "Snap a slot forward to the next interval boundary",
            [snapArgs[0]], (slot, args) => Snap(slot, args, 1));

        RegisterSlotCommand(registry, "timecode.setframerate", "Set a slot's frame rate",
            [new CommandArgDef { Key = "framerate", Label = "Frame rate", Type = "select", Required = true, Options = RateOptions() }],
            (slot, args) =>
            {
                var rateText = Text(args, "framerate", 1);
                if (!TryParseFrameRate(rateText, out var rate)) return $"Unknown frame rate '{rateText}'";
                _slots.SetSlotFrameRate(slot.Id, rate);
                return null;
            });
        RegisterSlotCommand(registry, "timecode.preset", "Recall a preset of a slot by id or name",
            [new CommandArgDef { Key = "preset", Label = "Preset", Required = true }],
            (slot, args) =>
            {
                var presetRef = Text(args, "preset", 1);
                // An exact id match is tried first and a case-insensitive name match second, so a
                // preset whose id equals another preset's name wins.
                var preset = slot.Presets.FirstOrDefault(p => p.Id == presetRef)
                    ?? slot.Presets.FirstOrDefault(p => p.Name.Equals(presetRef, StringComparison.OrdinalIgnoreCase));
                if (preset is null) return $"Preset '{presetRef}' not found in slot '{slot.Name}'";
                _slots.JumpToPreset(slot.Id, preset.Id);
                return null;
            });
        // The action does nothing, so the reply is just the slot's current state and timecode.
        RegisterSlotCommand(registry, "timecode.query", "Read a slot's state and timecode", [], (_, _) => null);
    }

    /// <summary>
    /// Registers a command on one slot: the slot is resolved first, then <paramref name="run"/>
    /// acts on it and returns null or an error; the result carries the slot.
    /// </summary>
    private void RegisterSlotCommand(ICommandRegistry registry, string id, string summary, List<CommandArgDef> args,
        Func<TimecodeSlot, Dictionary<string, object>, string?> run)
    {
        registry.Register(new Command
        {
            Id = id,
            Summary = summary,
            Module = "timecode",
            Args = [new CommandArgDef { Key = "slot", Label = "Slot (id, number or name)" }, .. args],
            Handler = (_, values, _) =>
            {
                // The slot is "slot" or arg0; in the OSC address form, arg0 carries the slot name.
                var slotRef = Text(values, "slot", 0);
                var slot = _slots.ResolveSlot(slotRef);
                if (slot is null)
                    return Done(CommandResult.Fail(slotRef.Length > 0 ? $"Timecode slot '{slotRef}' not found" : "No timecode slot exists"));
                var error = run(slot, values);
                // The reply is the slot after the action has run, so callers see its new state.
                return Done(error is null ? CommandResult.Ok(slot) : CommandResult.Fail(error));
            },
        });
    }

    private string? Snap(TimecodeSlot slot, Dictionary<string, object> args, int direction)
    {
        // interval is read as whole seconds from "interval" or arg1; the pattern `is not > 0`
        // rejects null, zero and negative values alike. Tolerance is read in milliseconds from
        // "tolerance" or arg2 and is 500 when absent.
        var interval = IntArg(args, "interval", 1);
        if (interval is not > 0) return "interval must be a positive number of seconds";
        _slots.SnapSlotTimecode(slot.Id, interval.Value, direction, IntArg(args, "tolerance", 2) ?? 500);
        return null;
    }

    /// <summary><c>tc</c> (or <c>arg1</c>) as text, else <c>arg1..arg4</c> as hours, minutes, seconds and frames.</summary>
    private static bool TryTimecodeArg(Dictionary<string, object> args, out Timecode tc)
    {
        // With no "tc" key, arg1 is read as text. When that does not parse, four numbers in
        // arg1..arg4, say 1, 2, 3 and 4, are built into Timecode(1, 2, 3, 4); if any of the four
        // is missing, the call fails.
        if (TryParseTimecode(Text(args, "tc", 1), out tc)) return true;
        if (IntArg(args, "arg1", 1) is { } h && IntArg(args, "arg2", 2) is { } m
            && IntArg(args, "arg3", 3) is { } s && IntArg(args, "arg4", 4) is { } f)
        {
            tc = new Timecode(h, m, s, f);
            return true;
        }
        return false;
    }

    private static List<CommandArgOption> RateOptions()
        => FrameRates.Select(r => new CommandArgOption { Value = r.ToString() }).ToList();

    private static Task<CommandResult> Done(CommandResult result) => Task.FromResult(result);

    /// <summary>The argument named <paramref name="key"/>, else the positional <c>arg{index}</c>.</summary>
    private static string ArgKey(Dictionary<string, object> args, string key, int index)
        => args.TryGetValue(key, out var named) && named is not null ? key : $"arg{index}";

    private static string Text(Dictionary<string, object> args, string key, int index)
        => args.GetString(ArgKey(args, key, index)).Trim();

    private static int? IntArg(Dictionary<string, object> args, string key, int index)
    {
        var name = ArgKey(args, key, index);
        // A key that is present with a null value counts as absent, just like a missing key.
        if (!args.TryGetValue(name, out var raw) || raw is null) return null;
        var value = args.Get(name, int.MinValue);
        // int.MinValue is the fallback marker for Get, so an argument equal to int.MinValue also
        // reads as absent.
        return value == int.MinValue ? null : value;
    }

    private static double? DoubleArg(Dictionary<string, object> args, string key, int index)
    {
        var name = ArgKey(args, key, index);
        if (!args.TryGetValue(name, out var raw) || raw is null) return null;
        var value = args.Get(name, double.NaN);
        // NaN plays the same marker role here, so a NaN argument reads as absent.
        return double.IsNaN(value) ? null : value;
    }

    // ── persistence ──────────────────────────────────────────────────────

    private void OnSlotUpdated(object? sender, TimecodeSlot slot)
    {
        // Playing slots update every frame; updates that arrive while a save runs are coalesced
        // into one more save per slot.
        _pendingSaves[slot.Id] = slot;
        // Only the caller that moves _saving from 0 to 1 starts a saver; any other caller leaves
        // its slot in the dictionary for the loop already running.
        if (Interlocked.CompareExchange(ref _saving, 1, 0) == 0) _ = Task.Run(SavePendingAsync);
    }

    private async Task SavePendingAsync()
    {
        while (true)
        {
            // Keys are copied first, so updates that arrive during the pass are picked up by the
            // next pass instead of changing the enumeration.
            foreach (var id in _pendingSaves.Keys.ToList())
            {
                // Removal comes before the write, so an update that arrives during the write adds
                // the id again and gets saved once more.
                if (!_pendingSaves.TryRemove(id, out var slot)) continue;
                await _storeGate.WaitAsync();
                try
                {
                    // A slot removed meanwhile is not written back.
                    if (_slots.GetSlot(id) is not null) await _repository.SaveAsync(slot);
                }
                catch (Exception ex)
                {
                    // A failed write is logged and dropped; the slot is written again only after
                    // its next update.
                    _logger.LogWarning(ex, "Saving timecode slot {Id} failed", id);
                }
                finally { _storeGate.Release(); }
            }
            Volatile.Write(ref _saving, 0);
            // The queue is checked again after the flag is cleared. An update that landed after
            // the last key copy saw _saving as 1 and started no saver, so this loop takes the flag
            // back and makes another pass; if another thread took the flag first, this loop
            // returns and leaves the work to it.
            if (_pendingSaves.IsEmpty || Interlocked.CompareExchange(ref _saving, 1, 0) != 0) return;
        }
    }

    private void OnSlotDeleted(object? sender, string slotId)
    {
        // Dropping the pending entry keeps the saver from writing the slot back; an entry already
        // taken is covered by the saver's GetSlot check.
        _pendingSaves.TryRemove(slotId, out _);
        // Not awaited; DeleteAsync catches and logs its own failures.
        _ = DeleteAsync(slotId);
    }

    private async Task DeleteAsync(string slotId)
    {
        // Waiting on the gate keeps the delete from running while a save of the same slot is in
        // the repository.
        await _storeGate.WaitAsync();
        try
        {
            await _repository.DeleteAsync(slotId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Deleting timecode slot {Id} failed", slotId);
        }
        finally { _storeGate.Release(); }
    }
}
