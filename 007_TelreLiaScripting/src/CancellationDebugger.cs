using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Debugging;

namespace TelreLia.Scripting;

/// <summary>
/// Lua debugger that periodically checks a CancellationToken while instructions run,
/// allowing preemptive termination of scripts (e.g. infinite loops).
/// </summary>
internal sealed class CancellationDebugger : IDebugger
{
    private readonly CancellationToken _token;
    /// <summary>
    /// Per-debugger counter; each run gets its own instance, so counts from one script never affect
    /// another.
    /// </summary>
    private int _instructionCount;

    public CancellationDebugger(CancellationToken token) => _token = token;

    public DebuggerAction GetAction(int ip, SourceRef sourceref)
    {
        // Check cancellation every 100 instructions (performance optimization)
        if (++_instructionCount % 100 == 0)
            _token.ThrowIfCancellationRequested();

        // StepIn keeps the VM calling GetAction for each instruction, which is what lets the
        // counter see a loop that never yields.
        return new DebuggerAction { Action = DebuggerAction.ActionType.StepIn };
    }

    /// <summary>
    /// Returning true makes MoonSharp consult GetAction continually rather than only at
    /// breakpoints.
    /// </summary>
    public bool IsPauseRequested() => true; // always check
    public void SetSourceCode(SourceCode sourceCode) { }
    public void SetByteCode(string[] byteCode) { }
    public bool SignalRuntimeException(ScriptRuntimeException ex) => false;
    public void SignalExecutionEnded() { }
    public void Update(WatchType watchType, IEnumerable<WatchItem> items, int stackFrameIndex) { }
    public List<DynamicExpression> GetWatchItems() => new();
    public void RefreshBreakpoints(IEnumerable<SourceRef> refs) { }
    public DebuggerCaps GetDebuggerCaps() => DebuggerCaps.CanDebugByteCode;
    public void SetDebugService(DebugService debugService) { }
}
