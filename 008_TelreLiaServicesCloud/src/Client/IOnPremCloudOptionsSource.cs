namespace TelreLia.Services.Cloud.Client;

/// <summary>
/// Read-only accessor for the on-prem cloud-client options.
/// </summary>
public interface IOnPremCloudOptionsSource
{
    /// <summary>
    /// The interface exposes only a getter, so consumers cannot replace the options through it.
    /// </summary>
    OnPremCloudOptions Current { get; }
}
