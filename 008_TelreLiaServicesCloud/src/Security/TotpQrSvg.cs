using Net.Codecrete.QrCodeGenerator;

namespace TelreLia.Services.Cloud.Security;

/// <summary>
/// Renders an <c>otpauth://</c> provisioning URI as an SVG QR code.
/// </summary>
public static class TotpQrSvg
{
    /// <summary>
    /// Medium error correction with a 2-module quiet border.
    /// </summary>
    public static string FromOtpAuthUrl(string otpauthUrl) =>
        QrCode.EncodeText(otpauthUrl, QrCode.Ecc.Medium).ToSvgString(2);
}
