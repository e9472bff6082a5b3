using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TelreLia.Core.Storage;

namespace TelreLia.Core.Dmx
{
    /// <summary>
    /// Saved DMX scenes, kept in memory and persisted through the scene repository.
    /// </summary>
    public class DmxSceneStore
    {
        private readonly IRepository<DmxScene> _repository;
        private readonly Dictionary<string, DmxScene> _scenes = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new();

        public DmxSceneStore(IRepository<DmxScene> repository)
        {
            _repository = repository;
            foreach (var scene in repository.GetAllAsync().GetAwaiter().GetResult())
            {
                _scenes[scene.Name] = scene;
            }
        }

        /// <summary>
        /// Saves the given universes under a scene name, replacing a scene of the same name.
        /// </summary>
        public async Task<DmxScene> CaptureSceneAsync(string name, IEnumerable<DmxUniverse> universes, string? description = null)
        {
            DmxScene scene;
            lock (_lock)
            {
                scene = _scenes.TryGetValue(name, out var existing)
                    ? existing
                    : new DmxScene { Name = name, CapturedAt = DateTime.UtcNow };
                scene.Description = description ?? scene.Description;
                scene.Universes = universes.ToDictionary(u => u.UniverseNumber, u => u.GetChannelsCopy());
                scene.ModifiedAt = DateTime.UtcNow;
                _scenes[name] = scene;
            }
            await _repository.SaveAsync(scene);
            return scene;
        }

        /// <summary>
        /// Channel data of a scene by universe number, as copies; null when no scene has that name.
        /// </summary>
        public Dictionary<int, byte[]>? RecallScene(string name)
        {
            lock (_lock)
            {
                if (!_scenes.TryGetValue(name, out var scene)) return null;
                return scene.Universes.ToDictionary(kv => kv.Key, kv => (byte[])kv.Value.Clone());
            }
        }

        /// <summary>All scenes, ordered by name.</summary>
        public IReadOnlyList<DmxScene> GetScenes()
        {
            lock (_lock) return _scenes.Values.OrderBy(s => s.Name).ToList();
        }

        /// <summary>Deletes a scene by name; false when there is none.</summary>
        public async Task<bool> DeleteSceneAsync(string name)
        {
            DmxScene? scene;
            lock (_lock)
            {
                if (!_scenes.Remove(name, out scene)) return false;
            }
            await _repository.DeleteAsync(scene.Id);
            return true;
        }
    }
}
