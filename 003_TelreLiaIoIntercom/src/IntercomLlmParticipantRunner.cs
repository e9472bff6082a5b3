/*
 * Keeps one voice LLM participant in its channel's room for each enabled, non-hidden voice LLM
 * binding, while keeping a listen gate for every binding. The base runner calls GetWantedAsync on
 * each rebuild. That call also syncs _gates, so ApplyListen reaches a binding's gate whether or
 * not its bridge runs, and Signature decides which setting changes restart a worker. Each RunAsync
 * worker waits for LiveKit and an open VoiceLlmEndpoint, runs an IntercomLlmBridge and retries
 * after failures. Participant states reach StateChanged through Raise as room, identity and state.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using TelreLia.Core.Endpoints;
using TelreLia.Core.Intercom;
using TelreLia.Io.Ai;
using TelreLia.Io.Ai.Voice;
using LlmBindingEntry = (string ChannelId, string ChannelName, TelreLia.Core.Intercom.VoiceLlmBinding Binding);

namespace TelreLia.Io.Intercom;

/// <summary>
/// Runs the voice LLM bindings of the intercom channels: each enabled binding that is not hidden
/// joins its channel's room as the participant <c>llm:{bindingId}</c> through an
/// <see cref="IntercomLlmBridge"/>, hearing the room through the binding's
/// <see cref="LlmListenGate"/>. Rebuilt when the bindings or channels change.
/// </summary>
public sealed class IntercomLlmParticipantRunner : IntercomRunnerBase<LlmBindingEntry>
{
    private readonly IEndpointRegistry _registry;
    /// <summary>
    /// One gate per binding id. It is read by the worker tasks that the base starts with Task.Run
    /// while the reconcile loop adds, removes and re-modes entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, LlmListenGate> _gates = new(StringComparer.Ordinal);

    public IntercomLlmParticipantRunner(
        IntercomService intercom,
        LiveKitTokenService tokens,
        IEndpointRegistry registry,
        ILoggerFactory loggerFactory)
        : base(intercom, tokens, loggerFactory, "Intercom LLM binding reconcile failed")
    {
        _registry = registry;
    }

    /// <summary>
    /// An LLM participant's state in a room changed: connecting, connected, idle, listening,
    /// thinking, speaking, error or stopped.
    /// </summary>
    public event Action<string, string, string>? StateChanged;

    /// <summary>
    /// Applies a listen action (enable, disable, ptl-down, ptl-up) to a binding's gate; false for
    /// an unknown binding or action.
    /// </summary>
    public bool ApplyListen(string bindingId, string action)
        => _gates.TryGetValue(bindingId, out var gate) && gate.Apply(action);

    protected override void SubscribeChanges(Action wake) => Intercom.LlmBindingsChanged += wake;

    protected override void UnsubscribeChanges(Action wake) => Intercom.LlmBindingsChanged -= wake;

    protected override async Task<Dictionary<string, LlmBindingEntry>> GetWantedAsync()
    {
        var bindings = new Dictionary<string, LlmBindingEntry>(StringComparer.Ordinal);
        foreach (var channel in await Intercom.GetChannelsAsync())
        {
            // A binding id found in two channels keeps only the last channel seen.
            foreach (var binding in channel.VoiceLlmBindings)
                bindings[binding.Id] = (channel.Id, channel.Name, binding);
        }

        // Gates of bindings that are gone are dropped. ToList snapshots the keys, so removal does
        // not disturb the enumeration.
        foreach (var id in _gates.Keys.Where(id => !bindings.ContainsKey(id)).ToList())
            _gates.TryRemove(id, out _);
        // Gates are kept for all bindings, including disabled and hidden ones. ListenMode is not
        // in Signature, so a mode change reaches a running bridge only through SetMode on the
        // existing gate, without a restart.
        foreach (var (id, entry) in bindings)
            _gates.GetOrAdd(id, _ => new LlmListenGate(entry.Binding.ListenMode)).SetMode(entry.Binding.ListenMode);

        // A hidden binding keeps its bridge down.
        return bindings.Where(b => b.Value.Binding.Enabled && !b.Value.Binding.Hidden)
            .ToDictionary(b => b.Key, b => b.Value, StringComparer.Ordinal);
    }

    /// <summary>
    /// Any change to these fields restarts the worker. For example, ResponseGain going from 1 to
    /// 0.5 changes the string, so the old worker is stopped and a new one is started. Enabled and
    /// Hidden act through the wanted set instead.
    /// </summary>
    protected override string Signature(LlmBindingEntry entry)
    {
        var b = entry.Binding;
        return $"{entry.ChannelId}|{b.EndpointId}|{b.ParticipantName}|{b.OutputToChannelOnly}|{b.Interruptible}|" +
               $"{b.InterruptionMinSpeechMs}|{b.InterruptionSensitivity}|{b.ResponseGain}";
    }

    private void Raise(string room, string identity, string state)
    {
        // Listener exceptions are logged and swallowed so a faulty subscriber cannot break into
        // the bridge run and trigger the retry path.
        try { StateChanged?.Invoke(room, identity, state); }
        catch (Exception ex) { Logger.LogWarning(ex, "LLM participant state listener failed"); }
    }

    protected override async Task RunAsync(LlmBindingEntry entry, CancellationToken ct)
    {
        var (channelId, channelName, binding) = entry;
        var identity = "llm:" + binding.Id;
        var bridge = new IntercomLlmBridge(LoggerFactory.CreateLogger<IntercomLlmBridge>());
        // Stays null until an attempt gets past the readiness check. That way "error" and
        // "stopped" are raised only once a room name exists.
        string? room = null;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Polls every 3 s until LiveKit runs and the endpoint is an open VoiceLlmEndpoint.
                // On cancellation Task.Delay throws and the filtered catch ends the loop.
                if (Intercom.LiveKitStatus is not LiveKitStatus.Running
                    || _registry.GetById(binding.EndpointId) is not VoiceLlmEndpoint voice || !voice.IsOpen)
                {
                    await Task.Delay(TimeSpan.FromSeconds(3), ct);
                    continue;
                }
                room = IntercomRoomNames.Channel(Intercom.TenantId, channelId);
                // The attributes mark the participant as an LLM and name its endpoint.
                var token = ActiveTokens.GenerateToken(identity, room, LiveKitGrantOptions.LlmParticipant(hidden: false),
                    name: binding.ParticipantName, ttl: TimeSpan.FromDays(7),
                    attributes: new Dictionary<string, string>
                    {
                        ["bps.llm"] = "1",
                        ["bps.llm.endpoint"] = binding.EndpointId,
                    });
                // Creates a gate with the binding's mode if the reconcile has not made one yet.
                var gate = _gates.GetOrAdd(binding.Id, _ => new LlmListenGate(binding.ListenMode));
                // A per-attempt copy captured by the callbacks below.
                var stateRoom = room;
                Raise(stateRoom, identity, "connecting");
                // Awaits the whole session. If it returns without throwing, the loop reconnects at
                // once with no delay. Activity names are lowercased into states such as
                // "listening".
                await bridge.RunAsync(Intercom.BuildLoopbackRtcUrl(), token, binding.Id, voice, binding.OutputToChannelOnly,
                    () => gate.IsOpen,
                    () => Raise(stateRoom, identity, "connected"),
                    ct,
                    conversationLabel: "intercom: " + channelName,
                    onConversation: c => c.ActivityChanged += a => Raise(stateRoom, identity, a.ToString().ToLowerInvariant()),
                    interruption: new InterruptionConfig(binding.Interruptible, binding.InterruptionMinSpeechMs,
                        binding.InterruptionSensitivity),
                    responseGain: binding.ResponseGain);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "LLM participant {Identity} in channel {Channel} failed; retrying",
                    identity, channelId);
                if (room is not null) Raise(room, identity, "error");
                // Waits 5 s before retrying. Cancellation during the wait leaves the loop.
                try { await Task.Delay(TimeSpan.FromSeconds(5), ct); } catch (OperationCanceledException) { break; }
            }
        }
        // Raised once on the way out, after a cancellation that ends the loop.
        if (room is not null) Raise(room, identity, "stopped");
    }
}
