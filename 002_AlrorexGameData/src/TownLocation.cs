namespace Alrorex.GameData;

/// <summary>
/// A position on a town script: the script, the index of the step and the distance to it.
/// </summary>
public sealed record TownLocation(
    TownScript Script,
    int StepIndex,
    double Distance);
