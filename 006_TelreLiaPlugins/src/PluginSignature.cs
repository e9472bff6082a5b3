/*
 * Immutable records describing a plugin signature and a trusted public key, compared by value.
 */
namespace TelreLia.Plugins;

public sealed record PluginSignatureInfo(string KeyId, string Algorithm, string Signature)
{
    public const string Es256 = "ES256";
}

public sealed record TrustedKey(string KeyId, string Name, string PublicKeyPem, DateTime AddedAt);
