// Stand-in for the PortAudioSharp binding of the PortAudio library: a managed sound device (no native library, no sound card).
using System.Runtime.InteropServices;

namespace PortAudioSharp;

/// <summary>
/// An open stream on the loopback device. Once started, its callback runs on the stream's own thread, one
/// buffer at a time, paced by the device clock. Output buffers are written to the device bus; input buffers
/// carry what output streams wrote for the same frames.
/// </summary>
public class Stream : IDisposable
{
    /// <summary>Fills <paramref name="output"/> and/or consumes <paramref name="input"/> (interleaved float frames).</summary>
    public delegate StreamCallbackResult Callback(
        IntPtr input,
        IntPtr output,
        uint frameCount,
        ref StreamCallbackTimeInfo timeInfo,
        StreamCallbackFlags statusFlags,
        IntPtr userData);

    /// <summary>How far a stream may fall behind the clock before it skips ahead and flags the lost frames.</summary>
    private const int MaxLagFrames = LoopbackDevice.SampleRate / 4;

    private readonly object _sync = new();
    private readonly Callback _callback;
    private readonly IntPtr _userData;
    private readonly int _frames;
    private readonly int _inChannels;
    private readonly int _outChannels;
    private readonly bool _clip;
    private readonly float[] _inSamples;
    private readonly float[] _outSamples;
    private IntPtr _inBuffer;
    private IntPtr _outBuffer;
    private Thread? _thread;
    private ManualResetEventSlim? _halt;
    private bool _started;
    private bool _closed;

    /// <summary>Opens a stream; at least one of <paramref name="inParams"/> / <paramref name="outParams"/> is required.</summary>
    public Stream(
        StreamParameters? inParams,
        StreamParameters? outParams,
        double sampleRate,
        uint framesPerBuffer,
        StreamFlags streamFlags,
        Callback callback,
        IntPtr userData)
    {
        ArgumentNullException.ThrowIfNull(callback);
        PortAudio.RequireInitialized();
        if (inParams is null && outParams is null)
        {
            throw new PortAudioException(ErrorCode.InvalidChannelCount, "A stream needs input or output parameters");
        }

        _inChannels = ValidateParameters(inParams, LoopbackDevice.Info.maxInputChannels);
        _outChannels = ValidateParameters(outParams, LoopbackDevice.Info.maxOutputChannels);
        if (sampleRate != LoopbackDevice.SampleRate)
        {
            throw new PortAudioException(ErrorCode.InvalidSampleRate, $"Invalid sample rate {sampleRate}");
        }

        _callback = callback;
        _userData = userData;
        _frames = framesPerBuffer == 0 ? 512 : (int)framesPerBuffer;
        _clip = !streamFlags.HasFlag(StreamFlags.ClipOff);
        _inSamples = new float[_frames * _inChannels];
        _outSamples = new float[_frames * _outChannels];
        _inBuffer = _inChannels > 0 ? Marshal.AllocHGlobal(_inSamples.Length * sizeof(float)) : IntPtr.Zero;
        _outBuffer = _outChannels > 0 ? Marshal.AllocHGlobal(_outSamples.Length * sizeof(float)) : IntPtr.Zero;
        PortAudio.Track(this);
    }

    /// <summary>Starts calling back on the stream's own thread.</summary>
    public void Start()
    {
        lock (_sync)
        {
            if (_closed)
            {
                throw new PortAudioException(ErrorCode.BadStreamPtr, "Stream is closed");
            }

            if (_started)
            {
                throw new PortAudioException(ErrorCode.StreamIsNotStopped, "Stream is already started");
            }

            _started = true;
            var halt = new ManualResetEventSlim();
            _halt = halt;
            _thread = new Thread(() => Run(halt)) { IsBackground = true, Name = "PortAudio stream" };
            _thread.Start();
        }
    }

    /// <summary>Stops the stream after the buffer in progress.</summary>
    public void Stop() => Halt();

    /// <summary>Stops the stream at once.</summary>
    public void Abort() => Halt();

    /// <summary>Stops the stream if it runs and releases it; a closed stream cannot be started again.</summary>
    public void Close()
    {
        lock (_sync)
        {
            if (_closed)
            {
                throw new PortAudioException(ErrorCode.BadStreamPtr, "Stream is already closed");
            }
        }

        if (_started)
        {
            Halt();
        }

        lock (_sync)
        {
            _closed = true;
            if (_inBuffer != IntPtr.Zero) Marshal.FreeHGlobal(_inBuffer);
            if (_outBuffer != IntPtr.Zero) Marshal.FreeHGlobal(_outBuffer);
            _inBuffer = IntPtr.Zero;
            _outBuffer = IntPtr.Zero;
        }

        PortAudio.Untrack(this);
    }

    /// <summary>Closes the stream unless it is closed already.</summary>
    public void Dispose()
    {
        bool closed;
        lock (_sync)
        {
            closed = _closed;
        }

        if (!closed)
        {
            Close();
        }

        GC.SuppressFinalize(this);
    }

    private static int ValidateParameters(StreamParameters? parameters, int maxChannels)
    {
        if (parameters is not { } p)
        {
            return 0;
        }

        if (p.device != LoopbackDevice.Index)
        {
            throw new PortAudioException(ErrorCode.InvalidDevice, $"Invalid device index {p.device}");
        }

        if (p.channelCount < 1 || p.channelCount > maxChannels)
        {
            throw new PortAudioException(ErrorCode.InvalidChannelCount, $"Invalid channel count {p.channelCount}");
        }

        return p.channelCount;
    }

    private void Halt()
    {
        Thread? thread;
        ManualResetEventSlim? halt;
        lock (_sync)
        {
            if (!_started)
            {
                throw new PortAudioException(ErrorCode.StreamIsStopped, "Stream is not started");
            }

            _started = false;
            thread = _thread;
            halt = _halt;
            _thread = null;
            _halt = null;
        }

        halt?.Set();
        if (thread is not null && thread != Thread.CurrentThread)
        {
            thread.Join();
        }
    }

    private void Run(ManualResetEventSlim halt)
    {
        // An input buffer is handed over once its frames have played plus the input delay; output buffers
        // are written for the frames due at that same moment.
        var delay = _inChannels > 0 ? _frames + LoopbackDevice.InputDelayFrames : 0;
        var position = LoopbackDevice.NowFrame;
        while (!halt.IsSet)
        {
            var due = position + delay;
            if (!WaitForFrame(due, halt))
            {
                break;
            }

            var now = LoopbackDevice.NowFrame;
            StreamCallbackFlags flags = 0;
            if (now - due > MaxLagFrames)
            {
                position = now - delay;
                due = now;
                flags |= _inChannels > 0 ? StreamCallbackFlags.InputOverflow : 0;
                flags |= _outChannels > 0 ? StreamCallbackFlags.OutputUnderflow : 0;
            }

            if (_inChannels > 0)
            {
                LoopbackDevice.Read(position, _inSamples, _inChannels, _frames);
                Marshal.Copy(_inSamples, 0, _inBuffer, _inSamples.Length);
            }

            if (_outChannels > 0)
            {
                Array.Clear(_outSamples);
                Marshal.Copy(_outSamples, 0, _outBuffer, _outSamples.Length);
            }

            var timeInfo = new StreamCallbackTimeInfo
            {
                inputBufferAdcTime = (double)position / LoopbackDevice.SampleRate,
                currentTime = (double)now / LoopbackDevice.SampleRate,
                outputBufferDacTime = (double)due / LoopbackDevice.SampleRate,
            };

            StreamCallbackResult result;
            try
            {
                result = _callback(_inBuffer, _outBuffer, (uint)_frames, ref timeInfo, flags, _userData);
            }
            catch
            {
                // A callback that throws ends the stream, as a failed device would.
                result = StreamCallbackResult.Abort;
            }

            // Closed from inside the callback: the buffers are gone.
            if (halt.IsSet)
            {
                break;
            }

            if (_outChannels > 0 && result != StreamCallbackResult.Abort)
            {
                Marshal.Copy(_outBuffer, _outSamples, 0, _outSamples.Length);
                LoopbackDevice.Write(due, _outSamples, _outChannels, _frames, _clip);
            }

            position += _frames;
            if (result != StreamCallbackResult.Continue)
            {
                break;
            }
        }
    }

    private static bool WaitForFrame(long frame, ManualResetEventSlim halt)
    {
        while (true)
        {
            var remaining = frame - LoopbackDevice.NowFrame;
            if (remaining <= 0)
            {
                return !halt.IsSet;
            }

            var ms = (int)(remaining * 1000 / LoopbackDevice.SampleRate);
            if (halt.Wait(Math.Max(ms, 1)))
            {
                return false;
            }
        }
    }
}
