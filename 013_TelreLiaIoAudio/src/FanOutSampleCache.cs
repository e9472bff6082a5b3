namespace TelreLia.Io.Audio;

/// <summary>
/// 同一 Fan 窗口内只从 AudioPlayer 取一次样本，供各流出口编码。
/// 解决：流播时 <c>GetAllStates</c> 在 UI 线程反复 <see cref="AudioPlayer.FillBuffer"/>，
/// 把同一批 PCM 分给不同样本索引 → Sonos 上呈现叠声。
/// </summary>
internal sealed class FanOutSampleCache
{
    /// <summary>Batches kept for sinks that lag behind the fastest one.</summary>
    private const int MaxBatches = 64;

    private readonly List<float[]> _batches = new();
    private long _firstSeq;
    private readonly Dictionary<string, long> _nextSeq = new(StringComparer.Ordinal);
    private readonly object _lock = new();

    /// <summary>
    /// Hands <paramref name="sinkId"/> the batch after the one it took last; the first sink to ask
    /// for a batch pulls it from the player, so every sink gets the same samples in order whatever
    /// its packet time or timing jitter.
    /// </summary>
    public float[] GetOrFill(AudioPlayer player, int count, string sinkId)
    {
        lock (_lock)
        {
            // A different count discards the kept batches and pulls fresh samples from the player.
            if (_batches.Count > 0 && _batches[^1].Length != count)
            {
                _firstSeq += _batches.Count;
                _batches.Clear();
            }
            // A new sink, or one that fell behind the kept batches, joins at the newest batch.
            if (!_nextSeq.TryGetValue(sinkId, out var seq) || seq < _firstSeq)
                seq = Math.Max(_firstSeq, _firstSeq + _batches.Count - 1);
            if (seq == _firstSeq + _batches.Count)
            {
                // A fresh array each refill leaves arrays handed out earlier untouched.
                var samples = new float[count];
                // 关键：只在此处调用一次 FillBuffer，其余所有出口共享同一批样本
                player.FillBuffer(samples, 0, count);
                _batches.Add(samples);
                if (_batches.Count > MaxBatches)
                {
                    _batches.RemoveAt(0);
                    _firstSeq++;
                }
            }
            _nextSeq[sinkId] = seq + 1;
            // Every sink gets this same array, so none may write to it.
            return _batches[(int)(seq - _firstSeq)];
        }
    }
}
