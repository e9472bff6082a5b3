/*
 * Holds the settings for simulated message delay, jitter, loss, reordering and disconnects.
 * IsEnabled is true as soon as any one setting is above zero.
 */
namespace TelreLia.Core.Cluster;

/// <summary>
/// Configuration for cluster chaos testing (message loss/delay simulation)
/// </summary>
public sealed class ClusterChaosOptions
{
    /// <summary>
    /// None leaves every setting at zero, so its IsEnabled is false.
    /// </summary>
    public static readonly ClusterChaosOptions None = new ClusterChaosOptions();

    public int DelayMs { get; set; }
    public int JitterMs { get; set; }
    public double DropProbability { get; set; }
    public double ReorderProbability { get; set; }
    public double DisconnectProbability { get; set; }

    /// <summary>
    /// Each check is a strict greater-than-zero test, so negative values count as off.
    /// </summary>
    public bool IsEnabled =>
        DelayMs > 0 ||
        JitterMs > 0 ||
        DropProbability > 0 ||
        ReorderProbability > 0 ||
        DisconnectProbability > 0;
}
