namespace TelreLia.Services.Cloud.Data.Attributes;

/// <summary>
/// Names the stored collection of a cloud entity and how its Id is chosen.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class CloudCollectionAttribute : Attribute
{
    public CloudCollectionAttribute(string name)
    {
        Name = name;
    }

    /// <summary>The collection name, e.g. "IntercomInvites".</summary>
    public string Name { get; }

    /// <summary>How the entity's Id is chosen; a generated guid unless set.</summary>
    public CloudIdNaming IdNaming { get; set; } = CloudIdNaming.Guid;
}
