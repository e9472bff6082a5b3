/*
 * Immutable records describe scriptable members: actions and getters carry ordered argument lists,
 * while properties pair a name and type with a value.
 */
using System.Collections.Generic;

namespace TelreLia.Scripting;

public sealed record ScriptObjectAction(
    string Id,
    string MethodName,
    string Label,
    string Description,
    IReadOnlyList<ScriptObjectArgument> Arguments);

/// <summary>
/// Same fields as an action plus VariableIdTemplate.
/// </summary>
public sealed record ScriptObjectGetter(
    string Id,
    string MethodName,
    string Label,
    string Description,
    string VariableIdTemplate,
    IReadOnlyList<ScriptObjectArgument> Arguments);

/// <summary>
/// Type is a plain string, and DefaultValue may be null.
/// </summary>
public sealed record ScriptObjectArgument(
    string Key,
    string Label,
    string Type,
    bool Required,
    string? DefaultValue);

public sealed record ScriptObjectProperty(
    string Name,
    string Label,
    string Type,
    object Value);
