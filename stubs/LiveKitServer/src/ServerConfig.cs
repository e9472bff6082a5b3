// Stand-in for the livekit-server program (the binary can't be had): reads the livekit.yaml it is started with.
namespace LiveKitServer;

/// <summary>The parts of livekit.yaml the stand-in uses: the HTTP port, the bind addresses and the API keys.</summary>
internal sealed class ServerConfig
{
    public int Port { get; private set; } = 7880;

    public List<string> BindAddresses { get; } = new();

    /// <summary>API key to secret, from the <c>keys:</c> block.</summary>
    public Dictionary<string, string> Keys { get; } = new(StringComparer.Ordinal);

    /// <summary>Reads the top-level <c>port</c>, the <c>bind_addresses</c> list and the <c>keys</c> map of a livekit.yaml.</summary>
    public static ServerConfig Parse(string yaml)
    {
        var config = new ServerConfig();
        string? section = null;
        foreach (var raw in yaml.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            var hash = line.IndexOf(" #", StringComparison.Ordinal);
            if (hash >= 0) line = line[..hash];
            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith('#')) continue;

            if (!char.IsWhiteSpace(line[0]))
            {
                var (key, value) = SplitPair(line);
                section = value.Length == 0 ? key : null;
                if (key == "port")
                    config.Port = int.Parse(value);
                continue;
            }

            var item = line.Trim();
            if (section == "bind_addresses" && item.StartsWith('-'))
                config.BindAddresses.Add(Unquote(item[1..].Trim()));
            else if (section == "keys")
            {
                var (apiKey, secret) = SplitPair(item);
                if (apiKey.Length > 0) config.Keys[apiKey] = secret;
            }
        }
        if (config.Keys.Count == 0)
            throw new FormatException("livekit.yaml has no keys");
        return config;
    }

    private static (string Key, string Value) SplitPair(string line)
    {
        var colon = line.IndexOf(':');
        return colon < 0
            ? (line.Trim(), "")
            : (Unquote(line[..colon].Trim()), Unquote(line[(colon + 1)..].Trim()));
    }

    private static string Unquote(string value) =>
        value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[^1] == value[0] ? value[1..^1] : value;
}
