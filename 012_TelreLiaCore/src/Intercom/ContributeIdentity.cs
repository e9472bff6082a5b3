/*
 * Turns the identity and optional device name sent on an intercom join into a session id, and
 * builds fixed ids for configured media-node and remote-browser slots. Kinds are told apart by
 * three ordinal, case-sensitive prefixes, and the device name is a second route for the two slot
 * kinds. Paths that keep caller text go through Sanitize, which maps disallowed characters to '-'
 * and caps the length.
 */
namespace TelreLia.Core.Intercom;

/// <summary>
/// Maps intercom <c>/join</c> identities to stable publisher slots.
/// Physical mobile app tabs keep <c>mobile-*</c>; contribute slots use <c>medianode-*</c> / <c>rbs-*</c>.
/// </summary>
public static class ContributeIdentity
{
    public const string MobilePrefix = "mobile-";
    public const string MediaNodePrefix = "medianode-";
    public const string MediaNodeDeviceName = "BPMediaNode";
    public const string RemoteBrowserPrefix = "rbs-";
    public const string RemoteBrowserDeviceName = "Remote Browser";

    /// <summary>
    /// Normalize mobile SPA / our own media-node join identities into LiveKit-safe session ids.
    /// </summary>
    public static string Normalize(string identity, string? deviceName = null)
    {
        // An identity that already has one of the three prefixes is kept and only sanitized, so
        // these checks win over the device name: "mobile-x" joined with the media-node device name
        // stays "mobile-x".
        if (HasPrefix(identity, MobilePrefix))
            return Sanitize(identity);
        if (HasPrefix(identity, MediaNodePrefix))
            return Sanitize(identity);
        if (HasPrefix(identity, RemoteBrowserPrefix))
            return Sanitize(identity);
        // With no known prefix, the device name picks the kind and a new random id is issued, so
        // the caller's identity is dropped and each rejoin gets a different id.
        if (IsMediaNodeDevice(deviceName))
            return NewMediaNodeIdentity();
        // Slicing to 20 keeps the 4-character prefix plus 16 of the 32 hex digits; the mobile
        // fallback below keeps 7 + 13.
        if (IsRemoteBrowserDevice(deviceName))
            return (RemoteBrowserPrefix + Guid.NewGuid().ToString("N"))[..20];
        // Other identities get a fresh mobile-prefixed id.
        return (MobilePrefix + Guid.NewGuid().ToString("N"))[..20];
    }

    public static string NewMediaNodeIdentity()
        => MediaNodePrefix + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Stable LiveKit identity for a configured Media Node output slot (survives reconnect).
    /// </summary>
    public static string ForMediaNodeSlot(string nodeId, string slotOutputId)
    {
        // When both inputs parse, the length is fixed at 10 + 12 + 1 + 32 = 55 characters, under
        // Sanitize's 64, so the same node and slot ids always yield the same identity.
        string node12 = GuidHex(nodeId, 12);
        string slot32 = GuidHex(slotOutputId, 32);
        return Sanitize(MediaNodePrefix + node12 + "-" + slot32);
    }

    /// <summary>
    /// Short participant key for session registry / policy.
    /// </summary>
    public static string SessionKey(string identity)
    {
        // Slot-prefixed identities keep up to 64 characters, enough for a full ForMediaNodeSlot
        // id; anything else is cut to 40.
        if (HasPrefix(identity, MediaNodePrefix) || HasPrefix(identity, RemoteBrowserPrefix))
            return Sanitize(identity);
        return Sanitize(identity, 40);
    }

    public static string ForRemoteBrowserSlot(string slotId)
        => RemoteBrowserPrefix + Sanitize(slotId, 40);

    public static bool IsMediaNodeDevice(string? deviceName)
        => string.Equals(deviceName?.Trim(), MediaNodeDeviceName, StringComparison.OrdinalIgnoreCase);

    public static bool IsRemoteBrowserDevice(string? deviceName)
        => string.Equals(deviceName?.Trim(), RemoteBrowserDeviceName, StringComparison.OrdinalIgnoreCase);

    private static string GuidHex(string value, int take)
    {
        if (Guid.TryParse(value.Trim(), out Guid g))
        {
            string s = g.ToString("N");
            return s.Length <= take ? s : s[..take];
        }
        // Otherwise the string's hex digits are gathered in order and there must be at least take
        // of them: "node-ABCDEF123456" gives "deABCDEF123456", and take 12 returns "deabcdef1234";
        // fewer digits throw.
        string hex = new string(value.Where(char.IsAsciiHexDigit).ToArray());
        if (hex.Length >= take)
            return hex[..take].ToLowerInvariant();
        throw new ArgumentException("MediaNode slot/node id must be a GUID.", nameof(value));
    }

    public static bool IsMobile(string? identity)
        => HasPrefix(identity, MobilePrefix);

    public static bool IsMediaNode(string? identity, string? deviceName = null)
        => HasPrefix(identity, MediaNodePrefix) || IsMediaNodeDevice(deviceName);

    public static bool IsRemoteBrowser(string? identity, string? deviceName = null)
        => HasPrefix(identity, RemoteBrowserPrefix) || IsRemoteBrowserDevice(deviceName);

    public static bool IsStableSlot(string? identity, string? deviceName = null)
        => IsMediaNode(identity, deviceName) || IsRemoteBrowser(identity, deviceName);

    public static bool HasPrefix(string? identity, string prefix)
        => !string.IsNullOrWhiteSpace(identity)
           && identity.StartsWith(prefix, StringComparison.Ordinal);

    public static string Sanitize(string identity, int maxLength = 64)
    {
        // char.IsLetterOrDigit also accepts non-ASCII letters and digits; spaces, dots and colons
        // become '-', so "a b.c" becomes "a-b-c".
        string safe = new string(identity.Select(c =>
            char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '-').ToArray());
        if (safe.Length == 0)
            return "id";
        return safe.Length <= maxLength ? safe : safe[..maxLength];
    }
}
