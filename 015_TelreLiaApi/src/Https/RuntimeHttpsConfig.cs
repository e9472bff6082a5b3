using Microsoft.Extensions.Configuration;

namespace TelreLia.Https;

/// <summary>
/// A configuration source holding the HTTPS endpoint the settings ask for, in the keys Kestrel's
/// own configuration loader reads (<c>Kestrel:Endpoints:Https:*</c>). Kestrel binds it at start
/// and rebinds whenever <see cref="Set"/> or <see cref="Clear"/> signals a reload.
/// </summary>
public sealed class RuntimeHttpsConfig : ConfigurationProvider, IConfigurationSource
{
    private const string Prefix = "Kestrel:Endpoints:Https:";

    /// <summary>The source is its own single provider, so every build shares one set of keys.</summary>
    public IConfigurationProvider Build(IConfigurationBuilder builder) => this;

    /// <summary>
    /// Describes an HTTPS endpoint on every address at <paramref name="port"/> with the certificate
    /// file (PFX, or PEM with <paramref name="keyPath"/>) and its password, then signals a reload.
    /// </summary>
    public void Set(int port, string certificatePath, string? keyPath, string? password)
    {
        var data = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
        {
            [Prefix + "Url"] = $"https://*:{port}",
            [Prefix + "Certificate:Path"] = certificatePath,
        };
        if (!string.IsNullOrEmpty(keyPath)) data[Prefix + "Certificate:KeyPath"] = keyPath;
        if (!string.IsNullOrEmpty(password)) data[Prefix + "Certificate:Password"] = password;
        Data = data;
        OnReload();
    }

    /// <summary>Removes the HTTPS endpoint and signals a reload.</summary>
    public void Clear()
    {
        Data = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        OnReload();
    }
}
