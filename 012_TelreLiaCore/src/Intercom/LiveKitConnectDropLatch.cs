namespace TelreLia.Core.Intercom;

/// <summary>
/// Cold LiveKit connect safety: a disconnect seen before the first connect is ignored;
/// a disconnect after connected counts as a drop.
/// </summary>
public sealed class LiveKitConnectDropLatch
{
    private int _ready;

    public bool Ready => Volatile.Read(ref _ready) != 0;

    public void MarkConnected() => Volatile.Write(ref _ready, 1);

    /// <summary>
    /// Every disconnect returns false until MarkConnected; once set, the latch never resets.
    /// </summary>
    public bool IsDrop(bool disconnected) => Ready && disconnected;
}
