using System;
using System.Linq;

namespace TelreLia.Core.Endpoints
{
    /// <summary>
    /// Event args for DMX data from providers.
    /// </summary>
    public class DmxDataEventArgs : EventArgs
    {
        public int Universe { get; init; }
        /// <summary>
        /// Defaults to an empty array, so args built without data carry zero channels.
        /// </summary>
        public byte[] Data { get; init; } = Array.Empty<byte>();
        public DateTime Timestamp { get; init; } = DateTime.UtcNow;

    }
}
