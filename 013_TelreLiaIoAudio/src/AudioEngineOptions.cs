/*
 * Holds the audio engine settings, read once through FromConfiguration and then fixed by init-only
 * properties. Each number read is normalised: frames per buffer snaps to 256, 512 or 1024, and the
 * five internal chunk values are clamped into their ranges. A null configuration yields the shared
 * Default instance. IsHeadlessServiceHost is a separate static check on the process environment.
 */
using System.Collections.Concurrent;
using TelreLia.Io.Network;
using Microsoft.Extensions.Configuration;


namespace TelreLia.Io.Audio;



/// <summary>
/// 音频引擎配置（从配置文件读取）
/// </summary>
public sealed class AudioEngineOptions
{
    public const string SectionName = "TelreLia:AudioEngine";
    public bool EnableLocalAudioInServiceMode { get; init; } = false;

    /// <summary>
    /// systemd / 非交互会话下强制禁用本机输出，避免 PortAudio 与 ALSA 探测卡死。
    /// Windows：无 Interactive；Linux：INVOCATION_ID（由 systemd 注入）。
    /// </summary>
    public static bool IsHeadlessServiceHost()
    {
        // On Windows a non-interactive process counts as headless at once; otherwise, on any OS, a
        // non-empty INVOCATION_ID variable decides.
        if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
            return true;
        return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("INVOCATION_ID"));
    }

    /// <summary>
    /// 强制禁止 PortAudio / WASAPI 本机输出（从配置文件读取）。
    /// true = 不调用 Pa_StartStream，音频丢弃，但网络流正常工作。
    /// </summary>
    public bool DisablePortAudio { get; init; } = false;

    /// <summary>
    /// true：用输出设备「最高延迟」驱动 PortAudio（大 ring、可能更糊但减少底噪/卡顿）。
    /// false：用输出设备「最低延迟」驱动 PortAudio（小 ring、更跟手，与流播出口大 FIFO 解耦）。
    /// </summary>
    public bool PreferHighDeviceLatency { get; init; } = false;

    /// <summary>PortAudio 每次回调请求的帧数（从配置文件读取，256/512/1024）。</summary>
    public int FramesPerBuffer { get; init; } = 256;

    /// <summary>
    /// 从配置文件读取引擎选项（运行时不可修改）。
    /// </summary>
    public static AudioEngineOptions FromConfiguration(Microsoft.Extensions.Configuration.IConfiguration config)
    {
        // Returns the shared Default object rather than a new one, which is harmless because every
        // property is init-only.
        if (config == null)
            return Default;

        var section = config.GetSection(SectionName);
        return new AudioEngineOptions
        {
            EnableLocalAudioInServiceMode = section.GetValue<bool>("EnableLocalAudioInServiceMode", false),
            DisablePortAudio = section.GetValue<bool>("DisablePortAudio", false),
            FramesPerBuffer = NormalizeFramesPerBuffer(section.GetValue<int>("FramesPerBuffer", 256)),
            PreferHighDeviceLatency = section.GetValue<bool>("PreferHighDeviceLatency", false),
            // 五项内部参数
            MaxBufferedChunks = ClampPositive(section.GetValue<int>("MaxBufferedChunks", 8), 1, 64, 8),
            PreRollChunks = ClampPositive(section.GetValue<int>("PreRollChunks", 4), 0, 32, 4),
            MaxStreamChunks = ClampPositive(section.GetValue<int>("MaxStreamChunks", 96), 8, 512, 96),
            SonosChunkMs = ClampPositive(section.GetValue<int>("SonosChunkMs", 20), 10, 100, 20),
            SonosFlushEveryN = ClampPositive(section.GetValue<int>("SonosFlushEveryN", 5), 1, 50, 5),
        };
    }

    /// <summary>取 256/512/1024 中最接近的值（距离相同取较小者）；非正数返回 256</summary>
    internal static int NormalizeFramesPerBuffer(int value)
    {
        if (value <= 0) return 256;
        foreach (var allowed in new[] { 256, 512, 1024 })
            if (value == allowed) return allowed;
        // Nearest of the three allowed values, ties going to the smaller. Example: 384 is 128 from
        // both 256 and 512, so it gets 256; 768 is 256 from both 512 and 1024, so it gets 512;
        // 2000 gets 1024.
        return Math.Abs(value - 256) <= Math.Abs(value - 512) && Math.Abs(value - 256) <= Math.Abs(value - 1024)
            ? 256
            : Math.Abs(value - 512) <= Math.Abs(value - 1024) ? 512 : 1024;
    }

    /// <summary>限制最大缓冲链块数，防内存溢出（必须 1-64）</summary>
    public int MaxBufferedChunks { get; init; } = 8;

    /// <summary>预载链块数（必须 0-32）</summary>
    public int PreRollChunks { get; init; } = 4;

    /// <summary>流模式最大链块数（必须 8-512）</summary>
    public int MaxStreamChunks { get; init; } = 96;

    /// <summary>Sonos chunk 时长 ms（必须 10-100）</summary>
    public int SonosChunkMs { get; init; } = 20;

    /// <summary>每 N 个 chunk 刷新输出（必须 1-50）</summary>
    public int SonosFlushEveryN { get; init; } = 5;

    /// <summary>
    /// Values of zero or less count as unset and take the fallback, so a configured PreRollChunks
    /// of 0 becomes 4 even though its range starts at 0. Positive values are clamped, so a
    /// MaxStreamChunks of 3 becomes 8.
    /// </summary>
    private static int ClampPositive(int value, int min, int max, int fallback)
        => value > 0 ? Math.Clamp(value, min, max) : fallback;

    /// <summary>
    /// Built from the property initializers, so it matches what FromConfiguration returns for an
    /// empty section.
    /// </summary>
    public static AudioEngineOptions Default { get; } = new();
}
