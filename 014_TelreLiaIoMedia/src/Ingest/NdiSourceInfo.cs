namespace TelreLia.Io.Media.Ingest;

/// <summary>One NDI® source as reported by the finder.</summary>
public sealed record NdiSourceInfo(string Name, string? UrlAddress);
