namespace TelreLia.Services.Cloud.Data.Model;

/// <summary>
/// Common contract for cloud-host entities: exposes the primary key.
/// </summary>
public interface ICloudEntity
{
    /// <summary>
    /// Id is nullable, so an entity may exist without a key and callers must handle a null Id.
    /// </summary>
    string? Id { get; set; }
}
