using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TelreLia.Core.Settings;
using TelreLia.Core.Storage;

namespace TelreLia.Services.Cloud.Client;

/// <summary>
/// The cloud-client options as they stand now: the "Cloud" configuration section, overridden by
/// the server settings row ("server") where that row switches the cloud on or holds a server key.
/// </summary>
public sealed class OnPremCloudOptionsSource : IOnPremCloudOptionsSource
{
    private readonly IRepository<ServerSettings> _settings;
    private readonly IConfiguration _configuration;
    private readonly ILogger<OnPremCloudOptionsSource> _logger;

    public OnPremCloudOptionsSource(
        IRepository<ServerSettings> settings,
        IConfiguration configuration,
        ILogger<OnPremCloudOptionsSource> logger)
    {
        _settings = settings;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Built on each read, so a saved settings row or a configuration reload takes effect at the
    /// next read. The URL is <see cref="CloudDefaults.Url"/> unless the environment allows an
    /// override (Cloud:Url first, then the row's CloudUrl).
    /// </summary>
    public OnPremCloudOptions Current
    {
        get
        {
            var section = _configuration.GetSection(OnPremCloudOptions.SectionName);
            var options = new OnPremCloudOptions();
            section.Bind(options);

            ServerSettings? row = null;
            try
            {
                row = _settings.GetAsync("server").GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Server settings could not be read; cloud options come from configuration only");
            }

            if (row is not null)
            {
                if (row.CloudEnabled)
                {
                    options.Enabled = true;
                }
                if (!string.IsNullOrWhiteSpace(row.CloudServerKey))
                {
                    options.ServerKey = row.CloudServerKey;
                }
            }

            options.Url = CloudDefaults.ResolveUrl(
                section["Url"] ?? row?.CloudUrl,
                CloudDefaults.AllowsUrlOverride(_configuration["environment"]));
            return options;
        }
    }
}
