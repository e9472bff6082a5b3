namespace TelreLia.Io.Network;

/// <summary>
/// The port the server's web console and HTTP API listen on, as chosen at start.
/// </summary>
public sealed record ServerPortInfo(int WebConsolePort);
