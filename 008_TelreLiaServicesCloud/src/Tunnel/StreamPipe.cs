/*
 * Buffers byte payloads from the remote end of one tunnel stream in an unbounded channel, so
 * writes do not wait on a slow reader; after completion, readers drain what remains and then
 * finish.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace TelreLia.Services.Cloud.Tunnel;

public sealed class StreamDataPayload
{
    public string? DataBase64 { get; set; }
}

public sealed class StreamPipe
{
    private readonly System.Threading.Channels.Channel<byte[]> _fromRemote =
        System.Threading.Channels.Channel.CreateUnbounded<byte[]>();

    public StreamPipe(string streamId)
    {
        StreamId = streamId;
    }

    public string StreamId { get; }

    public ValueTask WriteFromRemoteAsync(byte[] data, CancellationToken ct)
        => _fromRemote.Writer.WriteAsync(data, ct);

    public IAsyncEnumerable<byte[]> ReadAllAsync(CancellationToken ct)
        => _fromRemote.Reader.ReadAllAsync(ct);

    /// <summary>
    /// TryComplete makes repeated calls harmless.
    /// </summary>
    public void Complete() => _fromRemote.Writer.TryComplete();
}
