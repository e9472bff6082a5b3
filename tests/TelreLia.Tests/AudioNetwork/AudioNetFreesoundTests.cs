using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Core.Audio;
using TelreLia.Core.Endpoints;
using TelreLia.Io.Audio.CloudSfx;

namespace TelreLia.Tests.AudioNetwork;

public sealed class AudioNetFreesoundTests
{
    private static readonly byte[] Slam = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();

    private static AudioNetFreesoundStandIn Api() => new("k3y",
        new(101, "Door slam.wav", ["door", "slam"], 1.8, 50, Slam),
        new(102, "Door creak", ["door", "creak"], 4.2, 900, [1, 2, 3]),
        new(103, "Door knock", ["door", "knock"], 0.4, 300, [4, 5, 6]),
        new(104, "Door bell", ["door", "bell"], 2.5, 10, null),
        new(105, "Rain on roof", ["rain"], 30, 1000, [7]));

    private static FreesoundEndpoint Endpoint(AudioNetFreesoundStandIn api, string key)
        => new("Freesound", key, NullLogger<FreesoundEndpoint>.Instance) { ApiUrl = api.ApiUrl };

    [Fact]
    public async Task A_search_pages_through_matches_and_a_download_brings_the_preview()
    {
        using var api = Api();
        await using var freesound = Endpoint(api, "k3y");
        await freesound.OpenAsync();

        var first = await freesound.SearchAsync(new CloudSfxSearchQuery("door", PageSize: 2, MinDuration: 1));
        var second = await freesound.SearchAsync(new CloudSfxSearchQuery("door", Page: 2, PageSize: 2, MinDuration: 1));
        var download = await freesound.DownloadAsync("101");

        Assert.Equal(EndpointHealthState.Healthy, freesound.Health.State);
        // Most downloaded first; the knock is too short.
        Assert.Equal(["102", "101"], first.Items.Select(i => i.Id));
        Assert.Equal((3, true), (first.Count, first.HasMore));
        Assert.EndsWith("/previews/102-hq.mp3", first.Items[0].PreviewUrl);
        // The bell has no preview, so its page comes back empty.
        Assert.Empty(second.Items);
        Assert.Equal((3, false), (second.Count, second.HasMore));
        Assert.Equal(Slam, download.Data);
        Assert.Equal(("audio/mpeg", "Door slam.mp3"), (download.ContentType, download.SuggestedFileName));
        Assert.Equal(["door", "slam"], download.Tags!);
    }

    [Fact]
    public async Task Refusals_surface_as_provider_errors_with_their_status()
    {
        using var api = Api();
        await using var wrongKey = Endpoint(api, "nope");
        await using var freesound = Endpoint(api, "k3y");

        await wrongKey.OpenAsync();
        var unauthorised = await Assert.ThrowsAsync<CloudSfxProviderException>(() => wrongKey.SearchAsync(new CloudSfxSearchQuery("door")));
        var unknown = await Assert.ThrowsAsync<CloudSfxProviderException>(() => freesound.DownloadAsync("999"));
        var noPreview = await Assert.ThrowsAsync<CloudSfxProviderException>(() => freesound.DownloadAsync("104"));

        Assert.True(wrongKey.IsOpen);
        Assert.Equal(EndpointHealthState.Degraded, wrongKey.Health.State);
        Assert.Equal(401, unauthorised.StatusCode);
        Assert.Contains("check the API key", unauthorised.Message);
        Assert.Equal(404, unknown.StatusCode);
        Assert.Contains("not found", unknown.Message);
        Assert.Equal(404, noPreview.StatusCode);
        Assert.Contains("no MP3 preview", noPreview.Message);
    }
}
