using TelreLia.Io.Intercom;

namespace TelreLia.Tests.IntercomE2E;

/// <summary>
/// Points LiveKitBinaryProvider at the stand-in livekit-server (stubs/LiveKitServer), which the test project
/// references so its build output lands beside the test assembly.
/// </summary>
internal static class LiveKitStandInBinary
{
    public static void Use()
    {
        var path = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "livekit-server.exe" : "livekit-server");
        Assert.True(File.Exists(path), $"{path} is missing: the test project must reference stubs/LiveKitServer/LiveKitServer.csproj");
        Environment.SetEnvironmentVariable(LiveKitBinaryProvider.OverrideVariable, path);
    }
}
