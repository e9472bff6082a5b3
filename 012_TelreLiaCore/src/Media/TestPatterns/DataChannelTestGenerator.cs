namespace TelreLia.Core.Media.TestPatterns;

/// <summary>
/// Numbers data-channel test packets from one generator, so a receiver can spot loss and reordering.
/// </summary>
public sealed class DataChannelTestGenerator
{
    private long _sequence;

    public string GeneratorId { get; }

    public DataChannelTestGenerator(string generatorId)
    {
        if (string.IsNullOrWhiteSpace(generatorId))
            throw new ArgumentException("generatorId is required", nameof(generatorId));
        GeneratorId = generatorId;
    }

    /// <summary>The next packet: sequence numbers start at 0 and rise by one per call.</summary>
    public DataChannelTestPayload Next(string content, string? routeHint = null) => new()
    {
        GeneratorId = GeneratorId,
        Sequence = Interlocked.Increment(ref _sequence) - 1,
        SentUtcTicks = DateTime.UtcNow.Ticks,
        Content = content,
        RouteHint = routeHint,
    };
}
