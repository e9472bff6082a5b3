/*
 * Lists the three video test patterns, with ColorBars as the default value.
 */
namespace TelreLia.Core.Media.TestPatterns;

public enum VideoTestPatternKind
{
    ColorBars,
    FrameCounter,
    IdentityBars,
}
