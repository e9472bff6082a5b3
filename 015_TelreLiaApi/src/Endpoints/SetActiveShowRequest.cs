namespace TelreLia.Api.Endpoints;

/// <summary>Body of <c>PUT /api/v1/shows/active</c>: the show to open at the next start.</summary>
public sealed record SetActiveShowRequest(string Id);
