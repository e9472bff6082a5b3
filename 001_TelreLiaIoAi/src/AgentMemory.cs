using System.Text.Json;
using System.Text.Json.Nodes;
using TelreLia.Core.Ai;
using TelreLia.Core.Endpoints;

namespace TelreLia.Io.Ai;

/// <summary>
/// Persistent memory for the AI agent. Notes are injected into the agent's opening
/// instructions, so knowledge carries over between sessions.
///
/// <para>
/// Memory deliberately exposes <b>no read tool</b> to the model: the notes are
/// already in context on every turn. The model records new lasting information
/// with the built-in <c>memory_append</c> tool and keeps the list tidy with
/// <c>memory_replace</c> (which doubles as the forgetting / pruning mechanism).
/// </para>
///
/// <para>
/// Writes are serialized by an async lock and the notes buffer is swapped atomically,
/// so a concurrently read instruction snapshot can never observe a half-written value.
/// </para>
/// </summary>
public sealed class AgentMemory
{
    /// <summary>Tool that saves one lasting note.</summary>
    public const string AppendToolName = "memory_append";

    /// <summary>Tool that replaces the whole notes document (consolidate / forget).</summary>
    public const string ReplaceToolName = "memory_replace";

    /// <summary>Hard cap on the number of stored characters.</summary>
    public const int MaxNotesLength = 12_000;

    /// <summary>
    /// Worded for the model: it decides when to call the tool, so this text is the only guidance on
    /// what belongs in memory.
    /// </summary>
    private const string AppendDescription =
        "Save a lasting note to your persistent memory when you learn a preference, " +
        "fact, or standing instruction that should apply beyond this conversation " +
        "(e.g. \"Always mute channel 7 during intermission\"). The note is kept " +
        "permanently and included in your instructions in every future session.";

    /// <summary>
    /// Tells the model that omitted text is lost, because the replace branch stores the argument
    /// verbatim (trimmed) with no merge.
    /// </summary>
    private const string ReplaceDescription =
        "Replace the entire contents of your persistent memory notes. Use this to " +
        "correct an outdated note, consolidate duplicates, or prune when memory is " +
        "full. Anything not included in the new text is forgotten.";

    /// <summary>
    /// Serialized once at type load; the anonymous object's member names become the JSON Schema
    /// keys, so "note" here must match the key read in the append branch.
    /// </summary>
    private static readonly string AppendParametersSchema = JsonSerializer.Serialize(new
    {
        type = "object",
        properties = new
        {
            note = new
            {
                type = "string",
                description = "The note to remember — one concise fact, preference, or standing instruction."
            }
        },
        required = new[] { "note" }
    });

    /// <summary>
    /// The required key "notes" must match the key read in the replace branch; renaming one without
    /// the other makes every replace fail.
    /// </summary>
    private static readonly string ReplaceParametersSchema = JsonSerializer.Serialize(new
    {
        type = "object",
        properties = new
        {
            notes = new
            {
                type = "string",
                description = "The complete new contents of your memory notes; replaces everything currently saved."
            }
        },
        required = new[] { "notes" }
    });

    /// <summary>Serializes read-modify-write cycles so parallel tool calls cannot lose updates.</summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    /// <summary>Whether the model is allowed to read or extend these notes at all.</summary>
    public bool Enabled { get; }

    /// <summary>Current note text. Swapped atomically under the write lock.</summary>
    public string Notes => _notes;

    /// <summary>
    /// Invoked with the new notes text after every successful tool write. Null for
    /// memories that live only in RAM.
    /// </summary>
    public Func<string, CancellationToken, Task>? PersistAsync { get; set; }

    /// <summary>The held value is swapped atomically and never null.</summary>
    private volatile string _notes;

    public AgentMemory(bool enabled, string? initialNotes)
    {
        Enabled = enabled;
        // Null is normalized to empty so _notes is never null and readers need no null check.
        _notes = initialNotes ?? "";
    }

    /// <summary>Replaces the stored text directly (restart restore or an operator save from the UI).</summary>
    public void SetNotes(string? notes) => _notes = notes ?? "";

    /// <summary>True when <paramref name="toolName"/> is one of the two built-in memory tools.</summary>
    public bool IsMemoryTool(string toolName) =>
        string.Equals(toolName, AppendToolName, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(toolName, ReplaceToolName, StringComparison.OrdinalIgnoreCase);

    /// <summary>Tool definitions advertised on sessions (none when memory is disabled).</summary>
    public IReadOnlyList<(string Name, string Description, string ParametersSchemaJson)> GetToolDefinitions()
    {
        // A disabled memory advertises no tools, so the model never sees them; HandleToolCallAsync
        // still rejects calls that arrive anyway.
        return Enabled
            ?
            [
                (AppendToolName, AppendDescription, AppendParametersSchema),
                (ReplaceToolName, ReplaceDescription, ReplaceParametersSchema)
            ]
            : [];
    }

    /// <summary>
    /// Wraps the caller's opening instructions with the persisted notes, so memory
    /// reaches the model even when client instructions replace the default prompt.
    /// </summary>
    public string ComposeSystemInstructions(string? basePrompt)
    {
        if (!Enabled)
        {
            // Returns the prompt unchanged, including null; callers passing null get null back
            // when memory adds nothing.
            return basePrompt!;
        }

        // Read the volatile field once so the emptiness check and the text used below come from
        // the same snapshot.
        string notes = _notes;
        if (string.IsNullOrWhiteSpace(notes))
        {
            return basePrompt!;
        }

        // Notes are placed after the base prompt, so client-supplied instructions that replace the
        // default prompt still carry memory.
        string memorySection =
            "## Persistent memory (notes you have saved from past sessions)\n" +
            notes.Trim() + "\n\n" +
            "You can update these notes with your memory_append / memory_replace tools " +
            "whenever you learn a lasting preference, fact, or standing instruction.";

        // With no base prompt the memory section stands alone, avoiding a leading blank pair of
        // newlines.
        return string.IsNullOrWhiteSpace(basePrompt)
            ? memorySection
            : basePrompt.TrimEnd() + "\n\n" + memorySection;
    }

    /// <summary>
    /// Executes a memory tool call. The second tuple element is <c>true</c> only when
    /// the notes actually changed and were persisted — callers gate instruction
    /// refreshes and endpoint saves on it.
    /// </summary>
    public async Task<(ToolResult Result, bool Changed)> HandleToolCallAsync(
        string toolName, string? argumentsJson, CancellationToken ct = default)
    {
        if (!Enabled)
        {
            return (ToolResult.Failure("Agent memory is disabled on this endpoint"), false);
        }

        JsonNode? args;
        try
        {
            // Empty or whitespace arguments parse as an empty object, so the missing-argument
            // failure below is reported instead of a parse error.
            args = JsonNode.Parse(string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson);
        }
        catch (JsonException ex)
        {
            return (ToolResult.Failure("Invalid tool arguments: " + ex.Message), false);
        }

        // Parsing happens before taking the lock so malformed input never waits on or holds it.
        await _writeLock.WaitAsync(ct);
        try
        {
            // Snapshot taken under the lock; it is both the base for append and the value restored
            // if persisting fails.
            string current = _notes;
            string next;

            if (string.Equals(toolName, AppendToolName, StringComparison.OrdinalIgnoreCase))
            {
                string? note = args?["note"]?.GetValue<string?>();
                if (string.IsNullOrWhiteSpace(note))
                {
                    return (ToolResult.Failure($"{AppendToolName} requires a non-empty 'note' string argument"), false);
                }

                // Notes are newline-separated; e.g. current "a\n" plus note " b " gives "a\nb". An
                // empty store takes the note alone, with no leading newline.
                next = string.IsNullOrWhiteSpace(current) ? note.Trim() : current.TrimEnd() + "\n" + note.Trim();

                // The limit applies to the combined text, so a short note can still be refused
                // when the store is near 12,000 characters.
                if (next.Length > MaxNotesLength)
                {
                    return (ToolResult.Failure(
                        $"Memory is full ({current.Length} of {MaxNotesLength} characters used). " +
                        $"Use {ReplaceToolName} with a pruned, consolidated version of your notes instead."), false);
                }
            }
            else if (string.Equals(toolName, ReplaceToolName, StringComparison.OrdinalIgnoreCase))
            {
                string? replacement = args?["notes"]?.GetValue<string?>();
                // Only a missing value fails; an empty string is accepted and clears all notes,
                // which is how the model forgets everything.
                if (replacement is null)
                {
                    return (ToolResult.Failure($"{ReplaceToolName} requires a 'notes' string argument (the full new text)"), false);
                }

                next = replacement.Trim();
                if (next.Length > MaxNotesLength)
                {
                    return (ToolResult.Failure(
                        $"The new notes are too long ({next.Length} characters; the limit is {MaxNotesLength}). " +
                        "Condense them and try again."), false);
                }
            }
            else
            {
                return (ToolResult.Failure("Unknown memory tool '" + toolName + "'"), false);
            }

            // Published before persisting so the write is visible at once; rolled back below if
            // the save throws.
            _notes = next;

            if (PersistAsync is not null)
            {
                try
                {
                    // Runs inside the lock, so persistence calls are serialized in the same order
                    // as the in-memory updates.
                    await PersistAsync(next, ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Keep the in-memory state consistent with what is durably stored.
                    _notes = current;
                    // Cancellation is not caught here and propagates with the new value still in
                    // place; other failures restore the snapshot and report unchanged.
                    return (ToolResult.Failure("Memory update could not be saved: " + ex.Message), false);
                }
            }

            // Changed is true even when the new text equals the old one, e.g. a replace with
            // identical notes.
            return (ToolResult.Success(JsonSerializer.Serialize(
                new { saved = true, characters = next.Length, limit = MaxNotesLength })), true);
        }
        finally
        {
            _writeLock.Release();
        }
    }
}
