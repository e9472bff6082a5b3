namespace TelreLia.Api;

/// <summary>One source a switchable frame can show.</summary>
public class SwitchableFrameSource
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
}
