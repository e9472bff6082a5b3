/*
 * Drives SmbUserspaceMirror.SyncAsync against the shared smbd fixture and compares the returned
 * counts and the local folder after each pass. Remote changes are made by writing or deleting
 * files directly in the fixture's share folder on disk, so the server sees them without any SMB
 * upload. Each test instance uses its own random subfolder of the share and its own temp
 * directory, which keeps the tests apart even though every class in the collection talks to one
 * server.
 */
using TelreLia.Io.Storage;

namespace TelreLia.Tests.Io;

[Collection(SambaShareCollection.Name)]
public sealed class IoSmbMirrorTests : IDisposable
{
    private readonly SambaShare _samba;
    /// <summary>
    /// Eight hex characters of a new GUID name this test's subfolder inside the share.
    /// </summary>
    private readonly string _folder = "mirror-" + Guid.NewGuid().ToString("N")[..8];
    private readonly string _local = Directory.CreateTempSubdirectory("telrelia-mirror-").FullName;

    public IoSmbMirrorTests(SambaShare samba) => _samba = samba;

    public void Dispose() => Directory.Delete(_local, recursive: true);

    /// <summary>
    /// Builds the address of this test's subfolder; a given password replaces the fixture's real
    /// one so a refused login can be forced.
    /// </summary>
    private SmbShareUri Share(string? password = null) => new()
    {
        Host = "127.0.0.1",
        Share = SambaShare.ShareName,
        Path = _folder,
        Username = _samba.Username,
        Password = password ?? _samba.Password,
    };

    [Fact]
    public async Task Mirror_copies_the_share_then_fetches_changes_and_prunes_what_went_away()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        _samba.WriteFile($"{_folder}/intro.txt", "intro");
        _samba.WriteFile($"{_folder}/act1/cue.txt", "cue one");

        var first = await SmbUserspaceMirror.SyncAsync(Share(), _local, ct: cts.Token);
        // On the first pass both remote files are missing locally, so both download and nothing is
        // pruned.
        Assert.Equal((2, 2, 0), (first.RemoteFiles, first.Downloaded, first.Pruned));
        Assert.Equal("cue one", File.ReadAllText(Path.Combine(_local, "act1", "cue.txt")));

        var unchanged = await SmbUserspaceMirror.SyncAsync(Share(), _local, ct: cts.Token);
        // With nothing changed on the share, another pass downloads nothing.
        Assert.Equal(0, unchanged.Downloaded);

        _samba.WriteFile($"{_folder}/act1/cue.txt", "cue one, revised");
        File.Delete(Path.Combine(_samba.ShareRoot, _folder, "intro.txt"));
        // A file that exists only locally counts as gone too, since the mirror follows the share
        // and not the local folder.
        File.WriteAllText(Path.Combine(_local, "stray.txt"), "local only");

        var second = await SmbUserspaceMirror.SyncAsync(Share(), _local, ct: cts.Token);
        // One remote file remains and downloads again because its content changed; the pruned
        // count of 2 covers the deleted intro.txt and the local-only stray.txt.
        Assert.Equal((1, 1, 2), (second.RemoteFiles, second.Downloaded, second.Pruned));
        Assert.Equal("cue one, revised", File.ReadAllText(Path.Combine(_local, "act1", "cue.txt")));
        Assert.False(File.Exists(Path.Combine(_local, "intro.txt")));
        Assert.False(File.Exists(Path.Combine(_local, "stray.txt")));
    }

    [Fact]
    public async Task A_refused_login_throws_and_leaves_the_local_copy_alone()
    {
        _samba.WriteFile($"{_folder}/intro.txt", "intro");
        var kept = Path.Combine(_local, "kept.txt");
        File.WriteAllText(kept, "local");

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => SmbUserspaceMirror.SyncAsync(Share(password: "wrong"), _local));
        Assert.Contains("login", ex.Message, StringComparison.OrdinalIgnoreCase);
        // The local-only file still existing shows that a failed login prunes nothing.
        Assert.True(File.Exists(kept));
    }
}
