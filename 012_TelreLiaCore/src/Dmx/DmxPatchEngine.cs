using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace TelreLia.Core.Dmx
{
    /// <summary>
    /// Engine for processing patches and merging DMX inputs to outputs.
    /// </summary>
    public class DmxPatchEngine : IDisposable
    {
        private readonly ConcurrentDictionary<string, Patch> _patches = new();
        private readonly ConcurrentDictionary<string, byte[]> _outputBuffers = new(); // Current output state (output key -> 512 bytes)
        /// <summary>
        /// At most one fade per patch, because a new switch replaces the running one.
        /// </summary>
        private readonly ConcurrentDictionary<string, CrossfadeState> _crossfadeStates = new();
        private Timer? _crossfadeTimer;
        private bool _disposed;

        /// <summary>
        /// Event raised when DMX data is ready for output.
        /// </summary>
        public event EventHandler<DmxOutputReadyEventArgs>? OutputReady;

        /// <summary>
        /// The 16 ms period gives about 62 ticks a second. Ticks only advance fade progress and
        /// never merge or raise OutputReady.
        /// </summary>
        public DmxPatchEngine()
        {
            // Start crossfade timer (runs at ~60Hz)
            _crossfadeTimer = new Timer(_ => ProcessCrossfades(), null, 16, 16);
        }

        /// <summary>
        /// Adds a patch to the engine.
        /// </summary>
        public void AddPatch(Patch patch)
        {
            _patches[patch.Id] = patch;
        }

        /// <summary>
        /// Removes a patch.
        /// </summary>
        public bool RemovePatch(string patchId)
        {
            return _patches.TryRemove(patchId, out _);
        }

        /// <summary>
        /// Gets a patch by ID.
        /// </summary>
        public Patch? GetPatch(string patchId)
        {
            return _patches.TryGetValue(patchId, out var patch) ? patch : null;
        }

        /// <summary>
        /// Gets a patch by name.
        /// </summary>
        public Patch? GetPatchByName(string name)
        {
            return _patches.Values.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Gets all patches.
        /// </summary>
        public IEnumerable<Patch> GetPatches()
        {
            return _patches.Values.OrderBy(p => p.Name);
        }

        /// <summary>
        /// Processes DMX input and routes to output.
        /// </summary>
        public void ProcessInput(string sourceId, int universe, ReadOnlySpan<byte> data)
        {
            var now = DateTime.UtcNow;
            // A set, so an output fed by several matching inputs is merged once per call.
            var affectedOutputs = new HashSet<string>();

            foreach (var patch in _patches.Values.Where(p => p.Enabled))
            {
                // Source id matching is ordinal and case-sensitive, unlike the name lookups.
                var matchingInputs = patch.Inputs.Where(i => i.SourceId == sourceId && i.SourceUniverse == universe);

                // The copy covers only data.Length. A shorter frame leaves the higher channels
                // from earlier data, and one longer than the input buffer throws.
                foreach (var input in matchingInputs)
                {
                    // Copy data to input buffer
                    data.CopyTo(input.ChannelValues.AsSpan());
                    input.LastDataReceived = now;

                    affectedOutputs.Add($"{patch.OutputId}:{patch.OutputUniverse}");
                }
            }

            // Process merging for each affected output
            foreach (var outputKey in affectedOutputs)
            {
                ProcessOutput(outputKey);
            }
        }

        /// <summary>
        /// Processes and merges inputs for a specific output.
        /// </summary>
        private void ProcessOutput(string outputKey)
        {
            // Splits at the last colon so output ids that contain colons survive: "node:a:3" gives
            // id "node:a" and universe 3.
            var separator = outputKey.LastIndexOf(':');
            var outputId = outputKey.Substring(0, separator);
            var universe = int.Parse(outputKey.Substring(separator + 1));

            // Get all patches targeting this output
            var patches = _patches.Values
                .Where(p => p.Enabled && p.OutputId == outputId && p.OutputUniverse == universe)
                .ToList();

            // When no enabled patch targets this output, no event is raised and any cached buffer
            // is left as it was.
            if (patches.Count == 0) return;

            // Get or create output buffer
            if (!_outputBuffers.TryGetValue(outputKey, out var outputBuffer))
            {
                outputBuffer = new byte[512];
                _outputBuffers[outputKey] = outputBuffer;
            }

            // Clear buffer before merging
            Array.Clear(outputBuffer);

            // Process each patch (multiple patches to same output = submaster behavior)
            foreach (var patch in patches)
            {
                // All patches share one buffer in dictionary order, which is unspecified. HTP
                // takes the maximum, while the other modes can overwrite what earlier patches
                // wrote. A patch in a crossfade writes the blend of its two inputs instead.
                if (_crossfadeStates.TryGetValue(patch.Id, out var fade))
                    MergeCrossfade(fade, outputBuffer);
                else
                    MergeIntoBuffer(patch, outputBuffer);
            }

            // Cloned because the buffer is cleared and refilled on the next input.
            OutputReady?.Invoke(this, new DmxOutputReadyEventArgs(outputId, universe, (byte[])outputBuffer.Clone()));
        }

        /// <summary>
        /// Merges inputs from a patch into the output buffer.
        /// </summary>
        private static void MergeIntoBuffer(Patch patch, byte[] buffer)
        {
            // Every non-backup input takes part, and backup inputs take part only while marked
            // active.
            var activeInputs = patch.Inputs.Where(i => i.IsActive || !i.IsBackup).ToList();

            if (activeInputs.Count == 0) return;

            switch (patch.MergeMode)
            {
                case MergeMode.HTP:
                    MergeHTP(activeInputs, buffer);
                    break;

                case MergeMode.LTP:
                    MergeLTP(patch, activeInputs, buffer);
                    break;

                case MergeMode.Priority:
                    MergePriority(activeInputs, buffer);
                    break;

                case MergeMode.Backup:
                    MergeBackup(activeInputs, buffer);
                    break;
            }
        }

        /// <summary>
        /// Highest takes precedence merge.
        /// </summary>
        private static void MergeHTP(List<PatchInput> inputs, byte[] buffer)
        {
            foreach (var input in inputs)
            {
                for (int i = 0; i < 512; i++)
                {
                    buffer[i] = Math.Max(buffer[i], input.ChannelValues[i]);
                }
            }
        }

        /// <summary>
        /// Latest takes precedence merge.
        /// </summary>
        private static void MergeLTP(Patch patch, List<PatchInput> inputs, byte[] buffer)
        {
            // Every slot starts at DateTime.MinValue, and inputs that never received data count as
            // MinValue, so they still write. On equal times the later input in the list wins.
            // Since all channels of an input share one time, the input received last takes the
            // whole frame: A at t=1s and B at t=2s gives B's values on every channel.
            var channelTimestamps = new DateTime[512];

            foreach (var input in inputs)
            {
                var inputTime = input.LastDataReceived ?? DateTime.MinValue;

                for (int i = 0; i < 512; i++)
                {
                    if (inputTime >= channelTimestamps[i])
                    {
                        channelTimestamps[i] = inputTime;
                        buffer[i] = input.ChannelValues[i];
                    }
                }
            }
        }

        /// <summary>
        /// Priority-based merge with per-channel masking.
        /// </summary>
        private static void MergePriority(List<PatchInput> inputs, byte[] buffer)
        {
            // OrderByDescending is stable, so equal priorities keep their list order.
            var sorted = inputs.OrderByDescending(i => i.Priority).ToList();
            var channelSet = new bool[512];

            foreach (var input in sorted)
            {
                for (int i = 0; i < 512; i++)
                {
                    // Zero counts as unset: high [0,200] over low [50,10] gives [50,200]. A higher
                    // input therefore cannot hold a channel at zero against a lower one that has a
                    // value.
                    if (!channelSet[i] && input.ChannelValues[i] > 0)
                    {
                        buffer[i] = input.ChannelValues[i];
                        channelSet[i] = true;
                    }
                }
            }
        }

        /// <summary>
        /// Backup mode - uses active input only.
        /// </summary>
        private static void MergeBackup(List<PatchInput> inputs, byte[] buffer)
        {
            // Find active input, or fall back to first non-backup input
            var activeInput = inputs.FirstOrDefault(i => i.IsActive) ?? inputs.FirstOrDefault();

            // Null only for an empty list, which MergeIntoBuffer already returns on. The copy
            // throws if ChannelValues is longer than 512 bytes.
            if (activeInput != null)
            {
                activeInput.ChannelValues.CopyTo(buffer, 0);
            }
        }

        /// <summary>
        /// Blends a crossfade's frozen source frame into its target input's live data by its progress.
        /// </summary>
        private static void MergeCrossfade(CrossfadeState fade, byte[] buffer)
        {
            var progress = fade.Progress;
            for (int i = 0; i < 512; i++)
            {
                buffer[i] = (byte)Math.Round(fade.FromData[i] + (fade.ToData[i] - fade.FromData[i]) * progress);
            }
        }

        /// <summary>
        /// Switches the active input for backup mode with optional crossfade.
        /// </summary>
        public bool SwitchActiveInput(string patchIdOrName, string newInputIdOrName, int fadeDurationMs = 0)
        {
            // Looks up by Id first, and tries the name only when no patch has that Id.
            var patch = GetPatch(patchIdOrName) ?? GetPatchByName(patchIdOrName);
            if (patch == null) return false;

            // Matches SourceId or Id, ignoring case, and the first input in list order wins.
            var newInput = patch.Inputs.FirstOrDefault(i =>
                i.SourceId.Equals(newInputIdOrName, StringComparison.OrdinalIgnoreCase) ||
                i.Id.Equals(newInputIdOrName, StringComparison.OrdinalIgnoreCase));

            if (newInput == null) return false;

            // Picks the highest-priority active non-backup input, or else any active one. With
            // none active, the switch is instant even if a fade was asked for.
            var currentInput = patch.Inputs.Where(i => !i.IsBackup && i.IsActive).OrderByDescending(i => i.Priority).FirstOrDefault()
                ?? patch.Inputs.FirstOrDefault(i => i.IsActive);

            // The new input becomes the only active one on both paths. FromData is a frozen copy,
            // while ToData shares the new input's live buffer and keeps following its incoming data.
            foreach (var input in patch.Inputs)
            {
                input.IsActive = ReferenceEquals(input, newInput);
            }

            if (fadeDurationMs > 0 && currentInput != null)
            {
                // Start crossfade
                var state = new CrossfadeState
                {
                    PatchId = patch.Id,
                    FromInputId = currentInput.Id,
                    ToInputId = newInput.Id,
                    StartTime = DateTime.UtcNow,
                    DurationMs = fadeDurationMs,
                    FromData = (byte[])currentInput.ChannelValues.Clone(),
                    ToData = newInput.ChannelValues,
                    Progress = 0
                };
                _crossfadeStates[patch.Id] = state;
            }
            else
            {
                // Instant switch: bump priority above all others
                var maxPriority = patch.Inputs.Count > 0 ? patch.Inputs.Max(i => i.Priority) + 1 : 101;
                // One above the current maximum, so priorities 100 and 50 give 101. Inputs holds
                // newInput, so it is never empty here, and repeated switches keep raising the
                // value.
                newInput.Priority = maxPriority;
                // An instant switch cancels any fade still running on the patch.
                _crossfadeStates.TryRemove(patch.Id, out _);
            }

            return true;
        }

        /// <summary>
        /// Gets the crossfade state for a patch.
        /// </summary>
        public CrossfadeState? GetCrossfadeState(string patchId)
        {
            return _crossfadeStates.TryGetValue(patchId, out var state) ? state : null;
        }

        /// <summary>
        /// Processes active crossfades.
        /// </summary>
        private void ProcessCrossfades()
        {
            // The timer can still fire during or after Dispose, and this check stops a late tick.
            if (_disposed) return;

            var now = DateTime.UtcNow;
            var completed = new List<string>();

            foreach (var (patchId, state) in _crossfadeStates)
            {
                var elapsed = (now - state.StartTime).TotalMilliseconds;
                // 250 ms into a 1000 ms fade gives 0.25. Fades made by SwitchActiveInput always
                // have DurationMs above zero.
                state.Progress = (float)Math.Clamp(elapsed / state.DurationMs, 0, 1);

                if (state.Progress >= 1.0f)
                {
                    completed.Add(patchId);
                }
            }

            // Remove completed crossfades
            foreach (var patchId in completed)
            {
                // Finished fades are dropped, so GetCrossfadeState then returns null.
                _crossfadeStates.TryRemove(patchId, out _);
            }
        }

        /// <summary>
        /// Blackouts all outputs.
        /// </summary>
        public void BlackoutAll()
        {
            foreach (var buffer in _outputBuffers.Values)
            {
                // Input buffers keep their data, so the next input on an output rebuilds it with
                // every patch's earlier values.
                Array.Clear(buffer);
            }

            // Notify all outputs
            foreach (var patch in _patches.Values.Where(p => p.Enabled))
            {
                // One zero frame per enabled patch, so an output fed by several patches is
                // notified several times.
                OutputReady?.Invoke(this, new DmxOutputReadyEventArgs(patch.OutputId, patch.OutputUniverse, new byte[512]));
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Set before the timer is disposed so a tick already in flight exits early.
            _disposed = true;

            _crossfadeTimer?.Dispose();
            _crossfadeTimer = null;
            _crossfadeStates.Clear();
            _patches.Clear();
            _outputBuffers.Clear();
        }
    }

    /// <summary>
    /// State of an active crossfade.
    /// </summary>
    public class CrossfadeState
    {
        public required string PatchId { get; init; }
        public required string FromInputId { get; init; }
        public required string ToInputId { get; init; }
        public DateTime StartTime { get; init; }
        public int DurationMs { get; init; }
        public required byte[] FromData { get; init; }
        public required byte[] ToData { get; init; }
        public float Progress { get; set; }
    }

    /// <summary>
    /// Event args for output ready.
    /// </summary>
    public class DmxOutputReadyEventArgs : EventArgs
    {
        public string OutputId { get; }
        public int Universe { get; }
        public byte[] Data { get; }

        public DmxOutputReadyEventArgs(string outputId, int universe, byte[] data)
        {
            OutputId = outputId;
            Universe = universe;
            Data = data;
        }
    }
}
