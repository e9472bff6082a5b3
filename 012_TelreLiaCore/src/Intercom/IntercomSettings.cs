using TelreLia.Core.Storage;
using System.ComponentModel.DataAnnotations;

namespace TelreLia.Core.Intercom;

public class IntercomSettings : IHasId
{
    public string Id { get; set; } = "intercom";
    public bool Enabled { get; set; } = true;
    public int LiveKitPort { get; set; } = 7880;
    /// <summary>UDP range in livekit.yaml; must be passed to server so mobile ICE is not firewall-blocked.</summary>
    public int RtcPortStart { get; set; } = 50000;
    public int RtcPortEnd { get; set; } = 50100;
    public string ExternalHost { get; set; } = "";
    public int TokenTtlHours { get; set; } = 6;

    /// <summary>
    /// Shallow copy; every member is a value type or string, so the copy shares no mutable state.
    /// </summary>
    public IntercomSettings Clone() => (IntercomSettings)MemberwiseClone();
}
