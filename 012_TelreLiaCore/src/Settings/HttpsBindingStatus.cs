namespace TelreLia.Core.Settings;

// Outcome of evaluating the HTTPS listener configuration: whether the HTTPS endpoint is
// active, on which port, why not, and where the cert came from. Pure data carrier.
public sealed record HttpsBindingStatus(bool Active, int Port, string CertSource, string Error);
