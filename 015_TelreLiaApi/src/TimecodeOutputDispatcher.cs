/*
 * Bridges timecode slots and endpoints in both directions while the host runs. Outbound, each slot
 * update walks the slot's output ids and fires a send to every enabled, open endpoint, shifted by
 * that endpoint's offset. Inbound, a nested registry follower hooks every timecode endpoint and
 * feeds what it receives into the slots naming it as input. Start and stop pair subscribing to the
 * slot manager with starting and stopping that follower.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TelreLia.Core.Endpoints;
using TelreLia.Core.Timecode;

namespace TelreLia.Api;

/// <summary>
/// While running, sends each timecode update of a slot to the slot's outputs: every open
/// endpoint in <see cref="TimecodeSlot.OutputEndpointIds"/> whose broadcasting is enabled in
/// <see cref="TimecodeSlot.EnabledOutputs"/> gets the slot's timecode shifted by its binding's
/// <see cref="TimecodeOutputBinding.OffsetMs"/>. The other way, timecode an input endpoint receives
/// is applied to the slots whose <see cref="TimecodeSlot.InputEndpointId"/> names it.
/// </summary>
public sealed class TimecodeOutputDispatcher : IHostedService
{
    private readonly TimecodeSlotManager _slots;
    private readonly IEndpointRegistry _endpoints;
    private readonly ILogger<TimecodeOutputDispatcher> _logger;
    private readonly InputFollower _inputs;

    public TimecodeOutputDispatcher(TimecodeSlotManager slots, IEndpointRegistry endpoints,
        ILogger<TimecodeOutputDispatcher> logger)
    {
        _slots = slots;
        _endpoints = endpoints;
        _logger = logger;
        _inputs = new InputFollower(endpoints, slots);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _slots.TimecodeUpdated += OnTimecodeUpdated;
        return _inputs.StartAsync(cancellationToken);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _slots.TimecodeUpdated -= OnTimecodeUpdated;
        return _inputs.StopAsync(cancellationToken);
    }

    private void OnTimecodeUpdated(object? sender, TimecodeSlot slot)
    {
        var frameRate = slot.FrameRate;
        var current = slot.CurrentTimecode;
        // The id list is copied first, so the loop walks a snapshot even if the slot's list
        // changes during dispatch.
        foreach (var endpointId in slot.OutputEndpointIds.ToList())
        {
            if (!slot.EnabledOutputs.Contains(endpointId)) continue;
            var endpoint = _endpoints.GetById(endpointId);
            // Ids with no registered endpoint, or with an endpoint that is not open, are skipped
            // silently.
            if (endpoint is null || !endpoint.IsOpen) continue;

            // An endpoint with no binding gets offset 0 and the slot's timecode unchanged. An
            // offset of -200 sends the slot's timecode shifted 200 ms earlier.
            var offsetMs = slot.OutputBindings.FirstOrDefault(b => b.EndpointId == endpointId)?.OffsetMs ?? 0;
            var tc = offsetMs == 0 ? current : current.AddMilliseconds(offsetMs, frameRate);
            // The slot-aware interface is checked first, so an endpoint implementing both gets
            // only the slot call. An endpoint implementing neither is skipped.
            switch (endpoint)
            {
                case ITimecodeSlotOutput slotOutput:
                    // Sends are not awaited, so one slow endpoint does not delay the others or the
                    // slot manager's event.
                    _ = SendAsync(endpoint, () => slotOutput.ReceiveTimecodeAsync(tc, frameRate, slot));
                    break;
                case ITimecodeEndpoint timecodeEndpoint:
                    _ = SendAsync(endpoint, () => timecodeEndpoint.SendTimecodeAsync(tc, frameRate));
                    break;
            }
        }
    }

    /// <summary>
    /// A failed send is logged with the endpoint's id and name and goes no further.
    /// </summary>
    private async Task SendAsync(IShowEndpoint endpoint, Func<Task> send)
    {
        try
        {
            await send();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Timecode output to endpoint {Id} ({Name}) failed", endpoint.Id, endpoint.Name);
        }
    }

    /// <summary>Applies what each timecode endpoint receives to the slots that take their input from it.</summary>
    private sealed class InputFollower(IEndpointRegistry endpoints, TimecodeSlotManager slots)
        : EndpointRegistryFollower<ITimecodeEndpoint>(endpoints)
    {
        /// <summary>
        /// Maps each attached endpoint id to its endpoint and handler, so Detach can unsubscribe
        /// that exact delegate.
        /// </summary>
        private readonly Dictionary<string, (ITimecodeEndpoint Endpoint, EventHandler<TimecodeEventArgs> Handler)> _attached = new();

        protected override IEnumerable<string> AttachedIds => _attached.Keys;

        protected override void Attach(ITimecodeEndpoint endpoint)
        {
            // Detaching first keeps a re-attached endpoint from receiving two handlers.
            Detach(endpoint.Id);
            EventHandler<TimecodeEventArgs> handler = (_, e) =>
            {
                // Every slot naming this endpoint as input gets the timecode; when none does, the
                // value is dropped.
                foreach (var slot in slots.Slots.Where(s => s.InputEndpointId == endpoint.Id))
                    slots.ApplyExternalTimecode(slot, e.Timecode, e.FrameRate);
            };
            endpoint.TimecodeReceived += handler;
            _attached[endpoint.Id] = (endpoint, handler);
        }

        protected override void Detach(string endpointId)
        {
            if (_attached.Remove(endpointId, out var attached))
                attached.Endpoint.TimecodeReceived -= attached.Handler;
        }
    }
}
