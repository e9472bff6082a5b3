/*
 * Discovers NDI sources on the network. It loads the runtime library through the provider, binds
 * its C exports to delegates and keeps one finder handle open. EnsureFinder does this setup lazily
 * under a lock, and both IsAvailable and ListSources call it; once a finder exists it returns at
 * once. ListSources waits a clamped time, then copies the native source array into managed
 * records. Dispose destroys the finder and zeroes the handle, so a later EnsureFinder call creates
 * a fresh one, and failure text is kept in UnavailableReason.
 */
namespace TelreLia.Io.Media.Ingest;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using TelreLia.Io.Media.Senders;
using Microsoft.Extensions.Logging;

/// <summary>
/// NDI® source discovery through the runtime binary.
/// </summary>
public sealed class NdiDiscovery : IDisposable
{
    private readonly NdiBinaryProvider _provider;
    private readonly ILogger _logger;
    /// <summary>
    /// Serializes EnsureFinder and Dispose so library loading, binding and finder creation run one
    /// caller at a time.
    /// </summary>
    private readonly object _gate = new();

    private IntPtr _library;
    private IntPtr _finder;
    /// <summary>
    /// Keeps NDIlib_initialize to a single successful call, even when a finder is recreated after
    /// Dispose.
    /// </summary>
    private bool _initialized;

    private NdiInitialize? _initialize;
    private NdiFindCreate? _findCreate;
    private NdiFindDestroy? _findDestroy;
    private NdiFindWait? _findWait;
    private NdiFindGetSources? _findGetSources;

    public NdiDiscovery(NdiBinaryProvider provider, ILogger logger)
    {
        _provider = provider;
        _logger = logger;
    }

    public bool IsAvailable
    {
        get
        {
            try
            {
                // Reading this property may load the library and create the finder; any exception
                // thrown during that setup is reported as false.
                return EnsureFinder(out _) && _finder != IntPtr.Zero;
            }
            catch
            {
                return false;
            }
        }
    }

    public string? UnavailableReason { get; private set; }

    /// <summary>Current sources, waiting up to <paramref name="wait"/> for the network to answer.</summary>
    public IReadOnlyList<NdiSourceInfo> ListSources(TimeSpan wait)
    {
        if (!EnsureFinder(out var error))
        {
            UnavailableReason = error;
            return Array.Empty<NdiSourceInfo>();
        }

        // The wait is clamped to 0–15000 ms, so a 20-second wait becomes 15000 and a negative one
        // becomes 0.
        var waitMs = (uint)Math.Clamp((int)wait.TotalMilliseconds, 0, 15000);
        try
        {
            // The wait result is ignored and sources are read either way; an exception here is
            // only logged at debug level.
            _findWait?.Invoke(_finder, waitMs);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "NDI find_wait failed");
        }

        var count = 0u;
        // The null-forgiving operator holds because EnsureFinder returns true only after
        // _findGetSources resolved; the native call fills count.
        var pointer = _findGetSources!(_finder, ref count);
        if (pointer == IntPtr.Zero || count == 0)
        {
            return Array.Empty<NdiSourceInfo>();
        }

        // Records sit back to back, so record i starts at pointer + i * size; with two 8-byte
        // pointers size is 16 and the third record starts 32 bytes in.
        var size = Marshal.SizeOf<NdiSource>();
        var result = new List<NdiSourceInfo>((int)count);
        for (var i = 0; i < count; i++)
        {
            var record = Marshal.PtrToStructure<NdiSource>(pointer + (i * size));
            var name = Marshal.PtrToStringAnsi(record.p_ndi_name);
            // Nameless or blank sources are dropped, so the list can hold fewer entries than
            // count.
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            var url = record.p_url_address != IntPtr.Zero
                ? Marshal.PtrToStringAnsi(record.p_url_address)
                : null;
            result.Add(new NdiSourceInfo(name, url));
        }

        return result;
    }

    internal bool EnsureFinder(out string? error)
    {
        lock (_gate)
        {
            if (_finder != IntPtr.Zero)
            {
                error = null;
                return true;
            }

            // The library handle goes into _library, which TryBind reads; the second handle must
            // also be nonzero for setup to continue.
            if (!_provider.TryLoad(out _library, out var handle, out error) || handle == IntPtr.Zero)
            {
                UnavailableReason = error ?? NdiBinaryProvider.MissingMessage();
                return false;
            }

            // An unresolved export leaves its delegate null; only initialize, create and
            // get-sources are required, while wait and destroy are checked where they are used.
            TryBind("NDIlib_initialize", out _initialize);
            TryBind("NDIlib_find_create_v2", out _findCreate);
            TryBind("NDIlib_find_destroy", out _findDestroy);
            TryBind("NDIlib_find_wait_for_sources", out _findWait);
            TryBind("NDIlib_find_get_current_sources", out _findGetSources);

            if (_initialize is null || _findCreate is null || _findGetSources is null)
            {
                error = "NDI find APIs could not be resolved — install a current NDI Runtime";
                UnavailableReason = error;
                return false;
            }

            if (!_initialized)
            {
                if (!_initialize())
                {
                    error = "NDIlib_initialize failed";
                    UnavailableReason = error;
                    return false;
                }

                _initialized = true;
            }

            // show_local_sources set to 1 includes sources on this machine; no group list or extra
            // IP list is passed.
            var settings = new NdiFindCreateSettings
            {
                show_local_sources = 1,
                p_groups = IntPtr.Zero,
                p_extra_ips = IntPtr.Zero
            };
            _finder = _findCreate(ref settings);
            if (_finder == IntPtr.Zero)
            {
                error = "NDIlib_find_create_v2 failed";
                UnavailableReason = error;
                return false;
            }

            error = null;
            UnavailableReason = null;
            _logger.LogInformation("NDI finder ready");
            return true;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // If the destroy export was never bound, the finder handle is left as it is.
            if (_finder != IntPtr.Zero && _findDestroy is not null)
            {
                try
                {
                    _findDestroy(_finder);
                }
                catch
                {
                    // best effort during shutdown
                }

                _finder = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Leaves del null when no library is loaded or the export is absent or resolves to zero.
    /// </summary>
    private void TryBind<T>(string export, out T? del) where T : Delegate
    {
        del = null;
        if (_library == IntPtr.Zero)
        {
            return;
        }

        if (NativeLibrary.TryGetExport(_library, export, out var pointer) && pointer != IntPtr.Zero)
        {
            del = Marshal.GetDelegateForFunctionPointer<T>(pointer);
        }
    }

    /// <summary>
    /// Sequential layout mirrors the C struct, so the byte flag is padded before the pointer fields
    /// as native alignment requires.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NdiFindCreateSettings
    {
        public byte show_local_sources;
        public IntPtr p_groups;
        public IntPtr p_extra_ips;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct NdiSource
    {
        public IntPtr p_ndi_name;
        public IntPtr p_url_address;
    }

    /// <summary>
    /// The C bool result is one byte, so it is marshalled as I1 rather than the default four-byte
    /// BOOL.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool NdiInitialize();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr NdiFindCreate(ref NdiFindCreateSettings settings);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NdiFindDestroy(IntPtr finder);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool NdiFindWait(IntPtr finder, uint timeoutMs);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr NdiFindGetSources(IntPtr finder, ref uint count);
}
