/*
 * Data shapes for user-defined script data. A collection has a name, a slug and a list of typed
 * field definitions. Each record points to its collection by CollectionId and stores its values by
 * field key, along with a revision number. The two result types carry either the saved entity with
 * Ok set, or an error message with Ok cleared.
 */
using System;
using System.Collections.Generic;
using TelreLia.Core.Storage;

namespace TelreLia.Core.ScriptData;

public sealed class ScriptDataFieldDef
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public ScriptDataFieldType Type { get; set; }
    public bool Required { get; set; }
}

public sealed class ScriptDataCollection : IHasId
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Slug { get; set; } = "";
    public List<ScriptDataFieldDef> Fields { get; set; } = new();
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class ScriptDataRecord : IHasId
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string CollectionId { get; set; } = "";
    /// <summary>
    /// Keys match regardless of case, so "Title" and "title" name the same entry. The comparer
    /// belongs to this dictionary instance, so assigning a different dictionary replaces the
    /// comparer as well.
    /// </summary>
    public Dictionary<string, object?> Fields { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public long Revision { get; set; } = 1;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class ScriptDataRecordResult
{
    public bool Ok { get; init; }
    public ScriptDataRecord? Record { get; init; }
    public string? Error { get; init; }
    /// <summary>
    /// Only Fail can set this flag, and only when its conflict argument is true. Callers can use it
    /// to tell a conflict apart from other errors.
    /// </summary>
    public bool Conflict { get; init; }

    public static ScriptDataRecordResult Success(ScriptDataRecord record) =>
        new() { Ok = true, Record = record };

    /// <summary>
    /// Record stays null on failure, so check Ok before using it.
    /// </summary>
    public static ScriptDataRecordResult Fail(string error, bool conflict = false) =>
        new() { Ok = false, Error = error, Conflict = conflict };
}

public sealed class ScriptDataCollectionResult
{
    public bool Ok { get; init; }
    public ScriptDataCollection? Collection { get; init; }
    public string? Error { get; init; }

    public static ScriptDataCollectionResult Success(ScriptDataCollection collection) =>
        new() { Ok = true, Collection = collection };

    public static ScriptDataCollectionResult Fail(string error) =>
        new() { Ok = false, Error = error };
}
