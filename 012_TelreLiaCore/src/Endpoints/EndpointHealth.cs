using System;
using System.Collections.Generic;

namespace TelreLia.Core.Endpoints
{
    /// <summary>
    /// Health status of an endpoint.
    /// </summary>
    public class EndpointHealth
    {
        /// <summary>
        /// Overall health state.
        /// </summary>
        public EndpointHealthState State { get; set; }

        /// <summary>
        /// Human-readable status message.
        /// </summary>
        public string? Message { get; set; }

        /// <summary>
        /// Timestamp of the health check.
        /// </summary>
        public DateTime CheckedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Additional diagnostic details.
        /// </summary>
        public Dictionary<string, object?> Metrics { get; set; } = new();

        /// <summary>
        /// Creates a healthy status.
        /// </summary>
        public static EndpointHealth Healthy(string? message = null) => new()
        {
            State = EndpointHealthState.Healthy,
            Message = message
        };

        /// <summary>
        /// Creates a degraded status.
        /// </summary>
        public static EndpointHealth Degraded(string? message = null) => new()
        {
            State = EndpointHealthState.Degraded,
            Message = message
        };

        /// <summary>
        /// Creates a failed status.
        /// </summary>
        public static EndpointHealth Failed(string message) => new()
        {
            State = EndpointHealthState.Failed,
            Message = message
        };

        /// <summary>
        /// Creates an offline status.
        /// </summary>
        public static EndpointHealth Offline(string? message = null) => new()
        {
            State = EndpointHealthState.Offline,
            Message = message
        };
    }
}
