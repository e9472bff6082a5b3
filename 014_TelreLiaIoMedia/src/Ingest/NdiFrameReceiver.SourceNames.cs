namespace TelreLia.Io.Media.Ingest;

public sealed partial class NdiFrameReceiver
{
    /// <summary>
    /// Folds a source name for fuzzy matching: lower case, letters and digits only, so
    /// "STUDIO-PC (Cam 1)" becomes "studiopccam1" and "cam 1" becomes "cam1".
    /// </summary>
    internal static string NormalizeSourceName(string? name)
    {
        if (string.IsNullOrEmpty(name))
            return "";
        var chars = new char[name.Length];
        var n = 0;
        foreach (var c in name)
        {
            if (char.IsLetterOrDigit(c))
                chars[n++] = char.ToLowerInvariant(c);
        }
        return new string(chars, 0, n);
    }
}
