namespace TelreLia.Api.Endpoints;

/// <summary>Body of <c>POST /api/v1/plugins/keys</c>: a name and a PEM public key.</summary>
public sealed record PluginKeyRequest(string? Name, string? PublicKeyPem);
