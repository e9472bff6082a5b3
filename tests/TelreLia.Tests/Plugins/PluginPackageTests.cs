using TelreLia.Plugins;

namespace TelreLia.Tests.Plugins;

public class PluginPackageTests
{
    [Fact]
    public async Task ReadAsync_ChecksPackage_AndExtractsIt()
    {
        var package = await PluginTestPackages.Reader()
            .ReadAsync(new MemoryStream(PluginTestPackages.Zip(PluginTestPackages.DimmerFiles())));

        Assert.Equal(PluginTestPackages.DimmerId, package.Manifest.Id);
        Assert.Equal("set_level", Assert.Single(package.Manifest.Actions).Id);
        Assert.Equal("Control", package.Manifest.FindEndpoint("default")!.Kind);
        Assert.Null(package.EmbeddedSignature);
        Assert.Equal(32, package.Digest.Length);

        using var dir = new PluginTempDir();
        package.ExtractTo(dir.Path);
        Assert.Equal(PluginTestPackages.ProtoLua, File.ReadAllText(Path.Combine(dir.Path, "lib", "proto.lua")));
    }

    [Fact]
    public async Task ReadAsync_ReportsManifestEntryAndLuaProblemsTogether()
    {
        var files = PluginTestPackages.DimmerFiles();
        files["plugin.json"] = files["plugin.json"]
            .Replace("\"com.test.dimmer\"", "\"Com Test\"")
            .Replace("\"main.lua\"", "\"start.lua\"");
        files["lib/proto.lua"] = "function broken(";

        var ex = await Assert.ThrowsAsync<PluginValidationException>(() =>
            PluginTestPackages.Reader().ReadAsync(new MemoryStream(PluginTestPackages.Zip(files))));

        Assert.Contains(ex.Errors, e => e.Contains("manifest 'id' 'Com Test' is invalid"));
        Assert.Contains(ex.Errors, e => e.Contains("entry file 'start.lua' is not present"));
        Assert.Contains(ex.Errors, e => e.StartsWith("lib/proto.lua:"));
    }

    [Theory]
    [InlineData("../escape.lua", "invalid path segment")]
    [InlineData("/abs.lua", "absolute path")]
    public async Task ReadAsync_RefusesEntriesOutsideThePackage(string entry, string expected)
    {
        var files = PluginTestPackages.DimmerFiles();
        files[entry] = "return 1";

        var ex = await Assert.ThrowsAsync<PluginValidationException>(() =>
            PluginTestPackages.Reader().ReadAsync(new MemoryStream(PluginTestPackages.Zip(files))));

        Assert.Contains(ex.Errors, e => e.Contains(expected));
    }

    [Fact]
    public async Task ReadAsync_RefusesBrokenJsonAndNonZip()
    {
        var files = PluginTestPackages.DimmerFiles();
        files["plugin.json"] = "{ \"id\": ";
        var json = await Assert.ThrowsAsync<PluginValidationException>(() =>
            PluginTestPackages.Reader().ReadAsync(new MemoryStream(PluginTestPackages.Zip(files))));
        Assert.Contains("plugin.json is not valid JSON", json.Message);

        var zip = await Assert.ThrowsAsync<PluginValidationException>(() =>
            PluginTestPackages.Reader().ReadAsync(new MemoryStream("not a zip"u8.ToArray())));
        Assert.Contains("not a valid .bpplugin", zip.Message);
    }

    [Fact]
    public void Validate_GatesOnServerVersion()
    {
        var manifest = PluginManifest.Parse(PluginTestPackages.DimmerManifest);
        Assert.Empty(PluginManifestValidator.Validate(manifest));

        manifest.MinServerVersion = $"{PluginManifestValidator.ServerVersion.Major}.{PluginManifestValidator.ServerVersion.Minor}";
        Assert.Empty(PluginManifestValidator.Validate(manifest));

        manifest.MinServerVersion = $"{PluginManifestValidator.ServerVersion.Major + 1}.0.0";
        Assert.Contains(PluginManifestValidator.Validate(manifest), e => e.StartsWith("plugin requires server version"));

        manifest.MinServerVersion = "soon";
        Assert.Contains(PluginManifestValidator.Validate(manifest), e => e.Contains("is not a valid version"));
    }

    [Fact]
    public void SemVer_OrdersReleasesAfterPrereleasesAndIgnoresBuildMetadata()
    {
        Assert.True(SemVer.Compare("1.10.0", "1.9.9") > 0);
        Assert.True(SemVer.Compare("2.0.0-rc.1", "2.0.0") < 0);
        Assert.Equal(0, SemVer.Compare("1.2", "1.2.0+build.7"));
    }
}
