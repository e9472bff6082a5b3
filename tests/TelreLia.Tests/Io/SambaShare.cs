// Runs Debian's smbd (package "samba") as a throwaway SMB server: its own config, pass database, state
// and share folder in a temp directory, listening on 127.0.0.1 only. SMBLibrary's client always dials
// port 445, so the server takes 127.0.0.1:445 and refuses to start when that port is already in use.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace TelreLia.Tests.Io;

/// <summary>
/// Shares one SambaShare across every test class marked with this collection name, so smbd starts
/// once and those classes do not run in parallel with one another.
/// </summary>
[CollectionDefinition(Name)]
public sealed class SambaShareCollection : ICollectionFixture<SambaShare>
{
    public const string Name = "Samba share";
}

public sealed class SambaShare : IDisposable
{
    public const string ShareName = "media";
    private const int SmbPort = 445;

    private readonly string _root;
    private readonly Process _smbd;

    /// <summary>Folder served as the share.</summary>
    public string ShareRoot { get; }

    public string Username { get; } = Environment.UserName;
    /// <summary>
    /// A new random password for each fixture; Username is the current OS user because smbpasswd -a
    /// adds an existing local account.
    /// </summary>
    public string Password { get; } = "pw-" + Guid.NewGuid().ToString("N")[..12];

    public SambaShare()
    {
        // Checked first so a busy port fails with a clear message instead of a later smbd startup
        // error.
        EnsurePortFree();
        _root = Directory.CreateTempSubdirectory("telrelia-smbd-").FullName;
        ShareRoot = Directory.CreateDirectory(Path.Combine(_root, "share")).FullName;
        // Every directory smbd keeps state or locks in lives under the temp root, so it writes
        // nothing outside it and Dispose removes it all.
        foreach (var dir in new[] { "private", "lock", "state", "cache", "pid", "ncalrpc" })
            Directory.CreateDirectory(Path.Combine(_root, dir));

        var config = Path.Combine(_root, "smb.conf");
        File.WriteAllText(config, $"""
            [global]
              workgroup = WORKGROUP
              server role = standalone server
              interfaces = 127.0.0.1
              bind interfaces only = yes
              smb ports = {SmbPort}
              disable netbios = yes
              private dir = {_root}/private
              lock directory = {_root}/lock
              state directory = {_root}/state
              cache directory = {_root}/cache
              pid directory = {_root}/pid
              ncalrpc dir = {_root}/ncalrpc
              passdb backend = tdbsam:{_root}/private/passdb.tdb
              log file = {_root}/log.%m
              load printers = no
              printcap name = /dev/null
              disable spoolss = yes
            [{ShareName}]
              path = {ShareRoot}
              read only = yes
            """);

        // With -s, smbpasswd reads the new password and its confirmation from standard input,
        // hence the two lines written next.
        var passwd = Run("smbpasswd", "-c", config, "-s", "-a", Username);
        passwd.StandardInput.Write($"{Password}\n{Password}\n");
        // Closing standard input ends the input so smbpasswd can finish.
        passwd.StandardInput.Close();
        // smbpasswd gets ten seconds to exit with code 0; otherwise construction fails with its
        // stderr.
        if (!passwd.WaitForExit(10_000) || passwd.ExitCode != 0)
            throw new InvalidOperationException("smbpasswd failed: " + passwd.StandardError.ReadToEnd());

        // Kept in the foreground so smbd remains this process's child and can be killed on
        // dispose; its debug output goes to stdout, which Run drains.
        _smbd = Run("smbd", "--foreground", "--no-process-group", "--debug-stdout", "-s", config);
        WaitUntilListening();
    }

    /// <summary>Writes a file into the share, creating folders as needed.</summary>
    public void WriteFile(string relativePath, string content)
    {
        var path = Path.Combine(ShareRoot, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    public void Dispose()
    {
        try
        {
            // Kill throws InvalidOperationException when the process has already exited; that case
            // is ignored so the temp directory is still removed.
            _smbd.Kill(entireProcessTree: true);
            _smbd.WaitForExit(5_000);
        }
        catch (InvalidOperationException)
        {
        }

        _smbd.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// Starts a process with all three streams redirected; stdout is read in the background and
    /// discarded so a full pipe cannot stall the child, while stderr is left unread for the error
    /// messages built after a failure.
    /// </summary>
    private static Process Run(string file, params string[] args)
    {
        var info = new ProcessStartInfo(file)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        var process = Process.Start(info)!;
        process.OutputDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        return process;
    }

    private static void EnsurePortFree()
    {
        // Binding a listener to the loopback port is the probe; a SocketException means something
        // already holds it.
        var probe = new TcpListener(IPAddress.Loopback, SmbPort);
        try
        {
            probe.Start();
        }
        catch (SocketException ex)
        {
            throw new InvalidOperationException($"127.0.0.1:{SmbPort} is not free for the test SMB server ({ex.SocketErrorCode}).", ex);
        }
        finally
        {
            // Stop releases the port again before smbd tries to bind it.
            probe.Stop();
        }
    }

    private void WaitUntilListening()
    {
        // Polls for up to 15 seconds, with a 50 ms pause after each refused connection.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (DateTime.UtcNow < deadline)
        {
            // If smbd has already exited, the wait ends at once with its stderr instead of running
            // out the deadline.
            if (_smbd.HasExited)
                throw new InvalidOperationException("smbd exited: " + _smbd.StandardError.ReadToEnd());
            try
            {
                using var client = new TcpClient();
                // The first successful TCP connection means smbd is accepting; the client is
                // closed right away by the using.
                client.Connect(IPAddress.Loopback, SmbPort);
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(50);
            }
        }

        throw new TimeoutException("smbd did not start listening on 127.0.0.1:445.");
    }
}
