/*
 * Exercises AesSecretStore against a real temporary folder: stored values come back as "secret:"
 * references, the plaintext never appears in secrets.json, and a fresh instance over the same
 * folder reads what an earlier one wrote. Each test gets its own directory from the field
 * initializer, and Dispose deletes it, so no store state carries over between tests. The second
 * test edits the files directly, so it relies on secrets.json being a flat JSON object of id to
 * Base64 string and on master.key holding Base64 text.
 */
using System.Text.Json;
using TelreLia.Io;

namespace TelreLia.Tests.Io;

public sealed class IoSecretStoreTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each fact, so each one writes its secrets.json and master.key
    /// into a fresh directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("telrelia-secrets-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Secrets_are_sealed_on_disk_survive_a_restart_keep_their_reference_on_update_and_can_be_deleted()
    {
        var store = new AesSecretStore(_dir);
        var reference = store.Store("hunter2-password");

        Assert.StartsWith("secret:", reference);
        Assert.DoesNotContain("hunter2", File.ReadAllText(Path.Combine(_dir, "secrets.json")));
        // The owner-only file mode check is skipped on Windows, where File.GetUnixFileMode is not
        // supported.
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(_dir, "master.key")));

        var restarted = new AesSecretStore(_dir);
        Assert.Equal("hunter2-password", restarted.Resolve(reference));
        // Passing an existing reference to Store overwrites that entry and returns the same
        // reference instead of minting a new id; the next assertion opens yet another instance to
        // show the new value reached disk.
        Assert.Equal(reference, restarted.Store("rotated", reference));
        Assert.Equal("rotated", new AesSecretStore(_dir).Resolve(reference));
        // A value without the "secret:" prefix comes back unchanged, so callers can pass inline
        // values and references through the same Resolve.
        Assert.Equal("plain inline value", restarted.Resolve("plain inline value"));

        restarted.Delete(reference);
        Assert.Null(new AesSecretStore(_dir).Resolve(reference));
    }

    [Fact]
    public void Tampered_entries_and_a_replaced_key_resolve_to_null()
    {
        var store = new AesSecretStore(_dir);
        var first = store.Store("one");
        var second = store.Store("two");
        var path = Path.Combine(_dir, "secrets.json");
        var entries = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))!;
        // The JSON key is the reference without its "secret:" prefix, and the stored value is
        // Base64 of the sealed bytes.
        var blob = Convert.FromBase64String(entries[first["secret:".Length..]]);
        // Flipping one bit of the last byte must make only this entry fail to open; the untouched
        // second entry still resolves.
        blob[^1] ^= 0x01;
        entries[first["secret:".Length..]] = Convert.ToBase64String(blob);
        File.WriteAllText(path, JsonSerializer.Serialize(entries));

        var reopened = new AesSecretStore(_dir);
        Assert.Null(reopened.Resolve(first));
        Assert.Equal("two", reopened.Resolve(second));

        // Replacing master.key with a different 32-byte key makes every entry unreadable, and
        // Resolve reports that as null rather than throwing.
        File.WriteAllText(Path.Combine(_dir, "master.key"), Convert.ToBase64String(new byte[32]));
        Assert.Null(new AesSecretStore(_dir).Resolve(second));
    }
}
