using System.Collections.Generic;

namespace TelreLia.Scripting;

/// <summary>
/// Typed description of a public Lua function. Arity is null for variadic functions.
/// </summary>
public sealed record LuaPublicFunctionDeclaration(
    string Name,
    IReadOnlyList<string> Parameters,
    bool IsVararg)
{
    /// <summary>
    /// Vararg wins over Parameters; otherwise every listed name counts, duplicates included.
    /// </summary>
    public int? Arity => IsVararg ? null : Parameters.Count;
}
