namespace TelreLia.Core.Audio;

/// <summary>A cloud audio provider refused or failed a request; StatusCode is the HTTP status when there was one.</summary>
public class CloudSfxProviderException : Exception
{
    public int? StatusCode { get; }

    public CloudSfxProviderException(string message, int? statusCode = null) : base(message)
    {
        StatusCode = statusCode;
    }
}
