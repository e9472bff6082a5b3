using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;

namespace TelreLia.Core.Dmx
{
    /// <summary>
    /// Central DMX routing hub.
    /// </summary>
    public class DmxHub
    {
        /// <summary>
        /// Keyed by universe number. Universes are created on first use, and no member here removes
        /// them.
        /// </summary>
        private readonly ConcurrentDictionary<int, DmxUniverse> _universes = new();

        /// <summary>
        /// Scene storage.
        /// </summary>
        public DmxSceneStore SceneStore { get; }

        /// <summary>
        /// Patch engine for source/output routing.
        /// </summary>
        public DmxPatchEngine PatchEngine { get; } = new();

        /// <summary>
        /// Event raised when any universe data changes.
        /// </summary>
        public event EventHandler<DmxUniverseChangedEventArgs>? UniverseChanged;

        public DmxHub(DmxSceneStore sceneStore)
        {
            SceneStore = sceneStore;
        }

        /// <summary>
        /// Gets or creates a universe.
        /// </summary>
        public DmxUniverse GetOrCreateUniverse(int number)
        {
            // Under contention the factory may run twice, but every caller gets the one stored
            // instance.
            return _universes.GetOrAdd(number, n => new DmxUniverse(n));
        }

        /// <summary>
        /// Gets a universe if it exists.
        /// </summary>
        public DmxUniverse? GetUniverse(int number)
        {
            return _universes.TryGetValue(number, out var universe) ? universe : null;
        }

        /// <summary>
        /// Gets all universes.
        /// </summary>
        public IEnumerable<DmxUniverse> GetUniverses()
        {
            return _universes.Values.OrderBy(u => u.UniverseNumber);
        }

        /// <summary>
        /// Sets a channel value and routes to outputs.
        /// </summary>
        public void SetChannel(int universe, int channel, byte value)
        {
            var dmx = GetOrCreateUniverse(universe);
            dmx[channel] = value;

            // This one array goes to the event handlers and to the patch engine under source id
            // "direct", so only inputs with that SourceId receive SetChannel writes.
            var data = dmx.GetChannelsCopy();
            // Listeners are notified before routing, so they see the change before any
            // OutputReady.
            UniverseChanged?.Invoke(this, new DmxUniverseChangedEventArgs(universe, data));

            // Route through patch engine
            PatchEngine.ProcessInput("direct", universe, data);
        }

        /// <summary>
        /// Blackouts all universes.
        /// </summary>
        public void Blackout()
        {
            foreach (var dmx in _universes.Values)
            {
                dmx.Blackout();
                // Listeners get a fresh zeroed 512-channel frame rather than the universe's own
                // buffer.
                var data = new byte[512];
                UniverseChanged?.Invoke(this, new DmxUniverseChangedEventArgs(dmx.UniverseNumber, data));
            }
            // Runs once after all universes and zeroes every enabled patch's output, including
            // outputs fed by other sources.
            PatchEngine.BlackoutAll();
        }

        /// <summary>
        /// Recalls a scene and routes through patch engine.
        /// </summary>
        public bool RecallScene(string sceneName)
        {
            // Null means no such scene, so nothing changes and false is returned.
            var universes = SceneStore.RecallScene(sceneName);
            if (universes == null) return false;

            foreach (var (universeNum, data) in universes)
            {
                var dmx = GetOrCreateUniverse(universeNum);
                // Written starting at channel 1, then routed under source id "scene", which patch
                // inputs must match.
                dmx.SetChannels(1, data);
                UniverseChanged?.Invoke(this, new DmxUniverseChangedEventArgs(universeNum, data));

                // Route through patch engine
                PatchEngine.ProcessInput("scene", universeNum, data);
            }

            return true;
        }
    }

    /// <summary>
    /// Event args for universe changes.
    /// </summary>
    public class DmxUniverseChangedEventArgs : EventArgs
    {
        public int Universe { get; }
        public byte[] Data { get; }
        public DateTime Timestamp { get; } = DateTime.UtcNow;

        public DmxUniverseChangedEventArgs(int universe, byte[] data)
        {
            Universe = universe;
            Data = data;
        }
    }
}
