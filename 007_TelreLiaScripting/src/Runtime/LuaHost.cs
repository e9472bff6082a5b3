/*
 * Declares Lua runtime pieces: an internal socket contract that can be forcibly closed, string
 * keys naming network capabilities, and a log level scale ordered from Trace to Error.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Interop;
using Microsoft.Extensions.Logging;
using System.Threading.Channels;

namespace TelreLia.Scripting.Runtime
{
    internal interface ILuaSocket
    {
        void ForceClose();
    }

    public static class LuaCapabilities
    {
        public const string Tcp = "tcp";
        public const string Udp = "udp";
        public const string Http = "http";
    }

    public enum LuaLogLevel { Trace, Debug, Info, Warning, Error }
}
