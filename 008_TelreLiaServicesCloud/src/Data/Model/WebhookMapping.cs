using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson.Serialization.Options;

namespace TelreLia.Services.Cloud.Data.Model;

public sealed class WebhookMapping : ICloudEntity
{
    /// <summary>
    /// The public id is the document key, so each public webhook URL maps to at most one mapping.
    /// </summary>
    [BsonId]
    [BsonRepresentation(BsonType.String)]
    public string PublicId { get; set; } = "";

    /// <summary>The public id under the name the data providers key entities by.</summary>
    public string? Id { get => PublicId; set => PublicId = value ?? ""; }

    /// <summary>Lookups by public id skip a disabled mapping.</summary>
    public bool Enabled { get; set; } = true;

    public string ServerKeyId { get; set; } = "";

    public string ScriptSlug { get; set; } = "";

    /// <summary>Preferred (rename-safe) target. Empty on mappings created before the change.</summary>
    public string ScriptId { get; set; } = "";

    /// <summary>
    /// Not checked in the delivery path; ingress is gated only by AllowedCidrs and RequiredHeaders.
    /// </summary>
    public string RequiredSecret { get; set; } = "";

    /// <summary>Optional CIDR allow list; empty allows any source IP.</summary>
    public List<string> AllowedCidrs { get; set; } = new();

    /// <summary>Optional header name → expected value checks (e.g. basic subscription key).</summary>
    public Dictionary<string, string> RequiredHeaders { get; set; } = new();

    /// <summary>
    /// Defaults to construction time, so documents read without this field get the load time.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}
