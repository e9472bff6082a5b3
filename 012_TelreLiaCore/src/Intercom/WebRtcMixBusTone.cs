/*
 * Shapes float audio samples with a fixed attenuation, a soft limiter, a linear fade-in tracked
 * across calls and a linear fade-out, and also measures peak and RMS and resamples by linear
 * interpolation. No method keeps state: a caller carries fade-in progress by passing back the
 * count ApplyFadeIn returns, with FadeSampleCount giving the fade length. Everything but Resample
 * rewrites the given span in place.
 */
using System;

namespace TelreLia.Core.Intercom;

/// <summary>
/// 公发转通话的句末音处理约定：-9 dB（×0.355）、软限幅、<see cref="FadeMs"/> ms 音头音尾淡入淡出。
/// 纯数值工具，无 UDP/WebRTC 依赖，便于单测。
/// </summary>
public static class WebRtcMixBusTone
{
    /// <summary>句末音相对本应输出的衰减：20·log10(0.355) ≈ -9 dB。</summary>
    public const float PadDb = -9.0f;
    /// <summary>线性增益，与 <see cref="PadDb"/> 对应（10^(-9/20)）。</summary>
    public const float PadLinear = 0.3548134f;
    /// <summary>软限幅拐点：幅度不超过该值时原样通过。</summary>
    public const float LimitCeiling = 0.89f;
    /// <summary>淡入淡出时长（毫秒），音头音尾各一个。</summary>
    public const int FadeMs = 20;

    /// <summary>fadeMs 毫秒在指定采样率下对应的采样点数（至少 1）。</summary>
    public static int FadeSampleCount(int sampleRate)
        => Math.Max(1, (sampleRate > 0 ? sampleRate : 48000) * FadeMs / 1000);

    public static (float Peak, float Rms) PeakRms(ReadOnlySpan<float> samples)
    {
        // An empty span returns zeros instead of dividing by zero in the RMS step.
        if (samples.IsEmpty) return (0f, 0f);
        float peak = 0f;
        // The sum of squares builds up in double to keep rounding small over long buffers.
        double sum = 0.0;
        for (int i = 0; i < samples.Length; i++)
        {
            float a = Math.Abs(samples[i]);
            if (a > peak) peak = a;
            sum += (double)samples[i] * samples[i];
        }
        return (peak, (float)Math.Sqrt(sum / samples.Length));
    }

    /// <summary>
    /// 软限幅：|x| ≤ ceiling 原样通过；超出部分按有理式
    /// ceiling + e/(1+8e) 压缩，输出幅度最大为 0.98。
    /// </summary>
    public static float SoftLimit(float x, float ceiling = LimitCeiling)
    {
        // A ceiling of zero or below falls back to the default.
        float c = ceiling > 0f ? ceiling : LimitCeiling;
        float a = Math.Abs(x);
        if (a <= c) return x;
        float e = a - c;
        // With c = 0.89 and |x| = 1.0, e = 0.11 and y = 0.89 + 0.11/1.88 ≈ 0.9485. The curve tends
        // toward c + 1/8, which is above 0.98, so the clamp below sets the top.
        float y = c + e / (1f + e * 8f);
        if (y > 0.98f) y = 0.98f;
        return x < 0f ? -y : y;
    }

    /// <summary>句末音衰减（<paramref name="pad"/> 线性）+ 软限幅，就地改写。</summary>
    public static void ApplyPadAndLimit(Span<float> samples, float pad = PadLinear, float ceiling = LimitCeiling)
    {
        float p = pad > 0f ? pad : PadLinear;
        for (int i = 0; i < samples.Length; i++)
            samples[i] = SoftLimit(samples[i] * p, ceiling);
    }

    /// <summary>
    /// 音头淡入：在连续播放流上维护进度计数 <paramref name="faded"/>，衰减后返回新计数
    /// （达到 <paramref name="fadeSamples"/> 后不再改写且原样返回）。就地改写 <paramref name="samples"/>。
    /// </summary>
    public static int ApplyFadeIn(Span<float> samples, int faded, int fadeSamples)
    {
        if (fadeSamples < 1 || faded >= fadeSamples || samples.IsEmpty)
            return faded < fadeSamples ? faded : fadeSamples;
        for (int i = 0; i < samples.Length; i++)
        {
            int n = faded + i;
            if (n >= fadeSamples) break;
            // The gain (n+1)/fadeSamples gives the first sample 1/fadeSamples and the last fade
            // sample full gain. At 48 kHz, for example, 960 samples ramp up.
            samples[i] *= (n + 1) / (float)fadeSamples;
        }
        return Math.Min(fadeSamples, faded + samples.Length);
    }

    /// <summary>音尾淡出：就地把 <paramref name="samples"/> 线性衰减到 0（最后一个采样点恰为 0）。</summary>
    public static void ApplyFadeOut(Span<float> samples)
    {
        if (samples.IsEmpty) return;
        int n = samples.Length;
        for (int i = 0; i < n; i++)
            samples[i] *= 1f - (i + 1) / (float)n;
    }

    /// <summary>
    /// 线性插值重采样。返回实际写入长度；
    /// 采样率 ≤0、相等时简单拷贝（按余量截断，不越界）。
    /// </summary>
    public static int Resample(ReadOnlySpan<float> src, int srcRate, Span<float> dest, int destRate)
    {
        if (src.IsEmpty || dest.IsEmpty) return 0;
        if (srcRate <= 0 || destRate <= 0 || srcRate == destRate)
        {
            int n = Math.Min(src.Length, dest.Length);
            src.Slice(0, n).CopyTo(dest);
            return n;
        }

        // Output length scales with the rate ratio: 480 samples from 48000 to 16000 gives 160.
        int outLen = (int)((long)src.Length * destRate / srcRate);
        outLen = Math.Min(outLen, dest.Length);
        if (outLen < 1) return 0;

        int last = src.Length - 1;
        for (int i = 0; i < outLen; i++)
        {
            // This maps the output index back to a fractional source position.
            double pos = i * (double)srcRate / destRate;
            int p0 = (int)pos;
            // At or past the last source sample there is no next sample to interpolate with, so
            // the last value is held.
            if (p0 >= last)
            {
                dest[i] = src[last];
                continue;
            }
            float frac = (float)(pos - p0);
            float a = src[p0];
            float b = src[p0 + 1];
            dest[i] = a + (b - a) * frac;
        }
        return outLen;
    }
}
