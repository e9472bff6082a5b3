namespace TelreLia.Services.Cloud.Data.Attributes;

/// <summary>
/// How a cloud entity's Id is chosen.
/// </summary>
public enum CloudIdNaming
{
    /// <summary>A new guid ("N" format) is generated for each entity.</summary>
    Guid,

    /// <summary>The caller sets the Id.</summary>
    Custom
}
