/*
 * Holds the string values that deck documents use for action kinds, control events, control types,
 * navigation targets and feedback rules. As const fields they are inlined into any assembly that
 * reads them.
 */
namespace TelreLia.Core.Decks;

public static class DeckActionKinds
{
    public const string Command = "command";
    public const string Script = "script";
    public const string Navigate = "navigate";
}

public static class DeckControlEvents
{
    public const string Down = "down";
    public const string Up = "up";
    public const string LongPress = "longPress";
    public const string Press = "press";
    public const string RotateCw = "rotateCw";
    public const string RotateCcw = "rotateCcw";
}

public static class DeckControlTypes
{
    public const string Button = "button";
    public const string Rotary = "rotary";
}

public static class DeckNavigateKinds
{
    public const string Page = "page";
    public const string Next = "next";
    public const string Prev = "prev";
    public const string Back = "back";
    public const string PluginPage = "pluginPage";
}

public static class FeedbackOperators
{
    /// <summary>
    /// The C# names differ from the stored strings, so EqualTo is the string "equals"; match on the
    /// value, not the name.
    /// </summary>
    public const string EqualTo = "equals";
    public const string NotEqualTo = "notEquals";
    public const string GreaterThan = "greaterThan";
    public const string LessThan = "lessThan";
    public const string Truthy = "truthy";
}

public static class FeedbackSourceKinds
{
    /// <summary>
    /// A feedback rule reads either a resource's state or a plugin variable.
    /// </summary>
    public const string ResourceState = "resourceState";
    public const string PluginVariable = "pluginVariable";
}
