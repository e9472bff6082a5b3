/*
 * Tests ElevenLabsEndpoint against ElevenLabsStandIn, whose audio bytes spell out the request
 * fields joined by "|", so each test can read back what was sent. One test covers opening, sound
 * effects, speech, the voice list and usage. The other shows that bad input is rejected before any
 * request, that HTTP refusals become CloudSfxProviderException carrying their status, and that a
 * wrong key leaves the endpoint closed.
 */
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Core.Audio;
using TelreLia.Core.Endpoints;
using TelreLia.Io.Ai;

namespace TelreLia.Tests.Ai;

public class ElevenLabsEndpointTests
{
    private const string Key = "xi-show";

    private static ElevenLabsEndpoint Create(ElevenLabsStandIn api, string key = Key) =>
        new("sfx", key, NullLogger<ElevenLabsEndpoint>.Instance, api.BaseUrl);

    [Fact]
    public async Task Generates_sound_effects_and_speech_and_reports_usage()
    {
        await using var api = await ElevenLabsStandIn.StartAsync(Key);
        api.AddVoice("v-rachel", "Rachel");
        await using var sfx = Create(api);
        await sfx.OpenAsync();
        // After opening, Health shows the subscription tier and character usage.
        Assert.Equal("creator — 0 / 10,000 characters", sfx.Health.Message);

        var thunder = await sfx.GenerateSfxAsync(new SfxGenerationRequest("Thunder/rain, distant", 4.5, Loop: true));
        Assert.Equal("sfx|Thunder/rain, distant|4.5|true|", Encoding.UTF8.GetString(thunder.Data));
        // The slash in the prompt becomes an underscore in the suggested file name.
        Assert.Equal("Thunder_rain, distant.mp3", thunder.SuggestedFileName);
        Assert.Equal("audio/mpeg", thunder.ContentType);

        // Only stability is set; the echoed settings show the model and the other settings filled
        // in without it.
        var speech = await sfx.GenerateSpeechAsync(new TtsGenerationRequest("Places, please.", "v-rachel", Stability: 0.3));
        Assert.Equal(
            """tts|v-rachel|eleven_multilingual_v2|Places, please.|{"stability":0.3,"similarity_boost":0.75,"style":0,"use_speaker_boost":true}""",
            Encoding.UTF8.GetString(speech.Data));

        var voice = Assert.Single(await sfx.ListVoicesAsync());
        Assert.Equal(("v-rachel", "Rachel", "cloned", "true"), (voice.VoiceId, voice.Name, voice.Category, voice.Labels["legacy"]));

        var usage = (await sfx.GetSubscriptionAsync())!;
        // 36 matches the 21 characters of the effect prompt plus the 15 of the speech text.
        Assert.Equal(("creator", 36L, 10_000L), (usage.Tier, usage.CharacterCount, usage.CharacterLimit));
        Assert.True(sfx.Capabilities.SoundEffects && sfx.Capabilities.TextToSpeech);
    }

    [Fact]
    public async Task Bad_requests_fail_locally_and_refusals_carry_their_status()
    {
        await using var api = await ElevenLabsStandIn.StartAsync(Key);
        await using var sfx = Create(api);
        await sfx.OpenAsync();
        var before = api.RequestCount;

        // Too long a prompt, too long a duration and a blank voice id each fail before anything is
        // sent.
        await Assert.ThrowsAsync<CloudSfxProviderException>(() => sfx.GenerateSfxAsync(new SfxGenerationRequest(new string('a', 501))));
        await Assert.ThrowsAsync<CloudSfxProviderException>(() => sfx.GenerateSfxAsync(new SfxGenerationRequest("boom", 30.5)));
        await Assert.ThrowsAsync<CloudSfxProviderException>(() => sfx.GenerateSpeechAsync(new TtsGenerationRequest("hi", " ")));
        // An unchanged request count proves those three checks never reached the API.
        Assert.Equal(before, api.RequestCount);

        var missing = await Assert.ThrowsAsync<CloudSfxProviderException>(() => sfx.GenerateSpeechAsync(new TtsGenerationRequest("hi", "nobody")));
        Assert.Equal(404, missing.StatusCode);
        Assert.Contains("voice_not_found", missing.Message);

        // Makes the voice list answer 403, whose message names the missing permission.
        api.RefuseVoices = true;
        var refused = await Assert.ThrowsAsync<CloudSfxProviderException>(() => sfx.ListVoicesAsync());
        Assert.Equal(403, refused.StatusCode);
        Assert.Contains("\"Voices\" (read) permission", refused.Message);

        await using var wrongKey = Create(api, "nope");
        var denied = await Assert.ThrowsAsync<CloudSfxProviderException>(() => wrongKey.OpenAsync());
        Assert.Equal(401, denied.StatusCode);
        // A 401 while opening leaves the endpoint closed.
        Assert.False(wrongKey.IsOpen);
    }
}
