/*
 * Two event payloads: one carries an endpoint instance, the other an endpoint ID with its health
 * status.
 */
using System;

namespace TelreLia.Core.Endpoints
{
    public class EndpointRegistryEventArgs : EventArgs
    {
        public required IShowEndpoint Endpoint { get; init; }
    }
    
    public class EndpointHealthEventArgs : EventArgs
    {
        public required string EndpointId { get; init; }
        public required EndpointHealth Health { get; init; }
    }
}
