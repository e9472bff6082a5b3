namespace TelreLia.Core.Secrets;

public interface ISecretStore
{
    // existingRef, if given, rekeys the stored value under the same id (keeping all
    // existing references to it valid, e.g. AiEndpoint.ApiKeyRef) instead of allocating
    // a fresh one; otherwise a new opaque CE-scoped reference (a UUID) is returned.
    string Store(string plaintext, string? existingRef = null);

    // Returns the plaintext for a CE-scoped reference, a legacy:base64 reference read by
    // older readers, or the input unchanged for any other string (a bare inline value
    // that predates this feature), so callers can resolve an option value uniformly
    // without guessing which form it's in.
    string Resolve(string value);

    // References are independent of any one Module currently publishing them (plugin
    // unload/reregistration must not invalidate a still-valid value's consumers), so
    // deletion is explicit and idempotent - nothing in this interface auto-removes a
    // reference just because some Module unregistered.
    void Delete(string reference);
}
