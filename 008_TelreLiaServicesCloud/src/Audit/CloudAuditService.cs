using TelreLia.Services.Cloud.Data.Model;
using TelreLia.Services.Cloud.Data.Providers;
using Microsoft.Extensions.Logging;

namespace TelreLia.Services.Cloud.Audit;

/// <summary>
/// Central audit sink for cloud-gateway surfaces. Each surface passes its own entry; this service
/// fills generic bookkeeping (id/timestamps/retention).
/// </summary>
public sealed class CloudAuditService
{
    private readonly CloudAuditLogDataProvider _logs;
    private readonly ILogger<CloudAuditService> _logger;

    public CloudAuditService(CloudAuditLogDataProvider logs, ILogger<CloudAuditService> logger)
    {
        _logs = logs;
        _logger = logger;
    }

    /// <summary>
    /// Record an audit event. Never throws: failures are logged so the caller's response path is
    /// not broken by a secondary logging error.
    /// </summary>
    public async Task WriteAsync(CloudAuditLog entry, CancellationToken ct = default)
    {
        try
        {
            // Fields the caller already set are kept, and only empty ones are filled. ExpiresAt is
            // derived from CreatedAt, so CreatedAt must be filled first.
            if (string.IsNullOrWhiteSpace(entry.Id)) entry.Id = Guid.NewGuid().ToString("N");
            if (entry.CreatedAt == default) entry.CreatedAt = DateTimeOffset.UtcNow;
            if (entry.ExpiresAt == default) entry.ExpiresAt = entry.CreatedAt.Add(CloudAuditLogDataProvider.Retention);
            await _logs.InsertAsync(entry, ct);
        }
        catch (Exception ex)
        {
            // Cancellation is swallowed here too, so WriteAsync never faults the caller.
            _logger.LogWarning(ex, "Failed to write cloud audit log (Kind={Kind})", entry.Kind);
        }
    }
}
