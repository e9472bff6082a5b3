/*
 * Detects values starting with the case-sensitive "secret:" prefix. A null value never matches.
 */
using System;

namespace TelreLia.Core.Secrets;

public static class SecretRef
{
    public const string Prefix = "secret:";
    public static bool IsReference(string? value)
        => value is not null && value.StartsWith(Prefix, StringComparison.Ordinal);
}
