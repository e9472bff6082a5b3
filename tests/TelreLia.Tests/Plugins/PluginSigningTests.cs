using TelreLia.Plugins;

namespace TelreLia.Tests.Plugins;

public class PluginSigningTests
{
    private static byte[] Dimmer() => PluginTestPackages.Zip(PluginTestPackages.DimmerFiles());

    [Fact]
    public async Task SignedPackage_VerifiesAgainstTrustedKey()
    {
        using var dir = new PluginTempDir();
        var (signed, publicPem, keyId) = PluginTestPackages.Signed(Dimmer());
        var store = new PluginTrustStore(dir.Sub("keys.json"));
        store.Add("Test publisher", publicPem);

        var package = await PluginTestPackages.Reader().ReadAsync(new MemoryStream(signed));

        Assert.Equal(keyId, package.EmbeddedSignature!.KeyId);
        Assert.Equal(PluginPackageCrypto.ComputeDigest(Dimmer()), package.Digest);
        Assert.Equal(keyId, store.VerifySignature(package.Digest, package.EmbeddedSignature).KeyId);
    }

    [Fact]
    public async Task ChangedEntry_IsRefused()
    {
        using var dir = new PluginTempDir();
        var (signed, publicPem, _) = PluginTestPackages.Signed(Dimmer());
        var store = new PluginTrustStore(dir.Sub("keys.json"));
        store.Add("Test publisher", publicPem);
        var tampered = PluginTestPackages.ReplaceEntry(signed, "lib/proto.lua",
            PluginTestPackages.ProtoLua.Replace("v * s", "v * s * 10"));

        var package = await PluginTestPackages.Reader().ReadAsync(new MemoryStream(tampered));

        var ex = Assert.Throws<PluginValidationException>(() => store.VerifySignature(package.Digest, package.EmbeddedSignature!));
        Assert.Contains("does not verify", ex.Message);
    }

    [Fact]
    public async Task UnknownOrRemovedKey_IsRefused()
    {
        using var dir = new PluginTempDir();
        var (signed, publicPem, keyId) = PluginTestPackages.Signed(Dimmer());
        var store = new PluginTrustStore(dir.Sub("keys.json"));
        store.Add("Other publisher", PluginPackageCrypto.GenerateKeyPair().publicPem);
        var package = await PluginTestPackages.Reader().ReadAsync(new MemoryStream(signed));

        var unknown = Assert.Throws<PluginValidationException>(() => store.VerifySignature(package.Digest, package.EmbeddedSignature!));
        Assert.Contains($"key '{keyId}' which is not in this node's trust store", unknown.Message);

        // Trusted, persisted to the file, then removed again.
        store.Add("Test publisher", publicPem);
        var reopened = new PluginTrustStore(dir.Sub("keys.json"));
        Assert.Equal(keyId, reopened.VerifySignature(package.Digest, package.EmbeddedSignature!).KeyId);
        Assert.True(reopened.Remove(keyId));
        Assert.Throws<PluginValidationException>(() => reopened.VerifySignature(package.Digest, package.EmbeddedSignature!));
    }
}
