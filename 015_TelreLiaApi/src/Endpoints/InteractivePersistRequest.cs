namespace TelreLia.Api.Endpoints;

/// <summary>Body of <c>PUT /api/v1/interactives/{id}/persist</c>: whether the instance's state survives restarts.</summary>
public sealed record InteractivePersistRequest(bool Enabled);
