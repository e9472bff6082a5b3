namespace TelreLia.Core.Decks;

/// <summary>Facts for one rotary strip panel (~86x22 px on Loupedeck plot); core paints the pixels from state.</summary>
public sealed record EncoderLcdPanel(
    string Label,
    bool Active,
    float? Value01,
    float? Peak01,
    string ValueText,
    string? Kind);
