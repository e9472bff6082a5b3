/*
 * Holds a saved DMX scene as channel data keyed by universe number, plus name, description, tags
 * and timestamps. Clone returns a copy whose tag list and channel arrays are new objects, so later
 * edits to either scene leave the other unchanged.
 */
using System;
using System.Collections.Generic;
using TelreLia.Core.Storage;

namespace TelreLia.Core.Dmx
{
    /// <summary>
    /// Saved DMX scene.
    /// </summary>
    public class DmxScene : IHasId
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public required string Name { get; set; }
        public string? Description { get; set; }

        public Dictionary<int, byte[]> Universes { get; set; } = new();

        public DateTime CapturedAt { get; set; } = DateTime.UtcNow;
        public DateTime ModifiedAt { get; set; } = DateTime.UtcNow;
        public List<string> Tags { get; set; } = [];

        /// <summary>
        /// Creates a deep copy of the scene.
        /// </summary>
        public DmxScene Clone()
        {
            // The Id is copied rather than newly generated, so the clone keeps the original's
            // identity.
            var clone = new DmxScene
            {
                Id = Id,
                Name = Name,
                Description = Description,
                CapturedAt = CapturedAt,
                ModifiedAt = ModifiedAt,
                Tags = new List<string>(Tags)
            };

            foreach (var (universe, data) in Universes)
            {
                // Each universe's array is cloned so changes to the copy's channel data do not
                // reach the original.
                clone.Universes[universe] = (byte[])data.Clone();
            }

            return clone;
        }
    }
}
