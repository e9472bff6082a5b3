/*
 * Validates file and folder operations on a plugin workspace against one fixed package layout, and
 * normalizes raw paths. NormalizePath turns input into slash-separated segments. The Check*
 * methods return a WorkspaceRuleViolation or null, and each Ensure* wrapper throws
 * PluginWorkspaceRuleException carrying that same violation. A write is judged in a fixed order:
 * reserved name, then location and extension, then size. The extension sets at the bottom feed the
 * location rules, the size limits and SuggestAssetPath, whose result is the suggested path carried
 * by many violations.
 */
namespace TelreLia.Plugins;

/// <summary>
/// The canonical plugin package layout:
/// <code>
/// plugin.json
/// *.lua            (entry / modules at the root)
/// docs.md          (optional)
/// lib/*.lua        (modules resolved by require("lib.x"))
/// assets/**        (web pages, images, audio, video, fonts, data)
/// </code>
/// One declarative rule table for the workspace layout.
/// </summary>
public static class PluginWorkspaceStructureRules
{
    /// <summary>Text-class limit.</summary>
    public const long MaxTextFileBytes = 2 * 1024 * 1024;

    /// <summary>Asset-class limit — generous enough for video clips.</summary>
    public const long MaxAssetFileBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Machine-readable codes passed as the first argument of each violation built here. The
    /// message text varies with the input, so a caller matching on a case compares these strings.
    /// </summary>
    public const string CodeInvalidPath = "invalid-path";
    public const string CodeReservedName = "reserved-name";
    public const string CodeRootFileNotAllowed = "root-file-not-allowed";
    public const string CodeLuaOutsideRootOrLib = "lua-outside-root-or-lib";
    public const string CodeMediaOutsideAssets = "media-outside-assets";
    public const string CodeExtensionNotAllowed = "extension-not-allowed";
    public const string CodeFileTooLarge = "file-too-large";
    public const string CodeProtectedFile = "protected-file";
    public const string CodeDirectoryNotAllowed = "directory-not-allowed";

    /// <summary>
    /// Normalizes a workspace-relative path: forward slashes, no bare-slash
    /// edges, no backslashes, no traversal. Throws when the path is unusable.
    /// </summary>
    public static string NormalizePath(string path)
    {
        // Null becomes empty, backslashes become slashes, and whitespace and then edge slashes are
        // stripped, so " \lib\x.lua/ " becomes "lib/x.lua". Input made only of slashes or spaces
        // ends up empty here.
        var norm = (path ?? "").Replace('\\', '/').Trim().Trim('/');
        if (norm.Length == 0)
            throw new PluginWorkspaceRuleException(new WorkspaceRuleViolation(CodeInvalidPath, "path is empty", null));
        if (norm.Contains(':') || System.IO.Path.IsPathRooted(norm))
            throw new PluginWorkspaceRuleException(new WorkspaceRuleViolation(CodeInvalidPath, $"'{path}' is not a workspace-relative path", null));
        // Split keeps empty pieces, so a doubled slash such as "a//b" yields an empty segment that
        // the whitespace test below rejects.
        var parts = norm.Split('/');
        foreach (var part in parts)
        {
            if (part == "." || part == ".." || string.IsNullOrWhiteSpace(part))
                throw new PluginWorkspaceRuleException(new WorkspaceRuleViolation(CodeInvalidPath, $"'{path}' contains an invalid path segment", null));
            if (part.IndexOfAny(ForbiddenNameChars) >= 0 || part.Any(char.IsControl))
                throw new PluginWorkspaceRuleException(new WorkspaceRuleViolation(CodeInvalidPath, $"'{part}' contains characters that are not allowed in file names", null));
        }
        // Segments come back unchanged. The Check* methods split on '/' only, so they expect paths
        // in this form.
        return string.Join('/', parts);
    }

    /// <summary>Would writing this file be allowed? Returns null when permitted.</summary>
    public static WorkspaceRuleViolation? CheckWrite(string path, long sizeBytes)
    {
        // The file name is everything after the last slash, or the whole path at the root.
        // GetExtension keeps the dot, giving ".png" for "assets/logo.png" and an empty string for
        // a name without a dot.
        var fileName = path[(path.LastIndexOf('/') + 1)..];
        var ext = System.IO.Path.GetExtension(fileName);

        // This check runs before location and looks at the name alone, at any depth and in any
        // case. So "assets/Chat.json" is refused as reserved even though .json is an allowed asset
        // type.
        if (ReservedNames.Contains(fileName))
            return new WorkspaceRuleViolation(CodeReservedName, $"'{fileName}' is reserved for workspace bookkeeping and cannot be part of the plugin", null);

        var location = CheckLocation(path, fileName, ext);
        if (location is not null) return location;

        // Text-class extensions get the 2 MB cap and every other extension 16 MB. The test is
        // strict, so a file of exactly the limit passes. For example, a 3,145,728-byte data.json
        // fails with "3072 KB — the limit for .json files is 2 MB", while a .png of that size
        // passes.
        var limit = TextExts.Contains(ext) ? MaxTextFileBytes : MaxAssetFileBytes;
        if (sizeBytes > limit)
            return new WorkspaceRuleViolation(CodeFileTooLarge, $"'{path}' is {sizeBytes / 1024} KB — the limit for {ext} files is {limit / 1048576} MB", null);

        return null;
    }

    /// <summary>Location + extension layout rules (no size/reserved checks).</summary>
    private static WorkspaceRuleViolation? CheckLocation(string path, string fileName, string ext)
    {
        var isLua = string.Equals(ext, ".lua", StringComparison.OrdinalIgnoreCase);
        // Null means the file sits at the package root.
        var topSegment = path.Contains('/') ? path[..path.IndexOf('/')] : null;

        if (topSegment is null)
        {
            if (isLua) return null;
            if (fileName.Equals("plugin.json", StringComparison.OrdinalIgnoreCase)) return null;
            if (fileName.Equals("docs.md", StringComparison.OrdinalIgnoreCase)) return null;
            return new WorkspaceRuleViolation(
                CodeRootFileNotAllowed,
                $"'{fileName}' is not allowed at the package root — only plugin.json, docs.md and .lua files live there; everything else goes under assets/",
                SuggestAssetPath(fileName, ext));
        }

        // Anything under lib/, at any depth, must be Lua. Media gets its own code, and both
        // failures suggest an assets/ path such as "assets/images/x.png".
        if (topSegment.Equals("lib", StringComparison.OrdinalIgnoreCase))
        {
            if (isLua) return null;
            if (IsMedia(ext))
                return new WorkspaceRuleViolation(CodeMediaOutsideAssets, $"media files must live under assets/ — try '{SuggestAssetPath(fileName, ext)}'", SuggestAssetPath(fileName, ext));
            return new WorkspaceRuleViolation(CodeExtensionNotAllowed, $"only .lua modules are allowed under lib/ (require(\"lib.foo\") resolution) — put '{fileName}' under assets/ instead", SuggestAssetPath(fileName, ext));
        }

        // Under assets/, any depth is allowed if the extension is in AssetExts. A .lua file is
        // pointed to lib/ under the same name. An unknown or missing extension gets no suggestion.
        if (topSegment.Equals("assets", StringComparison.OrdinalIgnoreCase))
        {
            if (isLua)
                return new WorkspaceRuleViolation(CodeLuaOutsideRootOrLib, $"Lua files are only valid at the package root or under lib/ — try 'lib/{fileName}'", $"lib/{fileName}");
            if (!AssetExts.Contains(ext))
                return new WorkspaceRuleViolation(CodeExtensionNotAllowed, $"'{ext}' files are not allowed in a plugin package (allowed under assets/: images, audio, video, fonts, html/css/js, json/txt/md/csv)", null);
            return null;
        }

        // Any other top folder is refused. The suggestion keeps Lua in lib/ and routes the rest by
        // extension: "scripts/a.lua" suggests "lib/a.lua" and "img/a.png" suggests
        // "assets/images/a.png".
        return new WorkspaceRuleViolation(
            CodeDirectoryNotAllowed,
            $"'{topSegment}/' is not part of the canonical plugin layout — allowed: plugin.json, *.lua and docs.md at the root, lib/*.lua, and assets/**",
            isLua ? $"lib/{fileName}" : SuggestAssetPath(fileName, ext));
    }

    /// <summary>Would creating this (empty) directory be allowed? Returns null when permitted.</summary>
    public static WorkspaceRuleViolation? CheckDirectory(string path)
    {
        // Only the first segment matters. So "lib", "assets" and any folder inside either, such as
        // "assets/sounds/fx", pass, while a root folder like "docs" does not.
        var top = path.Contains('/') ? path[..path.IndexOf('/')] : path;
        if (top.Equals("assets", StringComparison.OrdinalIgnoreCase)
            || top.Equals("lib", StringComparison.OrdinalIgnoreCase))
            return null;
        return new WorkspaceRuleViolation(CodeDirectoryNotAllowed, $"'{path}' is not an allowed directory — only lib/ and assets/ (and folders inside them) exist in the canonical plugin layout", null);
    }

    /// <summary>Would removing/moving this path be allowed? Returns null when permitted.</summary>
    public static WorkspaceRuleViolation? CheckRemove(string path, string entryFile)
    {
        // The comparison is on the whole path, so only the root manifest is protected, not a
        // plugin.json inside assets/.
        if (path.Equals("plugin.json", StringComparison.OrdinalIgnoreCase))
            return new WorkspaceRuleViolation(CodeProtectedFile, "plugin.json is the plugin manifest and cannot be deleted or moved", null);
        if (path.Equals(entryFile, StringComparison.OrdinalIgnoreCase))
            return new WorkspaceRuleViolation(CodeProtectedFile, $"'{entryFile}' is the manifest entry file and cannot be deleted or moved — change 'entry' in plugin.json first", null);
        // Protects every folder that is an ancestor of the entry file. The added slash stops a
        // bare prefix from matching: with entry "lib/main.lua", removing "lib" is refused but
        // removing "li" is not.
        if (entryFile.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase))
            return new WorkspaceRuleViolation(CodeProtectedFile, $"'{path}/' contains the manifest entry file '{entryFile}' and cannot be deleted or moved", null);
        return null;
    }

    /// <summary>
    /// Web and data extensions are not media, so a .css file under lib/ gets the generic extension
    /// code instead.
    /// </summary>
    private static bool IsMedia(string ext) =>
        ImageExts.Contains(ext) || AudioExts.Contains(ext) || VideoExts.Contains(ext) || FontExts.Contains(ext);

    /// <summary>Conventional assets/<b>&lt;class&gt;</b>/ destination for a file, by extension.</summary>
    public static string SuggestAssetPath(string fileName, string? ext = null)
    {
        // Matching is case-insensitive and tries audio, image, video and then font. Web, data and
        // unknown extensions fall through to the assets/ root, so "page.html" becomes
        // "assets/page.html".
        ext ??= System.IO.Path.GetExtension(fileName);
        if (AudioExts.Contains(ext)) return $"assets/sounds/{fileName}";
        if (ImageExts.Contains(ext)) return $"assets/images/{fileName}";
        if (VideoExts.Contains(ext)) return $"assets/video/{fileName}";
        if (FontExts.Contains(ext)) return $"assets/fonts/{fileName}";
        return $"assets/{fileName}";
    }

    /// <summary>Enforcement — throws <see cref="PluginWorkspaceRuleException"/> on violation.</summary>
    public static void EnsureWriteAllowed(string path, long sizeBytes)
    {
        // Each Ensure* method raises exactly the violation its Check* counterpart returns.
        var violation = CheckWrite(path, sizeBytes);
        if (violation is not null) throw new PluginWorkspaceRuleException(violation);
    }

    public static void EnsureRemoveAllowed(string path, string entryFile)
    {
        var violation = CheckRemove(path, entryFile);
        if (violation is not null) throw new PluginWorkspaceRuleException(violation);
    }

    public static void EnsureDirectoryAllowed(string path)
    {
        var violation = CheckDirectory(path);
        if (violation is not null) throw new PluginWorkspaceRuleException(violation);
    }

    private static readonly HashSet<string> ReservedNames = new(StringComparer.OrdinalIgnoreCase) { "workspace.json", "chat.json" };
    private static readonly HashSet<string> ImageExts = new(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".svg", ".ico", ".bmp" };
    private static readonly HashSet<string> AudioExts = new(StringComparer.OrdinalIgnoreCase) { ".wav", ".mp3", ".ogg", ".m4a", ".flac", ".aac" };
    private static readonly HashSet<string> VideoExts = new(StringComparer.OrdinalIgnoreCase) { ".mp4", ".webm", ".mov" };
    private static readonly HashSet<string> FontExts = new(StringComparer.OrdinalIgnoreCase) { ".woff", ".woff2", ".ttf", ".otf", ".eot" };
    private static readonly HashSet<string> WebExts = new(StringComparer.OrdinalIgnoreCase) { ".html", ".htm", ".css", ".js", ".mjs" };
    private static readonly HashSet<string> DataExts = new(StringComparer.OrdinalIgnoreCase) { ".json", ".txt", ".md", ".csv" };

    /// <summary>Everything a plugin package may carry outside the root/lib code files.</summary>
    private static readonly HashSet<string> AssetExts = new(
        ImageExts.Concat(AudioExts).Concat(VideoExts).Concat(FontExts).Concat(WebExts).Concat(DataExts),
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Static readonly fields initialize in textual order, so the six class sets above must stay
    /// declared before AssetExts and this set, which are built from them. .svg is added so that
    /// this image type falls under the 2 MB text limit.
    /// </summary>
    private static readonly HashSet<string> TextExts = new(
        WebExts.Concat(DataExts).Append(".lua").Append(".svg"),
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// NormalizePath tests each segment against these characters and against control characters.
    /// Slashes are not listed because they were already used to split the path.
    /// </summary>
    private static readonly char[] ForbiddenNameChars = ['<', '>', ':', '"', '|', '?', '*'];
}
