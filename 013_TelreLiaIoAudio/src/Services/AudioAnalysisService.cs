/*
 * Runs a hosted background worker that takes audio file ids from an in-memory queue and records
 * analysis results on each file's repository record. For each id it probes metadata, checks that
 * the file opens in the decoder, and writes a waveform PNG, per-channel peak JSON and a
 * spectrogram PNG into a cache directory, then saves the results and a status. QueueAnalysis is
 * the producer and ExecuteAsync the single consumer, so files are analysed one at a time in queue
 * order. Each render step opens its own decoder on the file, and most failures fall back to
 * placeholders or estimates rather than stopping the queue. The cache directory is shared state:
 * its file names are built from the id, and several steps decide whether to regenerate by checking
 * whether a file already exists.
 */
using System.Threading.Channels;
using TelreLia.Core.Storage;
using TelreLia.Io.Audio.Models;
using Microsoft.Extensions.Hosting;
using SkiaSharp;

namespace TelreLia.Io.Audio.Services;

/// <summary>
/// Serves both as the hosted worker (through ExecuteAsync) and as the analysis API; the queue and
/// cache path are instance fields, so an id is only processed if it is queued on the same instance
/// that is running.
/// </summary>
public class AudioAnalysisService : BackgroundService, IAudioAnalysisService
{
    private readonly IRepository<Models.AudioFile> _repo;
    /// <summary>
    /// Holds every generated artefact; it is not readonly because SetCachePath can replace it, and
    /// each path is built from its value at the moment of use.
    /// </summary>
    private string _cachePath;

    /// <summary>
    /// Unbounded, so writes never wait and ids stay in memory until the worker reads them; the same
    /// id queued twice is processed twice.
    /// </summary>
    private readonly Channel<Guid> _analysisQueue = Channel.CreateUnbounded<Guid>();

    public AudioAnalysisService(IRepository<Models.AudioFile> repo, string cachePath)
    {
        _repo = repo;
        _cachePath = cachePath;
        // Created up front so later writes into the cache directory don't fail on a missing
        // folder.
        Directory.CreateDirectory(_cachePath);
    }

    /// <summary>
    /// Paths built after this call use the new directory; files already written under the old one
    /// are not moved or looked up again.
    /// </summary>
    public void SetCachePath(string cachePath)
    {
        _cachePath = cachePath;
        Directory.CreateDirectory(_cachePath);
    }

    /// <summary>
    /// Runs synchronously and wraps the result in a completed task; a failed probe is caught, so
    /// metadata comes back for any file whose length can still be read.
    /// </summary>
    public Task<AudioFileMetadata> AnalyzeAsync(string filePath)
    {
        try
        {
            // Container-aware probe instead of decoding the whole file.
            var meta = AudioMetadataReader.Read(filePath);
            return Task.FromResult(new AudioFileMetadata(
                meta.Duration,
                meta.SampleRate,
                meta.Channels,
                meta.BitDepth,
                meta.ContentType));
        }
        catch (Exception ex)
        {
            // Header probe failed — fall back to a file-size estimate so we
            // can still mark the file up.
            Console.Error.WriteLine($"Failed to analyze {filePath}: {ex.Message}");
            // Fallback duration is the length in bytes divided by 176,400 bytes per second (44,100
            // × 2 bytes × 2 channels), so a 10,584,000-byte file reports 60 seconds; the rate,
            // channel and bit-depth fields are fixed values, not read from the file.
            var fileInfo = new FileInfo(filePath);
            // The content type comes only from the extension, compared in lower case; any
            // extension not listed becomes audio/unknown.
            var ext = fileInfo.Extension.ToLowerInvariant();
            var contentType = ext switch
            {
                ".wav" => "audio/wav",
                ".mp3" => "audio/mpeg",
                ".flac" => "audio/flac",
                ".ogg" => "audio/ogg",
                ".aif" or ".aiff" => "audio/aiff",
                ".m4a" => "audio/mp4",
                _ => "audio/unknown"
            };
            // Duration estimate assuming 44.1 kHz 16-bit stereo PCM.
            return Task.FromResult(new AudioFileMetadata(
                TimeSpan.FromSeconds(fileInfo.Length / (44100.0 * 2 * 2)),
                44100, 2, 16, contentType));
        }
    }

    public async Task<byte[]> GenerateWaveformAsync(string filePath, int width = 800, int height = 100)
    {
        // Moves the decode and render onto the thread pool; the PNG comes back as bytes and this
        // method writes nothing to disk.
        return await Task.Run(() => GenerateWaveformInternal(filePath, width, height));
    }

    /// <summary>
    /// A decode or render error yields the flat-line placeholder instead of an exception;
    /// ProcessAnalysisAsync later recognises that placeholder by its small encoded size.
    /// </summary>
    private byte[] GenerateWaveformInternal(string filePath, int width, int height)
    {
        try
        {
            // Single-pass min/max/RMS; a bad source file falls back to a
            // placeholder instead of failing the analysis queue.
            var (mins, maxs, _, _, _, _) = ComputeWaveformBuckets(filePath, width);
            // Width doubles as the bucket count, giving one bucket per pixel column; the RMS and
            // format values from the pass are discarded and only min and max reach the image.
            return RenderWaveform(mins, maxs, width, height);
        }
        catch (Exception ex)
        {
            // Last-resort fallback: flat centre line so the audio file
            // at least appears in the library with some waveform box.
            Console.Error.WriteLine($"Waveform generation failed: {ex.Message}");
            return GeneratePlaceholderWaveform(width, height);
        }
    }

    /// <summary>
    /// Single-pass waveform analysis. Walks the file once, dividing the
    /// audio into <paramref name="buckets"/> equal-time columns. For each
    /// column we capture min, max, and RMS.
    /// </summary>
    private static (float[] Mins, float[] Maxs, float[] Rms, TimeSpan Duration, int SampleRate, int Channels)
        ComputeWaveformBuckets(string filePath, int buckets)
    {
        using var reader = AudioDecoder.Open(filePath);
        var duration = reader.Duration;
        int sr = reader.SampleRate;
        int channels = reader.Channels;

        // Counts interleaved values across all channels: 60 s at 44,100 Hz stereo gives 5,292,000,
        // and 800 buckets give 6,615 per bucket. Math.Max keeps it at least 1 for very short files
        // so a bucket can still close.
        long totalSamples = (long)(duration.TotalSeconds * sr * channels);
        long samplesPerBucket = Math.Max(1, totalSamples / buckets);

        var mins = new float[buckets];
        var maxs = new float[buckets];
        var rms = new float[buckets];

        // Values get written one bucket at a time, so we walk a
        // running state machine — current bucket index, running min/max,
        // running sum-of-squares, samples seen this bucket.
        var buf = new float[8192];
        int currentBucket = 0;
        // Min and max restart at 0 rather than at the first sample, so a stored min is never above
        // 0 and a stored max never below 0; the drawn top edge stays on or above the centre line
        // and the bottom edge on or below it.
        float curMin = 0, curMax = 0;
        double curSumSq = 0;
        long curSamples = 0;

        while (true)
        {
            int read = reader.Read(buf, 0, buf.Length);
            if (read == 0) break;

            // Mix sample pairs to mono for the waveform.
            for (int i = 0; i < read; i += 2)
            {
                // Values are paired by position in the buffer, whatever channel count the reader
                // reports; an odd trailing value in a read is averaged with itself.
                float v = (buf[i] + (i + 1 < read ? buf[i + 1] : buf[i])) / 2f;
                if (v < curMin) curMin = v;
                if (v > curMax) curMax = v;
                curSumSq += (double)v * v;
                // Both values of the pair are counted, so buckets are measured in interleaved
                // values: with 6,615 per bucket, a bucket closes after 3,308 pairs (6,616 values).
                curSamples += 2;

                // Once all buckets are filled, later values still update the running state, but
                // nothing more is stored, and the flush below is skipped because currentBucket
                // equals buckets.
                if (curSamples >= samplesPerBucket && currentBucket < buckets)
                {
                    mins[currentBucket] = curMin;
                    maxs[currentBucket] = curMax;
                    rms[currentBucket] = (float)Math.Sqrt(curSumSq / curSamples);
                    currentBucket++;
                    curMin = curMax = 0;
                    curSumSq = 0;
                    curSamples = 0;
                }
            }
        }

        // Flush the last (possibly partial) bucket.
        if (currentBucket < buckets)
        {
            // Stores whatever has accumulated in the current bucket; buckets after it keep the
            // array default of 0, which renders as a flat stretch on the centre line.
            mins[currentBucket] = curMin;
            maxs[currentBucket] = curMax;
            // Guards the zero-count case, for example when the last read ended exactly on a bucket
            // boundary, where 0/0 would store NaN.
            rms[currentBucket] = curSamples > 0 ? (float)Math.Sqrt(curSumSq / curSamples) : 0f;
        }

        return (mins, maxs, rms, duration, sr, channels);
    }

    /// <summary>
    /// Returns pre-computed per-channel peak + RMS buckets (800 wide).
    /// Cached to <c>{cachePath}/{id}.peaks.json</c> so subsequent calls
    /// return the cache directly without re-decoding.
    /// Returns null if the file isn't decodable.
    /// </summary>
    public async Task<WaveformPeaksData?> GetWaveformPeaksAsync(Guid id, string filePath)
    {
        // The cache name uses the Guid's default hyphenated form, matching the names
        // ProcessAnalysisAsync builds for the same file.
        var cachePath = Path.Combine(_cachePath, $"{id}.peaks.json");
        if (File.Exists(cachePath))
        {
            try
            {
                var json = await File.ReadAllTextAsync(cachePath);
                // A readable cache is returned as is, with no check against the audio file's
                // current content.
                return System.Text.Json.JsonSerializer.Deserialize<WaveformPeaksData>(json, JsonOptions);
            }
            catch (Exception ex)
            {
                // Unreadable or invalid JSON is logged and falls through to a fresh computation,
                // which overwrites the file.
                Console.Error.WriteLine($"Failed to read peaks cache for {id}: {ex.Message}");
            }
        }

        // A null result means decoding or writing failed and no fresh cache exists, so the next
        // call tries again.
        return await Task.Run(() => ComputeAndCachePeaks(id, filePath), CancellationToken.None);
    }

    private WaveformPeaksData? ComputeAndCachePeaks(Guid id, string filePath)
    {
        try
        {
            // A fixed count, independent of any image width; it is also stored as
            // SamplesPerChannel so a reader of the JSON knows each per-channel array's length.
            const int buckets = 800;
            var (peaks, rms, duration, sr, ch) = ComputePerChannelPeaksAndRms(filePath, buckets);

            var data = new WaveformPeaksData(
                Peaks: peaks,
                Rms: rms,
                DurationMs: (long)duration.TotalMilliseconds,
                SampleRate: sr,
                Channels: ch,
                SamplesPerChannel: buckets
            );

            var path = Path.Combine(_cachePath, $"{id}.peaks.json");
            // Written synchronously on the pool thread; a failure here is caught below and returns
            // null even though the peaks were computed.
            File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(data, JsonOptions));
            return data;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Waveform peaks computation failed for {id}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Single-pass deinterleaver: walks the file once, writes per-channel
    /// peak values into <paramref name="buckets"/>-wide arrays. RMS is the
    /// combined-channel RMS for each bucket.
    /// </summary>
    private static (float[][] Peaks, float[] Rms, TimeSpan Duration, int SampleRate, int ChannelCount)
        ComputePerChannelPeaksAndRms(string filePath, int buckets)
    {
        using var reader = AudioDecoder.Open(filePath);
        int channels = reader.Channels;
        // One frame holds one value per channel: 5,292,000 stereo samples give 2,646,000 frames,
        // and 3,307 frames per bucket after integer division. The 800 buckets then cover 2,645,600
        // frames, so the last 400 frames are never stored.
        long totalFrames = reader.TotalSamples / channels;  // frame count (per channel)
        long framesPerBucket = Math.Max(1, totalFrames / buckets);

        var peaks = new float[channels][];
        for (int c = 0; c < channels; c++) peaks[c] = new float[buckets];
        var rms = new float[buckets];

        var buf = new float[8192];
        float[] running = new float[channels];
        double runningSumSq = 0;
        long runningFrames = 0;
        int currentBucket = 0;

        // Stops reading as soon as every bucket is filled, whereas ComputeWaveformBuckets decodes
        // to the end of the file.
        while (currentBucket < buckets)
        {
            int read = reader.Read(buf, 0, buf.Length);
            if (read == 0) break;

            int frames = read / channels;
            for (int f = 0; f < frames && currentBucket < buckets; f++)
            {
                for (int c = 0; c < channels; c++)
                {
                    // Peaks are absolute values, so each per-channel array holds magnitudes from 0
                    // upward rather than a signed min and max.
                    var v = Math.Abs(buf[(f * channels) + c]);
                    if (v > running[c]) running[c] = v;
                    runningSumSq += (double)v * v;
                }
                runningFrames++;

                if (runningFrames >= framesPerBucket)
                {
                    for (int c = 0; c < channels; c++) peaks[c][currentBucket] = running[c];
                    // RMS pools all channels' squares, so the divisor is frames × channels: 3,307
                    // stereo frames give 6,614 squared values.
                    rms[currentBucket] = (float)Math.Sqrt(runningSumSq / (runningFrames * channels));
                    // Resetting after each bucket makes the peaks per bucket rather than running
                    // maxima over the whole file.
                    Array.Clear(running, 0, channels);
                    runningSumSq = 0;
                    runningFrames = 0;
                    currentBucket++;
                }
            }
        }

        // Flush partial bucket and zero-pad remainder.
        if (currentBucket < buckets && runningFrames > 0)
        {
            // The partial bucket is stored only if at least one frame arrived after the last full
            // bucket.
            for (int c = 0; c < channels; c++) peaks[c][currentBucket] = running[c];
            rms[currentBucket] = (float)Math.Sqrt(runningSumSq / (runningFrames * channels));
            currentBucket++;
        }
        // Every bucket after the last stored one holds 0, which is how short or empty input
        // appears in the JSON.
        for (int b = currentBucket; b < buckets; b++)
        {
            for (int c = 0; c < channels; c++) peaks[c][b] = 0;
            rms[b] = 0;
        }

        // Duration and sample rate come from the reader's properties, not from the counted frames.
        return (peaks, rms, reader.Duration, reader.SampleRate, channels);
    }

    /// <summary>
    /// Expects minValues and maxValues to hold at least width entries, one per pixel column, with
    /// values roughly in -1..1.
    /// </summary>
    private static byte[] RenderWaveform(float[] minValues, float[] maxValues, int width, int height)
    {
        using var bitmap = new SKBitmap(width, height, isOpaque: false);
        using var canvas = new SKCanvas(bitmap);

        canvas.Clear(new SKColor(30, 30, 40));

        float centerY = height / 2f;
        // With height 100, the centre is 50 and the scale 48, so a max of 1.0 maps to y 2 and a
        // min of -1.0 to y 98; the clamp to 1..height-1 keeps louder values inside the image.
        float maxAmplitude = height / 2f - 2;

        // Draw center line
        using var centerLinePaint = new SKPaint
        {
            Color = new SKColor(60, 60, 80),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1
        };
        canvas.DrawLine(0, centerY, width, centerY, centerLinePaint);

        // Draw waveform
        using var waveformPaint = new SKPaint
        {
            Color = new SKColor(59, 130, 246),
            Style = SKPaintStyle.Fill,
            IsAntialias = true
        };

        using var outlinePaint = new SKPaint
        {
            Color = new SKColor(37, 99, 235),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1,
            IsAntialias = true
        };

        // Build path for reflected waveform
        var path = new SKPath();
        // The path runs left to right along the maxima, then back right to left along the minima,
        // so closing it yields one filled band around the centre line.
        path.MoveTo(0, centerY);

        // Top half (positive)
        for (int i = 0; i < width; i++)
        {
            float y = centerY - (maxValues[i] * maxAmplitude);
            path.LineTo(i, Math.Clamp(y, 1, height - 1));
        }

        // Bottom half (negative) - mirror
        for (int i = width - 1; i >= 0; i--)
        {
            float y = centerY - (minValues[i] * maxAmplitude);
            path.LineTo(i, Math.Clamp(y, 1, height - 1));
        }

        path.Close();

        // The fill is drawn first and the stroke second, so the darker outline sits over the
        // fill's edge.
        canvas.DrawPath(path, waveformPaint);
        canvas.DrawPath(path, outlinePaint);

        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>
    /// ProcessAnalysisAsync treats any waveform PNG under 2,048 bytes as this placeholder, so its
    /// encoded size matters.
    /// </summary>
    private static byte[] GeneratePlaceholderWaveform(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height, isOpaque: false);
        using var canvas = new SKCanvas(bitmap);

        canvas.Clear(new SKColor(30, 30, 40));

        // Draw a simple flat line as placeholder
        using var paint = new SKPaint
        {
            Color = new SKColor(34, 197, 94),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2
        };

        canvas.DrawLine(0, height / 2f, width, height / 2f, paint);

        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    public async Task<byte[]> GenerateSpectrogramAsync(string filePath, int width = 800, int height = 200)
    {
        // Runs on the thread pool; errors inside become a plain dark image rather than an
        // exception.
        return await Task.Run(() => GenerateSpectrogramInternal(filePath, width, height));
    }

    private byte[] GenerateSpectrogramInternal(string filePath, int width, int height)
    {
        try
        {
            using var reader = AudioDecoder.Open(filePath);

            int fftSize = 2048;
            // The hop is the number of mono values between columns, chosen so that about width
            // columns span the file, and it never drops below 256; a 60-second 44,100 Hz file at
            // width 800 gives 3,307.
            int hopSize = Math.Max(256, (int)(reader.Duration.TotalSeconds * reader.SampleRate / width));
            var fftBuffer = new float[fftSize];
            var magnitudes = new List<float[]>();

            // Each read fills up to hopSize pairs, which are averaged to mono, so one read adds
            // about hopSize values to samples.
            var buffer = new float[hopSize * 2];
            var samples = new List<float>();

            while (magnitudes.Count < width)
            {
                int read = reader.Read(buffer, 0, buffer.Length);
                if (read == 0) break;

                for (int i = 0; i < read; i += 2)
                {
                    float value = (buffer[i] + (i + 1 < read ? buffer[i + 1] : buffer[i])) / 2f;
                    samples.Add(value);
                }

                // Emits a column for each full 2,048-value window buffered, then slides forward by
                // hopSize, or clears the list when fewer remain. Windows overlap only when hopSize
                // is under 2,048; otherwise values between windows are skipped.
                while (samples.Count >= fftSize && magnitudes.Count < width)
                {
                    for (int i = 0; i < fftSize; i++)
                    {
                        // A Hann window tapers both ends of each frame to zero, reducing leakage
                        // from the cut edges.
                        float window = 0.5f * (1 - MathF.Cos(2 * MathF.PI * i / fftSize));
                        fftBuffer[i] = samples[i] * window;
                    }

                    var magSpectrum = ComputeMagnitudeSpectrum(fftBuffer, height);
                    magnitudes.Add(magSpectrum);

                    samples.RemoveRange(0, Math.Min(hopSize, samples.Count));
                }
            }

            // Pad with silence if needed
            while (magnitudes.Count < width)
            {
                // Short files get trailing zero columns, which render in the first gradient
                // colour, the same as silent input.
                magnitudes.Add(new float[height]);
            }

            return RenderSpectrogram(magnitudes, width, height);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Spectrogram generation failed: {ex.Message}");
            return GeneratePlaceholderSpectrogram(width, height);
        }
    }

    /// <summary>
    /// Instead of a full FFT, evaluates one DFT term per output row at a log-spaced frequency; each
    /// column costs numBins × samples.Length multiply-adds, e.g. 200 × 2,048.
    /// </summary>
    private static float[] ComputeMagnitudeSpectrum(float[] samples, int numBins)
    {
        int n = samples.Length;
        var result = new float[numBins];

        // Simple DFT evaluated only at log-spaced bins
        for (int bin = 0; bin < numBins; bin++)
        {
            // The frequency runs from 20 Hz toward 20,000 Hz (20 × 1000^(bin/numBins)) and is
            // converted to an index with 48,000 as the rate: with n at 2,048, bin 0 gives index 0
            // and the top of 200 rows gives about 824. The Min caps the index at n/2 − 1, which is
            // 1,023.
            int freqBin = (int)(20 * MathF.Pow(1000, bin / (float)numBins) * n / 48000);
            freqBin = Math.Min(freqBin, n / 2 - 1);

            float real = 0, imag = 0;
            float angle = 2 * MathF.PI * freqBin / n;
            for (int i = 0; i < n; i++)
            {
                real += samples[i] * MathF.Cos(angle * i);
                imag += samples[i] * MathF.Sin(angle * i);
            }

            // Normalised by n, converted to dB, then scaled so -80 dB becomes 0 and 0 dB becomes
            // 1; a magnitude of 0.01 is -40 dB and gives 0.5. The 1e-10 offset keeps Log10 finite
            // for silent frames.
            float magnitude = MathF.Sqrt(real * real + imag * imag) / n;
            float db = 20 * MathF.Log10(magnitude + 1e-10f);
            result[bin] = Math.Clamp((db + 80) / 80, 0, 1);
        }

        return result;
    }

    /// <summary>
    /// Columns are drawn from magnitudes in order; columns or rows beyond width or height are
    /// ignored.
    /// </summary>
    private static byte[] RenderSpectrogram(List<float[]> magnitudes, int width, int height)
    {
        using var bitmap = new SKBitmap(width, height, isOpaque: false);
        using var canvas = new SKCanvas(bitmap);

        canvas.Clear(new SKColor(10, 10, 20));

        // Color gradient: dark blue -> cyan -> green -> yellow -> orange -> red
        var colors = new SKColor[]
        {
            new SKColor(10, 10, 40),
            new SKColor(20, 60, 120),
            new SKColor(40, 160, 180),
            new SKColor(120, 200, 80),
            new SKColor(240, 220, 60),
            new SKColor(240, 120, 40),
            new SKColor(200, 40, 40)
        };

        for (int x = 0; x < width && x < magnitudes.Count; x++)
        {
            var mag = magnitudes[x];
            // Rows are flipped so the spectrum's first entry, the lowest frequency, is drawn at
            // the bottom of the image.
            for (int y = 0; y < height && y < mag.Length; y++)
            {
                // Scales 0..1 across the six gaps between seven colours: 0.75 gives 4.5, blending
                // halfway from index 4 to 5, and exactly 1 gives 6, which takes the last-colour
                // branch because idx + 1 would be out of range.
                float level = Math.Clamp(mag[height - 1 - y], 0, 1) * (colors.Length - 1);
                int idx = (int)level;
                float t = level - idx;

                if (idx >= colors.Length - 1)
                {
                    bitmap.SetPixel(x, y, colors[colors.Length - 1]);
                }
                else
                {
                    var c1 = colors[idx];
                    var c2 = colors[idx + 1];
                    // Each colour channel is interpolated linearly, and the byte casts drop any
                    // fraction.
                    bitmap.SetPixel(x, y, new SKColor(
                        (byte)(c1.Red + (c2.Red - c1.Red) * t),
                        (byte)(c1.Green + (c2.Green - c1.Green) * t),
                        (byte)(c1.Blue + (c2.Blue - c1.Blue) * t)));
                }
            }
        }

        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 90);
        return data.ToArray();
    }

    /// <summary>
    /// Only a filled background, so the caller still receives an image of the requested size.
    /// </summary>
    private static byte[] GeneratePlaceholderSpectrogram(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height, isOpaque: false);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(new SKColor(20, 10, 30));

        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 90);
        return data.ToArray();
    }

    // Queue analysis for a file by ID
    public void QueueAnalysis(Guid audioFileId)
    {
        // Returns immediately without blocking; the id is picked up later in ExecuteAsync.
        _analysisQueue.Writer.TryWrite(audioFileId);
    }

    /// <summary>
    /// Awaits each file before reading the next id, and a failing file is logged while the loop
    /// continues; cancelling stoppingToken ends the wait without logging.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await foreach (var audioFileId in _analysisQueue.Reader.ReadAllAsync(stoppingToken))
            {
                try
                {
                    await ProcessAnalysisAsync(audioFileId);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"Error analyzing {audioFileId}: {ex.Message}");
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Graceful shutdown.
        }
        catch (Exception ex)
        {
            // Any other exception ends the loop, and ids queued after that are no longer consumed.
            Console.Error.WriteLine($"[AudioAnalysisService] ExecuteAsync failed — service going degraded: {ex}");
        }
    }

    private async Task ProcessAnalysisAsync(Guid audioFileId)
    {
        // The repository key is the Guid in "N" form (32 digits, no hyphens), unlike the
        // hyphenated cache file names. A missing record is skipped without a log.
        var audioFile = await _repo.GetAsync(audioFileId.ToString("N"));
        if (audioFile == null)
            return;

        audioFile.AnalysisStatus = AnalysisStatus.Processing;
        audioFile.AnalysisError = null;
        // Saved before work starts so readers see Processing and the previous error is cleared
        // while the analysis runs.
        await _repo.SaveAsync(audioFile);

        try
        {
            // Metadata probe. On probe failure AnalyzeAsync falls back to
            // file-size estimates.
            var metadata = await AnalyzeAsync(audioFile.FilePath);
            // Copied even when the values came from the size-based fallback.
            audioFile.Duration = metadata.Duration;
            audioFile.SampleRate = metadata.SampleRate;
            audioFile.Channels = metadata.Channels;
            audioFile.BitDepth = metadata.BitDepth;
            audioFile.ContentType = metadata.ContentType;

            // Verify the file can actually be decoded. The metadata reader
            // is independent of the decoder, so open through AudioDecoder
            // and discard the handle; we only care whether the open
            // succeeds. Files that fail are marked Failed.
            try
            {
                // The handle is disposed at once; only whether the open throws matters.
                using var probe = await Task.Run(() => AudioDecoder.Open(audioFile.FilePath));
                audioFile.IsPlayable = true;
            }
            catch (Exception decEx)
            {
                audioFile.IsPlayable = false;
                audioFile.AnalysisError =
                    $"Audio decoder can't play this file ({decEx.GetType().Name}: {decEx.Message}). " +
                    "Re-export as 16-bit PCM WAV, MP3, OGG, or FLAC.";
                audioFile.AnalysisStatus = AnalysisStatus.Failed;
                // The record is saved here and again by the finally block as the method returns.
                await _repo.SaveAsync(audioFile);
                return;
            }

            // Waveform. If rendering fails, a flat-line placeholder PNG is
            // written and a placeholder marker file is kept alongside it.
            string waveformPath = Path.Combine(_cachePath, $"{audioFileId}.waveform.png");
            string placeholderMarker = Path.Combine(_cachePath, $"{audioFileId}.waveform.placeholder");
            // Regenerates when the PNG is missing or the record holds no real waveform, so a
            // placeholder from an earlier run is retried every time the file is analysed.
            if (!File.Exists(waveformPath) || !audioFile.WaveformGenerated)
            {
                if (File.Exists(waveformPath)) File.Delete(waveformPath);
                // The old image and marker are deleted first, so a stale marker cannot outlive a
                // successful regeneration.
                if (File.Exists(placeholderMarker)) File.Delete(placeholderMarker);

                var waveformData = await GenerateWaveformAsync(audioFile.FilePath, 800, 100);
                await File.WriteAllBytesAsync(waveformPath, waveformData);

                // Waveform generation falls back to a flat-line PNG internally,
                // so detect the placeholder by its small size.
                var info = new FileInfo(waveformPath);
                // Below 2,048 bytes the PNG counts as the placeholder, because
                // GenerateWaveformAsync returns one without signalling failure.
                if (info.Length < 2048)
                {
                    await File.WriteAllTextAsync(placeholderMarker, "placeholder");
                    audioFile.WaveformGenerated = false;
                }
                else
                {
                    audioFile.WaveformGenerated = true;
                }
            }

            // Per-channel waveform peaks (JSON), generated in the same pass
            // as the waveform PNG.
            string peaksPath = Path.Combine(_cachePath, $"{audioFileId}.peaks.json");
            // Checked after the waveform step, so it uses that step's fresh flag; the file is
            // deleted first because GetWaveformPeaksAsync would otherwise return the cached copy.
            if (!File.Exists(peaksPath) || !audioFile.WaveformGenerated)
            {
                if (File.Exists(peaksPath)) File.Delete(peaksPath);
                // The returned data is unused; a null result leaves no JSON file and does not
                // change the status.
                await GetWaveformPeaksAsync(audioFileId, audioFile.FilePath);
            }

            // Spectrogram — failures degrade to a dark placeholder so a
            // single weird file doesn't fail the whole analysis pass.
            string spectrogramPath = Path.Combine(_cachePath, $"{audioFileId}.spectrogram.png");
            // Only existence is checked, so an existing spectrogram, including a placeholder from
            // a failed render, is never rebuilt.
            if (!File.Exists(spectrogramPath))
            {
                var spectrogramData = await GenerateSpectrogramAsync(audioFile.FilePath, 800, 200);
                await File.WriteAllBytesAsync(spectrogramPath, spectrogramData);
                audioFile.SpectrogramGenerated = true;
            }

            // Complete is reached only when every step above finished without throwing.
            audioFile.AnalysisStatus = AnalysisStatus.Complete;
        }
        catch (Exception ex)
        {
            audioFile.AnalysisStatus = AnalysisStatus.Failed;
            audioFile.IsPlayable = false;
            // ??= keeps an earlier, more specific message; the finally block saves Failed before
            // the rethrow reaches ExecuteAsync, which logs it.
            audioFile.AnalysisError ??= $"Analysis failed ({ex.GetType().Name}: {ex.Message}).";
            throw;
        }
        finally
        {
            await _repo.SaveAsync(audioFile);
        }
    }

    // Shared by peaks cache reads and writes so field names stay stable.
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };
}
