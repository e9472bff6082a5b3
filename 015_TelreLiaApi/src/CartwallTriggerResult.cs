using TelreLia.Core.Audio;

namespace TelreLia.Api;

/// <summary>
/// What a cartwall press or release did: <see cref="Outcome"/> is "played", "stopped" or "none";
/// <see cref="Player"/> is the started player (which may be in the Error state) when played.
/// </summary>
public sealed record CartwallTriggerResult(Guid ButtonId, string Outcome, Player? Player);
