namespace TelreLia.Core.Ai;

/// <summary>An image attached to a prompt: a URL and/or a file path.</summary>
public sealed record AiPromptAttachment(string? Url, string? Path);

/// <summary>
/// Text and Error are both nullable; callers check Ok.
/// </summary>
public sealed record AiPromptResult(bool Ok, string? Text, string? Error);
