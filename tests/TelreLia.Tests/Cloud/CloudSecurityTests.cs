/*
 * Checks the cloud secret helpers against fixed inputs: TOTP codes against known values and a
 * one-step skew window, the otpauth URL and its QR rendering as SVG, peppered hashing, reversible
 * protection of stored secrets, and local password hashes. Each assertion pins a property callers
 * rely on, such as repeatable output under one pepper and refusal under another.
 */
using System.Text;
using System.Xml.Linq;
using Microsoft.Extensions.Options;
using TelreLia.Services.Cloud.Data;
using TelreLia.Services.Cloud.Security;

namespace TelreLia.Tests.Cloud;

public sealed class CloudSecurityTests
{
    private static IOptions<CloudSecurityOptions> Pepper(string pepper) => Options.Create(new CloudSecurityOptions { HashPepper = pepper });

    [Fact]
    public void Totp_MatchesRfc6238AndAllowsOneStepOfSkew()
    {
        // RFC 6238 SHA-1 seed "12345678901234567890"; its 8-digit value at T=59 is 94287082.
        var secret = TotpAuthenticator.Base32Encode(Encoding.ASCII.GetBytes("12345678901234567890"));
        Assert.Equal("GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ", secret);
        var at = DateTimeOffset.FromUnixTimeSeconds(59);
        // The six-digit code is the eight-digit value cut to its last six digits: 94287082 mod
        // 10^6 = 287082.
        Assert.Equal("287082", TotpAuthenticator.GenerateCode(secret, at));
        Assert.Equal("081804", TotpAuthenticator.GenerateCode(secret, DateTimeOffset.FromUnixTimeSeconds(1111111109)));

        // T=59 falls in step 1 and T=89 in step 2, so a code from the previous step is still
        // accepted. The lower-case secret and the space inside the code are tolerated too.
        Assert.True(TotpAuthenticator.Verify(secret.ToLowerInvariant(), "287 082", at.AddSeconds(30)));
        // T=120 falls in step 4, three steps from step 1 and outside the window.
        Assert.False(TotpAuthenticator.Verify(secret, "287082", at.AddSeconds(61)));
        Assert.False(TotpAuthenticator.Verify("not base32!", "287082", at));

        var fresh = TotpAuthenticator.GenerateSecret();
        Assert.True(TotpAuthenticator.Verify(fresh, TotpAuthenticator.GenerateCode(fresh)));
    }

    [Fact]
    public void TotpQrSvg_DrawsTheProvisioningUriAsAnSvgSymbol()
    {
        var url = TotpAuthenticator.BuildOtpAuthUrl("ann@example.com", "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ");
        Assert.StartsWith("otpauth://totp/DaldeTec%3Aann%40example.com?secret=GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ&issuer=DaldeTec", url);

        var svg = XDocument.Parse(TotpQrSvg.FromOtpAuthUrl(url)).Root!;
        Assert.Equal("svg", svg.Name.LocalName);
        // A QR symbol is 17 + 4v modules wide, plus the 2-module border on each side.
        var side = int.Parse(svg.Attribute("viewBox")!.Value.Split(' ')[2]);
        // Version 1 gives 21 + 4 = 25 and version 40 gives 177 + 4 = 181, so any valid symbol
        // lands in this range with a remainder of zero.
        Assert.Equal(0, (side - 4 - 17) % 4);
        Assert.InRange(side, 25, 181);
        var path = svg.Elements().Single(e => e.Name.LocalName == "path").Attribute("d")!.Value;
        // The first dark module is the top-left corner of a finder pattern, two modules in because
        // of the border.
        Assert.StartsWith("M2,2h1v1h-1z", path);
    }

    [Fact]
    public void Secrets_HashProtectAndVerify()
    {
        var hasher = new SecretHasher(Pepper("p1"));
        Assert.Equal(hasher.Hash("token"), new SecretHasher(Pepper("p1")).Hash("token"));
        Assert.NotEqual(hasher.Hash("token"), new SecretHasher(Pepper("p2")).Hash("token"));
        // 48 lower-case hex digits, 24 bytes' worth, follow the prefix.
        Assert.Matches("^bpsk_[0-9a-f]{48}$", hasher.CreateServerKeyPlaintext());

        var protector = new SecretProtector(Pepper("p1"));
        var sealedValue = protector.Protect("livekit-api-secret");
        Assert.Equal("livekit-api-secret", protector.Unprotect(sealedValue));
        Assert.False(new SecretProtector(Pepper("p2")).TryUnprotect(sealedValue, out _));
        // This changes the second-to-last character: A becomes B and anything else becomes A, so
        // the value always differs and the tamper has to be detected.
        Assert.False(protector.TryUnprotect(sealedValue[..^2] + (sealedValue[^2] == 'A' ? "B" : "A") + sealedValue[^1], out _));
        // A malformed value is refused through the Try form rather than throwing.
        Assert.False(protector.TryUnprotect("v2.a.b.c", out _));

        var stored = LocalPasswordHasher.Hash("correct horse");
        Assert.True(LocalPasswordHasher.Verify("correct horse", stored));
        Assert.False(LocalPasswordHasher.Verify("Correct horse", stored));
        // A stored value outside the hasher's own format is rejected even when it contains the
        // right password.
        Assert.False(LocalPasswordHasher.Verify("correct horse", "plain:correct horse"));
    }
}
