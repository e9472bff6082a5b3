/*
 * Outcome of a tool call; Failure pairs the error with an empty JSON object.
 */
namespace TelreLia.Core.Ai;

public sealed record ToolResult(bool Ok, string OutputJson, string? Error)
{
    public static ToolResult Success(string outputJson) => new(true, outputJson, null);
    public static ToolResult Failure(string error) => new(false, "{}", error);
}
