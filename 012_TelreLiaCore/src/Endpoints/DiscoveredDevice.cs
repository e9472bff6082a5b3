using System.Collections.Generic;

namespace TelreLia.Core.Endpoints
{
    /// <summary>
    /// A device discovered by a provider. The minimum surface
    /// is name + optional address; provider-specific extras (universe, model, IP, etc.)
    /// live in <see cref="Properties"/>.
    /// </summary>
    public class DiscoveredDevice
    {
        /// <summary>
        /// Display-name candidate surfaced by the provider (e.g. CasparCG server label,
        /// OSC service name). The user may rename when adding.
        /// </summary>
        public required string Name { get; init; }

        /// <summary>
        /// Optional network address (IP, host name, etc.) for the device.
        /// </summary>
        public string? Address { get; init; }

        /// <summary>
        /// Free-form provider-specific properties.
        /// </summary>
        public Dictionary<string, object> Properties { get; init; } = new();
    }
}
