namespace Alrorex.GameData;

/// <summary>
/// One decoded row of a town-path script, with the geometry and timing the script supplies.
/// </summary>
public sealed record TownStep(
    TownStepKind Kind,
    int Line,
    float X = 0, float Y = 0, float Z = 0,
    int WaitMs = 0,
    string? Role = null,
    string Raw = "",
    ScriptLine? Script = null);
