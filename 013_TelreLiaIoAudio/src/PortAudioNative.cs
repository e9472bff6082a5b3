using System.Runtime.InteropServices;

namespace TelreLia.Io.Audio;

/// <summary>
/// Direct P/Invoke to PortAudio's <c>Pa_GetHostApiInfo</c>. The managed PortAudioSharp wrapper
/// hardcodes <c>PaHostApiInfo.structVersion = 0x3</c>, which PortAudio rejects on builds expecting
/// version 2 (the base struct layout). That wrapper exception propagates through PortAudioSharp
/// native callbacks and crashes the process — so on those builds we skip host-API detection
/// entirely and rely on config + driver-key matching instead.
/// </summary>
internal static class PortAudioNative
{
    private const string Dll = "portaudio";

    /// <summary>
    /// Values are read straight from native memory, so they must keep these exact numbers. The gap
    /// before OSS must stay.
    /// </summary>
    public enum PaHostApiTypeId
    {
        InDevelopment = 0,
        DirectSound = 1,
        MME = 2,
        ASIO = 3,
        SoundManager = 4,
        CoreAudio = 5,
        OSS = 7,
        ALSA = 8,
        AL = 9,
        BeOS = 10,
        WDMKS = 11,
        JACK = 12,
        WASAPI = 13,
        AudioScienceHPI = 14,
    }

    /// <summary>
    /// Field order must match the native struct's leading fields; reordering or inserting a field
    /// shifts where type and the later fields are read from.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PaHostApiInfo
    {
        public int structVersion;
        public PaHostApiTypeId type;
        public IntPtr name;
        public int deviceCount;
        public int defaultInputDevice;
        public int defaultOutputDevice;
    }

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int Pa_GetHostApiCount();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr Pa_GetHostApiInfo(int hostApi);

    /// <summary>
    /// Returns host api type via raw P/Invoke, reading the base-struct fields.
    /// Reading <c>type</c> at offset <c>sizeof(int)</c> lands on the right field.
    /// We never write to the caller's memory.
    /// </summary>
    public static bool TryGetHostApiType(int hostApiIndex, out PaHostApiTypeId type)
    {
        type = default;
        try
        {
            // Negative indices are rejected before the native call.
            if (hostApiIndex < 0) return false;
            var ptr = Pa_GetHostApiInfo(hostApiIndex);
            if (ptr == IntPtr.Zero) return false;
            // Copies the fields into a managed struct. The native memory belongs to PortAudio and
            // is not freed here.
            var info = Marshal.PtrToStructure<PaHostApiInfo>(ptr);
            type = info.type;
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static string DisplayName(PaHostApiTypeId type) => type switch
    {
        PaHostApiTypeId.MME => "Windows MME",
        PaHostApiTypeId.DirectSound => "Windows DirectSound",
        PaHostApiTypeId.WASAPI => "Windows WASAPI",
        PaHostApiTypeId.WDMKS => "Windows WDM-KS",
        PaHostApiTypeId.ASIO => "ASIO",
        PaHostApiTypeId.CoreAudio => "Core Audio",
        PaHostApiTypeId.ALSA => "ALSA",
        PaHostApiTypeId.JACK => "JACK",
        PaHostApiTypeId.OSS => "OSS",
        _ => type.ToString(),
    };

    public static int HostApiCount()
    {
        // Returns 0 when the native call throws. A negative value returned by the native call is
        // passed through unchanged.
        try { return Pa_GetHostApiCount(); }
        catch { return 0; }
    }
}
