using System.Security.Cryptography;

namespace TelreLia.Services.Cloud.Security;

/// <summary>
/// Key material for a tunnel session: each handshake gets a fresh key pair whose public half is
/// sent to the on-prem server.
/// </summary>
public static class TunnelSessionCrypto
{
    /// <summary>A new ECDSA P-256 key pair as PEM (SubjectPublicKeyInfo and PKCS#8).</summary>
    public static TunnelSessionKeyPair GenerateKeyPair()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return new TunnelSessionKeyPair(key.ExportSubjectPublicKeyInfoPem(), key.ExportPkcs8PrivateKeyPem());
    }
}
