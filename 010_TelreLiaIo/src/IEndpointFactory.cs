/*
 * Contract for building a show endpoint from an endpoint config.
 */
using TelreLia.Core.Endpoints;

namespace TelreLia.Io;

public interface IEndpointFactory
{
    IShowEndpoint Create(EndpointConfig config);

    IReadOnlyList<string> SupportedProviderTypes { get; }
}
