namespace TelreLia.Io.Storage;

/// <summary>A registered network storage endpoint: where its files are reachable locally, and the share behind it.</summary>
public sealed record NetworkStorageInfo(string EndpointId, string Name, string LocalRoot, SmbShareUri? Share);
