using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TelreLia.Core.Endpoints;
using TelreLia.Core.Intercom;
using TelreLia.Io.Ai;
using TelreLia.Io.Ai.Voice;

namespace TelreLia.Io.Intercom;

/// <summary>
/// Runs the voice LLM bindings of the intercom channels: each enabled binding that is not hidden
/// joins its channel's room as the participant <c>llm:{bindingId}</c> through an
/// <see cref="IntercomLlmBridge"/>, hearing the room through the binding's
/// <see cref="LlmListenGate"/>. Rebuilt when the bindings or channels change.
/// </summary>
public sealed class IntercomLlmParticipantRunner : BackgroundService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    private readonly IntercomService _intercom;
    private readonly LiveKitTokenService _tokens;
    private readonly IEndpointRegistry _registry;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<IntercomLlmParticipantRunner> _logger;
    private readonly ConcurrentDictionary<string, Worker> _workers = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, LlmListenGate> _gates = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _wake = new(0, 1);

    private sealed class Worker(string channelId, string channelName, VoiceLlmBinding binding, string signature)
    {
        public string ChannelId { get; } = channelId;
        public string ChannelName { get; } = channelName;
        public VoiceLlmBinding Binding { get; } = binding;
        public string Signature { get; } = signature;
        public CancellationTokenSource Cts { get; } = new();
        public Task? Task { get; set; }
    }

    public IntercomLlmParticipantRunner(
        IntercomService intercom,
        LiveKitTokenService tokens,
        IEndpointRegistry registry,
        ILoggerFactory loggerFactory)
    {
        _intercom = intercom;
        _tokens = tokens;
        _registry = registry;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<IntercomLlmParticipantRunner>();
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

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _intercom.LlmBindingsChanged += Wake;
        _intercom.ChannelsChanged += Wake;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await ReconcileAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Intercom LLM binding reconcile failed");
                }
                try { await _wake.WaitAsync(PollInterval, stoppingToken); }
                catch (OperationCanceledException) { break; }
            }
        }
        finally
        {
            _intercom.LlmBindingsChanged -= Wake;
            _intercom.ChannelsChanged -= Wake;
            foreach (var id in _workers.Keys.ToList())
                await StopWorkerAsync(id);
        }
    }

    private void Wake()
    {
        try { _wake.Release(); } catch (SemaphoreFullException) { }
    }

    private async Task ReconcileAsync()
    {
        var bindings = new Dictionary<string, (string ChannelId, string ChannelName, VoiceLlmBinding Binding)>(StringComparer.Ordinal);
        foreach (var channel in await _intercom.GetChannelsAsync())
        {
            foreach (var binding in channel.VoiceLlmBindings)
                bindings[binding.Id] = (channel.Id, channel.Name, binding);
        }

        foreach (var id in _gates.Keys.Where(id => !bindings.ContainsKey(id)).ToList())
            _gates.TryRemove(id, out _);
        foreach (var (id, entry) in bindings)
            _gates.GetOrAdd(id, _ => new LlmListenGate(entry.Binding.ListenMode)).SetMode(entry.Binding.ListenMode);

        // A hidden binding keeps its bridge down.
        var wanted = bindings.Where(b => b.Value.Binding.Enabled && !b.Value.Binding.Hidden)
            .ToDictionary(b => b.Key, b => b.Value, StringComparer.Ordinal);
        foreach (var (id, worker) in _workers.ToList())
        {
            if (!wanted.TryGetValue(id, out var entry) || Signature(entry.ChannelId, entry.Binding) != worker.Signature)
                await StopWorkerAsync(id);
        }
        foreach (var (id, entry) in wanted.Where(w => !_workers.ContainsKey(w.Key)))
        {
            var worker = new Worker(entry.ChannelId, entry.ChannelName, entry.Binding, Signature(entry.ChannelId, entry.Binding));
            _workers[id] = worker;
            worker.Task = Task.Run(() => RunAsync(worker, worker.Cts.Token));
        }
    }

    private static string Signature(string channelId, VoiceLlmBinding b)
        => $"{channelId}|{b.EndpointId}|{b.ParticipantName}|{b.OutputToChannelOnly}|{b.Interruptible}|" +
           $"{b.InterruptionMinSpeechMs}|{b.InterruptionSensitivity}|{b.ResponseGain}";

    private async Task StopWorkerAsync(string id)
    {
        if (!_workers.TryRemove(id, out var worker)) return;
        worker.Cts.Cancel();
        if (worker.Task is { } task)
        {
            try { await task.WaitAsync(TimeSpan.FromSeconds(5)); } catch { }
        }
        worker.Cts.Dispose();
    }

    private void Raise(string room, string identity, string state)
    {
        try { StateChanged?.Invoke(room, identity, state); }
        catch (Exception ex) { _logger.LogWarning(ex, "LLM participant state listener failed"); }
    }

    private async Task RunAsync(Worker worker, CancellationToken ct)
    {
        var binding = worker.Binding;
        var identity = "llm:" + binding.Id;
        var bridge = new IntercomLlmBridge(_loggerFactory.CreateLogger<IntercomLlmBridge>());
        string? room = null;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (_intercom.LiveKitStatus is not LiveKitStatus.Running
                    || _registry.GetById(binding.EndpointId) is not VoiceLlmEndpoint voice || !voice.IsOpen)
                {
                    await Task.Delay(TimeSpan.FromSeconds(3), ct);
                    continue;
                }
                room = IntercomRoomNames.Channel(_intercom.TenantId, worker.ChannelId);
                var tokens = _intercom.ResolveActiveWebRtcServer()?.Tokens ?? _tokens;
                var token = tokens.GenerateToken(identity, room, LiveKitGrantOptions.LlmParticipant(hidden: false),
                    name: binding.ParticipantName, ttl: TimeSpan.FromDays(7),
                    attributes: new Dictionary<string, string>
                    {
                        ["bps.llm"] = "1",
                        ["bps.llm.endpoint"] = binding.EndpointId,
                    });
                var gate = _gates.GetOrAdd(binding.Id, _ => new LlmListenGate(binding.ListenMode));
                var stateRoom = room;
                Raise(stateRoom, identity, "connecting");
                await bridge.RunAsync(_intercom.BuildLoopbackRtcUrl(), token, binding.Id, voice, binding.OutputToChannelOnly,
                    () => gate.IsOpen,
                    () => Raise(stateRoom, identity, "connected"),
                    ct,
                    conversationLabel: "intercom: " + worker.ChannelName,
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
                _logger.LogWarning(ex, "LLM participant {Identity} in channel {Channel} failed; retrying",
                    identity, worker.ChannelId);
                if (room is not null) Raise(room, identity, "error");
                try { await Task.Delay(TimeSpan.FromSeconds(5), ct); } catch (OperationCanceledException) { break; }
            }
        }
        if (room is not null) Raise(room, identity, "stopped");
    }
}
