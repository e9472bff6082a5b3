namespace TelreLia.Services.Cloud.Security;

/// <summary>
/// A tunnel session key pair in PEM form.
/// </summary>
public sealed record TunnelSessionKeyPair(string PublicKeyPem, string PrivateKeyPem);
