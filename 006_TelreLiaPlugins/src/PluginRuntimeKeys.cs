namespace TelreLia.Plugins;

/// <summary>
/// Signing keys the server itself trusts besides the operator's trust store.
/// </summary>
public static class PluginRuntimeKeys
{
    /// <summary>
    /// The publisher's built-in public key for signed plugin packages. This build carries none, so
    /// only keys an operator adds to the <see cref="PluginTrustStore"/> verify a package.
    /// </summary>
    public static string? BuiltInPublicKey => null;
}
