using System;
using System.Collections.Generic;

namespace TelreLia.Plugins;

/// <summary>One installed version of a plugin.</summary>
/// <param name="Version">Version string from the manifest.</param>
/// <param name="Directory">Path to the version's folder on disk.</param>
/// <param name="Manifest">Parsed manifest.</param>
/// <param name="Sha256">SHA-256 hex of the archive this version was
/// extracted from.</param>
/// <param name="InstalledAt">When the version was installed.</param>
/// <param name="GrantedCapabilities">Capability strings the operator granted
/// for this version.</param>
/// <param name="Signed">True when the archive carried a valid signature.</param>
/// <param name="SignedByKeyId">Identifier of the signing key when
/// <see cref="Signed"/> is true; null otherwise.</param>
public sealed record InstalledPluginVersion(
    string Version,
    string Directory,
    PluginManifest Manifest,
    string Sha256,
    DateTime InstalledAt,
    IReadOnlySet<string> GrantedCapabilities,
    bool Signed = false,
    string? SignedByKeyId = null);
