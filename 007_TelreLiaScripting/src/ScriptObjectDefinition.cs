namespace TelreLia.Scripting;

/// <summary>
/// Surfaced to the GUI for autocomplete: an endpoint exposes a script-visible global (its alias) with a
/// derived object name. A concrete action-bearing provider reports <see cref="IsOpen"/> <c>false</c> (a fixed,
/// known action set); an open provider (e.g. Player Link when it has multiple command maps) reports
/// <c>true</c> and supplies <see cref="Members"/> for the discovered action names.
/// </summary>
public sealed record ScriptObjectDefinition(
    string Slug,
    string EndpointId,
    string Name,
    string ProviderType,
    bool IsOpen,
    IReadOnlyList<ScriptObjectAction> Actions,
    IReadOnlyList<ScriptObjectGetter> Getters,
    IReadOnlyList<ScriptObjectProperty> Properties,
    // Nullable so constructing records without members still works; treat a null list as empty.
    IReadOnlyList<ScriptObjectMember>? Members = null);
