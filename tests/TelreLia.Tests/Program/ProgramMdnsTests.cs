/*
 * Starts the program as a child process inside a network namespace made for this test, listens
 * there for mDNS traffic, and checks two things. A PTR query for _evlavel._tcp.local must be
 * answered with an SRV record that carries the web port and a live TTL. Switching mDNS off over
 * HTTP must then send that record again with TTL zero. A background task parses each response
 * packet into a shared concurrent queue, and the polling checks read it through Srv while the task
 * keeps adding to it. Disposing the socket at the end of the test makes the receive call throw,
 * which ends that task.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Makaretu.Dns;
using TelreLia.Tests.AudioNetwork;

namespace TelreLia.Tests.Program;

/// <summary>
/// mDNS advertising of the started program. The program runs as its own process inside a network
/// namespace of the test's own (the listener binds on a background thread, so an in-process host
/// would reach the machine's interfaces).
/// </summary>
public sealed class ProgramMdnsTests
{
    [AudioNetnsFact]
    public async Task The_program_advertises_its_web_port_over_mdns_and_says_goodbye_when_switched_off()
    {
        // Everything that binds or connects has to happen inside this namespace, so the socket and
        // the process are both created through ns.Invoke below.
        using var ns = AudioNetNamespace.Create();
        // A fresh folder for each run, so no settings from an earlier run can switch mDNS off
        // before the test starts.
        var dataDir = Path.Combine(Path.GetTempPath(), "telrelia-mdns-" + Guid.NewGuid().ToString("N"));
        var port = ns.FreeTcpPort();
        // Filled by the receive task and read by the polling lambdas at the same time, so it has
        // to be a concurrent collection.
        var heard = new ConcurrentQueue<Message>();
        using var listener = ns.Invoke(() =>
        {
            // Address reuse lets this socket share the mDNS port 5353 with the program's own
            // responder in the same namespace; without it one of the two binds would fail.
            var udp = new UdpClient { ExclusiveAddressUse = false };
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, 5353));
            // Joins the well-known mDNS multicast group on the loopback interface, which is where
            // the program's announcements travel inside the namespace.
            udp.JoinMulticastGroup(IPAddress.Parse("224.0.0.251"), IPAddress.Loopback);
            return udp;
        });
        _ = Task.Run(async () =>
        {
            while (true)
            {
                UdpReceiveResult packet;
                // Throws once the listener is disposed at the end of the test, and that exception
                // is the loop's only way out.
                try { packet = await listener.ReceiveAsync(); } catch (Exception) { return; }
                var message = new Message();
                // Packets that do not parse as DNS are skipped, not counted.
                try { message.Read(packet.Buffer, 0, packet.Buffer.Length); } catch (Exception) { continue; }
                // Only responses are kept; the test's own queries come back on the multicast group
                // too and would otherwise fill the queue.
                if (message.IsResponse) heard.Enqueue(message);
            }
        });

        // Uses the host that runs the tests when DOTNET_HOST_PATH is set, and falls back to dotnet
        // on the PATH.
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // Each server port is asked of the namespace so that none collides; the data folder
        // isolates the program's stored settings.
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "TelreLia.dll"), "--port", port.ToString(),
                     "--grpc-host", "127.0.0.1", "--grpc-port", ns.FreeTcpPort().ToString(), "--osc-port", ns.FreeTcpPort().ToString(),
                     "--data-dir", dataDir })
            psi.ArgumentList.Add(arg);
        using var program = ns.Invoke(() => Process.Start(psi)!);
        // Both streams are redirected and read asynchronously with empty handlers so that the
        // child never blocks on a full output pipe.
        program.OutputDataReceived += (_, _) => { };
        program.ErrorDataReceived += (_, _) => { };
        program.BeginOutputReadLine();
        program.BeginErrorReadLine();
        using var http = new HttpClient(ns.CreateHttpHandler()) { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        try
        {
            // Polls the health endpoint until it returns a success code; connection errors while
            // the program is still starting count as not yet.
            Assert.True(await Start.TestServer.WaitUntilAsync(async () =>
            {
                try { return (await http.GetAsync("/api/v1/health")).IsSuccessStatusCode; }
                catch (HttpRequestException) { return false; }
            }, 60), "the program did not answer in the namespace");

            var query = new Message();
            query.Questions.Add(new Question { Name = "_evlavel._tcp.local", Type = DnsType.PTR });
            var queryBytes = query.ToByteArray();
            // Sends the query again on every round and waits 200 ms for answers, because a single
            // query could be missed while the responder is still starting.
            Assert.True(await Start.TestServer.WaitUntilAsync(async () =>
            {
                await listener.SendAsync(queryBytes, queryBytes.Length, new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353));
                await Task.Delay(200);
                // A TTL above zero marks a live advertisement, as opposed to the goodbye checked
                // later.
                return Srv(heard, port).Any(s => s.TTL > TimeSpan.Zero);
            }, 20), "no SRV record for _evlavel._tcp on the web port");

            (await http.PutAsJsonAsync("/api/v1/mobile/settings", new { mdnsEnabled = false })).EnsureSuccessStatusCode();
            // After mDNS is switched off, the same SRV record must show up with TTL zero, the mDNS
            // way of withdrawing a record.
            Assert.True(await Start.TestServer.WaitUntilAsync(
                () => Task.FromResult(Srv(heard, port).Any(s => s.TTL == TimeSpan.Zero)), 10), "no goodbye after mDNS was switched off");
        }
        finally
        {
            // Kills the whole process tree and waits for the exit before deleting the folder, so
            // the files are no longer held open; an IOException on delete is ignored.
            program.Kill(entireProcessTree: true);
            await program.WaitForExitAsync();
            try { Directory.Delete(dataDir, recursive: true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Gathers SRV records from both the answer and additional sections, because a responder may
    /// place them in either. It keeps only those on the given port whose name ends with the service
    /// name, compared case-insensitively.
    /// </summary>
    private static IEnumerable<SRVRecord> Srv(IEnumerable<Message> messages, int port) => messages
        .SelectMany(m => m.Answers.Concat(m.AdditionalRecords))
        .OfType<SRVRecord>()
        .Where(s => s.Port == port && s.Name.ToString().EndsWith("_evlavel._tcp.local", StringComparison.OrdinalIgnoreCase));
}
