/*
 * Plain data holders describing audio devices, with no behaviour of their own. The brief form
 * keeps one output-channel count and a fractional default rate. The detailed form adds an ID, a
 * host API name, separate input and output counts, an integer default rate and a list of supported
 * rates.
 */
namespace TelreLia.Io.Audio;

/// <summary>音频设备信息</summary>
public class AudioDeviceInfo
{
    public int Index { get; set; }
    public required string Name { get; set; }
    /// <summary>最大输出声道数</summary>
    public int MaxChannels { get; set; }
    /// <summary>默认采样率</summary>
    public double DefaultSampleRate { get; set; }
    public bool IsDefault { get; set; }
}

/// <summary>跨平台音频设备详细信息</summary>
public class AudioDeviceDetailInfo
{
    /// <summary>设备 ID（平台特定）</summary>
    public required string Id { get; set; }
    /// <summary>设备索引</summary>
    public int Index { get; set; }
    public required string Name { get; set; }
    /// <summary>音频驱动类型</summary>
    public required string HostApi { get; set; }
    public int MaxInputChannels { get; set; }
    public int MaxOutputChannels { get; set; }
    /// <summary>
    /// An int here, unlike the double default rate in AudioDeviceInfo, so fractional rates cannot
    /// be held.
    /// </summary>
    public int DefaultSampleRate { get; set; }
    /// <summary>
    /// Required, so an object initializer must set it, though an empty array is still accepted.
    /// </summary>
    public required int[] SupportedSampleRates { get; set; }
    public bool IsDefault { get; set; }
}
