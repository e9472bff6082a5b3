namespace TelreLia.Scripting.Runtime;

/// <summary>
/// Resolves relative Lua module/entry paths confined to a package root: clean
/// relative subpath, canonical resolve contained under the root, and a link target
/// check so a symlink inside the package can't point back out. Throws
/// ScriptRuntimeException (catchable in Lua via pcall).
/// </summary>
internal static class JailedScriptResolver
{
  /// <summary>
  /// Resolve a dot-path module name ("lib.protocol") to a .lua file under the package
  /// root. Returns the full resolved path; throws a catchable ScriptRuntimeException
  /// if the name is invalid/escapes/missing/links out.
  /// </summary>
  public static string ResolveModule(string packageRoot, string moduleName)
  {
    if (string.IsNullOrWhiteSpace(moduleName))
      throw new MoonSharp.Interpreter.ScriptRuntimeException(
        "require: module name must be a non-empty string");
    // Separators and drive colons are rejected so a name cannot carry its own path; only dots
    // split segments.
    if (moduleName.AsSpan().IndexOfAny('/', '\\', ':') >= 0)
      throw new MoonSharp.Interpreter.ScriptRuntimeException(
        "require: invalid module name '" + moduleName +
        "' (use dots as separators, e.g. require(\"lib.protocol\"))");
    var segments = moduleName.Split('.');
    // Empty segments from "lib..x", ".x" or "x." are rejected, so every dot maps to one real
    // folder name.
    if (segments.Any(string.IsNullOrWhiteSpace))
      throw new MoonSharp.Interpreter.ScriptRuntimeException(
        "require: invalid module name '" + moduleName + "'");
    // Example: "lib.protocol" becomes "lib/protocol.lua" on Unix, "lib\protocol.lua" on Windows.
    var relative = string.Join(Path.DirectorySeparatorChar, segments) + ".lua";

    var full = Canonicalize(packageRoot, relative, "module '" + moduleName + "'");
    if (!File.Exists(full))
      throw new MoonSharp.Interpreter.ScriptRuntimeException(
        "module '" + moduleName + "' not found");
    return RejectSymlinkEscape(packageRoot, full, "module '" + moduleName + "'");
  }

  /// <summary>
  /// Resolve a package's entryFile (a relative .lua path) under the package root.
  /// Returns the full resolved path; throws a catchable ScriptRuntimeException
  /// if the path is invalid/escapes/missing/links out/not a .lua file.
  /// </summary>
  public static string ResolveEntry(string packageRoot, string entryFile)
  {
    if (string.IsNullOrWhiteSpace(entryFile))
      throw new MoonSharp.Interpreter.ScriptRuntimeException(
        "entry file must be a non-empty relative path");
    // Path.Combine would discard the root for a rooted entry; the containment check in
    // Canonicalize also catches it, but this gives a clearer message.
    if (Path.IsPathRooted(entryFile))
      throw new MoonSharp.Interpreter.ScriptRuntimeException(
        "entry file '" + entryFile + "' must be relative to the package root");
    if (!entryFile.EndsWith(".lua", StringComparison.OrdinalIgnoreCase))
      throw new MoonSharp.Interpreter.ScriptRuntimeException(
        "entry file '" + entryFile + "' must be a .lua file");

    var full = Canonicalize(packageRoot, entryFile, "entry file '" + entryFile + "'");
    if (!File.Exists(full))
      throw new MoonSharp.Interpreter.ScriptRuntimeException(
        "entry file '" + entryFile + "' not found in package");
    return RejectSymlinkEscape(packageRoot, full, "entry file '" + entryFile + "'");
  }

  /// <summary>
  /// Canonical resolve + contain: normalizes packageRoot (trailing separator
  /// trimmed), resolves relative, and throws unless the result begins with
  /// root + separator ("packages/evil/../secret.lua" must not escape).
  /// </summary>
  private static string Canonicalize(string packageRoot, string relative, string display)
  {
    var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(packageRoot));
    var full = Path.GetFullPath(Path.Combine(root, relative));
    // Appending the separator stops a sibling folder sharing the prefix, such as root "pkg" versus
    // "pkg2", from passing; it also rejects the root itself. The comparison ignores case on every
    // platform.
    if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
      throw new MoonSharp.Interpreter.ScriptRuntimeException(display + " escapes the package root");
    return full;
  }

  /// <summary>
  /// Link-target check: GetFullPath string containment can't see that a symlink's
  /// target lives outside the package root. A file that is not a link is returned
  /// unchanged.
  /// </summary>
  private static string RejectSymlinkEscape(string packageRoot, string file, string display)
  {
    var info = new FileInfo(file);
    var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(packageRoot));
    RejectDirectoryLinkEscape(root, file, display, new HashSet<string>());
    // Plain files return here; only links get resolved and rechecked.
    if (info.LinkTarget == null) return file;
    // Following the chain to its final target stops a link that points to another in-package link
    // which then points outside.
    var resolved = info.ResolveLinkTarget(returnFinalTarget: true)?.FullName;
    var containerRoot = root + Path.DirectorySeparatorChar;
    // A link that cannot be resolved to a final target counts as escaping. On success the resolved
    // target path is returned, not the link path.
    if (resolved != null && resolved.StartsWith(containerRoot, StringComparison.OrdinalIgnoreCase))
    {
      RejectDirectoryLinkEscape(root, resolved, display, new HashSet<string>());
      return resolved;
    }
    throw new MoonSharp.Interpreter.ScriptRuntimeException(
      display + " is a symlink escaping the package root");
  }

  /// <summary>
  /// Checks every directory between the package root and the path: a directory link must
  /// resolve inside the root, and its target's own directories are checked the same way.
  /// </summary>
  private static void RejectDirectoryLinkEscape(string root, string path, string display, HashSet<string> active)
  {
    for (var dir = Path.GetDirectoryName(path); dir != null && dir.Length > root.Length; dir = Path.GetDirectoryName(dir))
    {
      var dirInfo = new DirectoryInfo(dir);
      if (dirInfo.LinkTarget == null) continue;
      var target = dirInfo.ResolveLinkTarget(returnFinalTarget: true)?.FullName;
      if (target == null || !active.Add(dir) ||
          !(Path.TrimEndingDirectorySeparator(target) + Path.DirectorySeparatorChar).StartsWith(
            root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        throw new MoonSharp.Interpreter.ScriptRuntimeException(
          display + " is a symlink escaping the package root");
      RejectDirectoryLinkEscape(root, Path.Combine(target, "."), display, active);
      active.Remove(dir);
    }
  }
}
