using JetBrains.Annotations;

namespace TelreLia.Io.Intercom;

/// <summary>
/// Body of a start-contribute request. All fields are optional.
/// <para>
/// <see cref="ReturnVideoSourceId"/> / <see cref="ReturnAudioSourceId"/> pin the audio
/// and video return legs to specific source ids.
/// </para>
/// </summary>
[PublicAPI]
public sealed record StartContributeRequest(
    string? DisplayName = null,
    string? Identity = null,
    string? DeviceName = null,
    string? ReturnVideoSourceId = null,
    string? ReturnAudioSourceId = null,
    bool? AutoNdi = null,
    bool? Alpha = null,
    string? NdiName = null,
    string? NdiEgressKey = null);
