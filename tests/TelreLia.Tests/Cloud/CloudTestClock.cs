namespace TelreLia.Tests.Cloud;

/// <summary>A clock the test moves by hand.</summary>
internal sealed class CloudTestClock(DateTimeOffset now) : TimeProvider
{
    public DateTimeOffset Now { get; set; } = now;

    public override DateTimeOffset GetUtcNow() => Now;
}
