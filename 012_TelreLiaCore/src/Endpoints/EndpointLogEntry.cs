namespace TelreLia.Core.Endpoints;

/// <summary>One log line of an endpoint.</summary>
public sealed record EndpointLogEntry(DateTime Timestamp, string Level, string Message);
