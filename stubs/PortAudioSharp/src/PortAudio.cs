// Stand-in for the PortAudioSharp binding of the PortAudio library: a managed sound device (no native library, no sound card).
namespace PortAudioSharp;

/// <summary>
/// Library entry points: a session count kept by <see cref="Initialize"/> / <see cref="Terminate"/> and the
/// device list, which holds the one duplex loopback device (index 0).
/// </summary>
public static class PortAudio
{
    private static readonly object Sync = new();
    private static readonly List<Stream> OpenStreams = new();
    private static int _sessions;

    /// <summary>Version of the library.</summary>
    public static VersionInfo VersionInfo => new() { versionText = "PortAudio stand-in (managed loopback device, 48 kHz)" };

    /// <summary>Opens one session; each must be matched by one <see cref="Terminate"/>.</summary>
    public static void Initialize()
    {
        lock (Sync)
        {
            _sessions++;
        }
    }

    /// <summary>Closes one session; closing the last one closes every stream still open.</summary>
    public static void Terminate()
    {
        Stream[] toClose;
        lock (Sync)
        {
            if (_sessions == 0)
            {
                throw new PortAudioException(ErrorCode.NotInitialized, "PortAudio not initialized");
            }

            _sessions--;
            if (_sessions > 0)
            {
                return;
            }

            toClose = OpenStreams.ToArray();
            OpenStreams.Clear();
        }

        foreach (var stream in toClose)
        {
            stream.Dispose();
        }
    }

    /// <summary>Number of devices.</summary>
    public static int DeviceCount
    {
        get
        {
            RequireInitialized();
            return 1;
        }
    }

    /// <summary>Index of the default input device, or -1 when the library is not initialized.</summary>
    public static int DefaultInputDevice => IsInitialized ? LoopbackDevice.Index : -1;

    /// <summary>Index of the default output device, or -1 when the library is not initialized.</summary>
    public static int DefaultOutputDevice => IsInitialized ? LoopbackDevice.Index : -1;

    /// <summary>Describes the device at <paramref name="device"/>.</summary>
    public static DeviceInfo GetDeviceInfo(int device)
    {
        RequireInitialized();
        if (device != LoopbackDevice.Index)
        {
            throw new PortAudioException(ErrorCode.InvalidDevice, $"Invalid device index {device}");
        }

        return LoopbackDevice.Info;
    }

    private static bool IsInitialized
    {
        get
        {
            lock (Sync)
            {
                return _sessions > 0;
            }
        }
    }

    internal static void RequireInitialized()
    {
        if (!IsInitialized)
        {
            throw new PortAudioException(ErrorCode.NotInitialized, "PortAudio not initialized");
        }
    }

    internal static void Track(Stream stream)
    {
        lock (Sync)
        {
            OpenStreams.Add(stream);
        }
    }

    internal static void Untrack(Stream stream)
    {
        lock (Sync)
        {
            OpenStreams.Remove(stream);
        }
    }
}
