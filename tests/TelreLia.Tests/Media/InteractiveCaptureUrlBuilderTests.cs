using TelreLia.Io.Media;
using Dto = TelreLia.Io.Media.InteractiveCaptureUrlBuilder.InteractiveDisplayDto;

namespace TelreLia.Tests.Media;

public sealed class InteractiveCaptureUrlBuilderTests
{
    [Fact]
    public void Build_EncodesIdsAndAddsTheKeyOnlyWhenRequired()
    {
        // Space, slash and ampersand are escaped so each id stays one path segment and the key one
        // query value.
        Assert.Equal("http://127.0.0.1:5000/ia/a%20b/display/x%2Fy?k=k%26y",
            InteractiveCaptureUrlBuilder.Build(5000, "a b", "x/y", "k&y", true));
        Assert.Equal("http://127.0.0.1:5000/ia/a/display/main",
            InteractiveCaptureUrlBuilder.Build(5000, "a", "main", "key", false));
        // Only the scheme, host and port of the base are kept, and an empty key adds no query even
        // though one is required.
        Assert.Equal("https://show.local:8443/ia/a/display/main",
            InteractiveCaptureUrlBuilder.Build("https://show.local:8443/some/path", "a", "main", "", true));
    }

    [Fact]
    public void Build_RejectsBadPortsIdsAndBases()
    {
        // Port 0 is out of range; a whitespace system id and a non-HTTP base are rejected as bad
        // arguments.
        Assert.Throws<ArgumentOutOfRangeException>(() => InteractiveCaptureUrlBuilder.Build(0, "a", "main", null, false));
        Assert.Throws<ArgumentException>(() => InteractiveCaptureUrlBuilder.Build(5000, " ", "main", null, false));
        Assert.Throws<ArgumentException>(() => InteractiveCaptureUrlBuilder.Build("ftp://host", "a", "main", null, false));
    }

    [Fact]
    public void FromDto_PrefersServerUrlThenPathThenBuilds()
    {
        const string origin = "http://127.0.0.1:5000/api";
        Assert.Equal("https://cdn.example/x",
            InteractiveCaptureUrlBuilder.FromDto(origin, new Dto("a", "main", Url: "https://cdn.example/x", Path: "/p")));
        // A relative Url is passed over in favour of Path, which is joined to the origin's root,
        // not under /api.
        Assert.Equal("http://127.0.0.1:5000/custom/p",
            InteractiveCaptureUrlBuilder.FromDto(origin, new Dto("a", "main", Url: "/relative", Path: "custom/p")));
        Assert.Equal("http://127.0.0.1:5000/ia/a/display/main?k=z",
            InteractiveCaptureUrlBuilder.FromDto(origin, new Dto("a", "main", "z", true)));
        // An origin that is not a URL throws even when Path is itself an absolute URL.
        Assert.Throws<ArgumentException>(() =>
            InteractiveCaptureUrlBuilder.FromDto("not a url", new Dto("a", "main", Path: "http://127.0.0.1:1/p")));
    }
}
