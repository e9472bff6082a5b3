/*
 * The tests cover LuaScriptHost's static helpers, which read Lua source text without running it.
 * One helper lists public top-level functions with their arity and parameters. Another looks up a
 * single function's arity, and a third checks whether a name is declared. GetScriptingHelp maps a
 * topic to help text.
 */
using TelreLia.Scripting;

namespace TelreLia.Tests.Scripting;

public class LuaScriptDeclarationTests
{
    /// <summary>
    /// The source mixes both declaration forms, function name() and name = function(). It also has
    /// an underscore-private function, a vararg function and an indented local function.
    /// </summary>
    private const string Source = """
        function go(a, b)
        end
        stop = function()
        end
        function _private(x) end
        function Vary(x, ...) end
          local function helper(y) end
        """;

    [Fact]
    public void PublicDeclarations_ListTopLevelFunctionsWithTheirArity()
    {
        var declarations = LuaScriptHost.GetPublicFunctionDeclarations(Source);

        // _private and the local helper are left out, and the rest keep their source order.
        Assert.Equal(["go", "stop", "Vary"], declarations.Select(d => d.Name));
        // A vararg function has null arity, while its Parameters still list the named ones, here
        // just "x".
        Assert.Equal([2, 0, null], declarations.Select(d => d.Arity));
        Assert.Equal(["x"], declarations[2].Parameters);
        Assert.Empty(LuaScriptHost.GetPublicFunctionDeclarations(null));
    }

    [Fact]
    public void DeclaredArity_CoversBothFormsVarargsAndMissingFunctions()
    {
        Assert.Equal((true, (int?)2), LuaScriptHost.GetDeclaredArity(Source, "go"));
        Assert.Equal((true, (int?)0), LuaScriptHost.GetDeclaredArity(Source, "stop"));
        Assert.Equal((true, (int?)null), LuaScriptHost.GetDeclaredArity(Source, "Vary"));
        // The arity lookup does find the local helper, even though it is not listed as public.
        Assert.Equal((true, (int?)1), LuaScriptHost.GetDeclaredArity(Source, "helper"));
        Assert.Equal((false, (int?)null), LuaScriptHost.GetDeclaredArity(Source, "nothing"));
        Assert.True(LuaScriptHost.DeclaresFunction(Source, "stop"));
        // Names must match whole, so "sto" does not match "stop".
        Assert.False(LuaScriptHost.DeclaresFunction(Source, "sto"));
    }

    [Fact]
    public void ScriptingHelp_PicksTheTopicOrFallsBackToTheOverview()
    {
        var overview = LuaScriptHost.GetScriptingHelp();

        // The topic is trimmed and matched regardless of case, so " Audio " finds the audio help.
        // An unknown topic returns the overview with an "Unknown topic" notice added.
        Assert.StartsWith("show.audio", LuaScriptHost.GetScriptingHelp(" Audio "));
        Assert.StartsWith("Cartwall", LuaScriptHost.GetScriptingHelp("cartwall"));
        Assert.StartsWith(overview, LuaScriptHost.GetScriptingHelp("nonsense"));
        Assert.Contains("Unknown topic \"nonsense\"", LuaScriptHost.GetScriptingHelp("nonsense"));
    }
}
