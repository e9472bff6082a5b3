namespace TelreLia.Scripting;

/// <summary>
/// One autocompletable member under a script-visible object. Providers may publish this declaratively so
/// AI-authored scripts, catalog documentation, and against-endpoint autocomplete all get the same reflected shape.
/// </summary>
public sealed record ScriptObjectMember(
    string Id,
    string Kind,
    string Label,
    string? Detail,
    string? Documentation,
    IReadOnlyList<string> Aliases,
    string? ActionId,
    IReadOnlyDictionary<string, object?>? BoundArgs,
    object? Value,
    IReadOnlyList<ScriptObjectMember>? Children);
