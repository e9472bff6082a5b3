using TelreLia.Plugins;

namespace TelreLia.Tests.Plugins;

public class PluginWorkspaceTests
{
    [Theory]
    [InlineData(PluginWorkspaceTemplates.Device)]
    [InlineData(PluginWorkspaceTemplates.Interactive)]
    public async Task TemplateWorkspace_ValidatesAndPacksIntoAReadablePackage(string template)
    {
        using var dir = new PluginTempDir();
        var service = new PluginWorkspaceService(dir.Path, PluginTestPackages.Reader());

        var info = service.Create("Stage \"Left\"", "com.test.stage", template);

        Assert.Equal("Stage \"Left\"", info.ManifestName);
        Assert.Contains(service.ListFiles(info.Id), f => f.Path == "main.lua");
        Assert.Empty(await service.ValidateAsync(info.Id));
        var (bytes, fileName) = await service.PackAsync(info.Id);
        Assert.Equal("com.test.stage-0.1.0.bpplugin", fileName);
        var package = await PluginTestPackages.Reader().ReadAsync(new MemoryStream(bytes));
        Assert.Equal("com.test.stage", package.Manifest.Id);
        Assert.Equal(template == PluginWorkspaceTemplates.Interactive, package.Manifest.Interactive is not null);
    }

    [Fact]
    public async Task Workspace_EnforcesStructureRulesAndReportsBrokenLua()
    {
        using var dir = new PluginTempDir();
        var service = new PluginWorkspaceService(dir.Path, PluginTestPackages.Reader());
        var info = service.Create("Stage", "com.test.stage", PluginWorkspaceTemplates.Device);

        var entry = Assert.Throws<PluginWorkspaceRuleException>(() => service.DeleteFile(info.Id, "main.lua"));
        Assert.Equal(PluginWorkspaceStructureRules.CodeProtectedFile, entry.Violation.Code);
        var luaInAssets = Assert.Throws<PluginWorkspaceRuleException>(() =>
            service.WriteTextFile(info.Id, "assets/x.lua", "return 1"));
        Assert.Equal(PluginWorkspaceStructureRules.CodeLuaOutsideRootOrLib, luaInAssets.Violation.Code);
        Assert.Throws<PluginWorkspaceRuleException>(() => service.WriteTextFile(info.Id, "../escape.lua", ""));
        Assert.Throws<ArgumentException>(() => service.Create("X", "Not An Id", PluginWorkspaceTemplates.Device));

        service.WriteTextFile(info.Id, "lib/protocol.lua", "local P = {\nreturn P");
        Assert.Contains(await service.ValidateAsync(info.Id), e => e.StartsWith("lib/protocol.lua:"));
        await Assert.ThrowsAsync<PluginValidationException>(() => service.PackAsync(info.Id));

        service.Delete(info.Id);
        Assert.Null(service.Get(info.Id));
    }
}
