/*
 * Outcome of a command: Ok sets Success with optional Data, and Fail leaves Success false and
 * carries an error message.
 */
namespace TelreLia.Core.Commands;

public class CommandResult
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    public object? Data { get; init; }

    public static CommandResult Ok(object? data = null) => new() { Success = true, Data = data };

    public static CommandResult Fail(string error) => new() { Success = false, Error = error };
}
