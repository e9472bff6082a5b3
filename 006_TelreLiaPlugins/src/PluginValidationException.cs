namespace TelreLia.Plugins;

/// <summary>
/// A plugin package or manifest failed its checks; <see cref="Errors"/> lists every problem found.
/// </summary>
public sealed class PluginValidationException : Exception
{
    /// <summary>One problem.</summary>
    public PluginValidationException(string error)
        : this(new[] { error })
    {
    }

    /// <summary>Several problems; the message joins them.</summary>
    public PluginValidationException(IEnumerable<string> errors)
        : this(errors.ToList())
    {
    }

    private PluginValidationException(List<string> errors)
        : base(errors.Count == 0 ? "plugin validation failed" : string.Join("; ", errors))
    {
        Errors = errors;
    }

    /// <summary>The problems, in the order they were found.</summary>
    public IReadOnlyList<string> Errors { get; }
}
