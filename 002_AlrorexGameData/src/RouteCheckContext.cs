namespace Alrorex.GameData;

/// <summary>
/// Values a route check can test: the character, the server, the current
/// position and region, and the step index the check runs from.
/// </summary>
public sealed record RouteCheckContext
{
    public string Character { get; init; } = string.Empty;

    public string Server { get; init; } = string.Empty;

    public float? X { get; init; }

    public float? Y { get; init; }

    public int? Region { get; init; }

    /// <summary>
    /// Step index the check starts from. It stays zero when not set, which is the first step.
    /// </summary>
    public int FromIndex { get; init; }
}
