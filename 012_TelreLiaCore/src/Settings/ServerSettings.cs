/*
 * Server configuration stored as the single "server" row: console title, OSC port, auth switches,
 * HTTPS listener and cloud link.
 */
using TelreLia.Core.Storage;

namespace TelreLia.Core.Settings;

public class ServerSettings : IHasId
{
    // Singleton row "server".
    public string Id { get; set; } = "server";

    // UI
    public string WebConsoleTitle { get; set; } = "TelreLia";

    // OSC server
    public int OscPort { get; set; } = 9000;

    // Web console + API authentication. New installs default both off.
    public bool WebConsoleRequireAuth { get; set; } = false;
    public bool ApiRequireAuth { get; set; } = false;
    public bool HttpsEnabled { get; set; }
    public int HttpsPort { get; set; } = 7443;
    public string HttpsCertPath { get; set; } = "";
    public string HttpsCertKeyPath { get; set; } = "";
    public string HttpsCertPassword { get; set; } = "";
    public bool CloudEnabled { get; set; }
    public string CloudUrl { get; set; } = "";
    public string CloudServerKey { get; set; } = "";

    /// <summary>
    /// MemberwiseClone makes a shallow copy. Every field is a bool, an int or an immutable string,
    /// so the copy shares nothing that can change.
    /// </summary>
    public ServerSettings Clone() => (ServerSettings)MemberwiseClone();
}
