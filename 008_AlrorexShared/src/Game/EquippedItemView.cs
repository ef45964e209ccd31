using System.Text.Json.Serialization;

namespace Alrorex.Shared.Game;

/// <summary>
///     A player's equipped item as rendered on their unit info object.
///     <para>
///         Uses short JSON keys and skips default values to keep the unit-info
///         payload small.
///     </para>
/// </summary>
public sealed record EquippedItemView(
    [property: JsonPropertyName("id")] uint ItemId,
    [property: JsonPropertyName("p"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] byte Plus,
    [property: JsonPropertyName("a"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Avatar,
    [property: JsonPropertyName("o"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int Order,
    [property: JsonPropertyName("k"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Known,
    [property: JsonPropertyName("n")] string Name,
    [property: JsonPropertyName("c")] string Code,
    [property: JsonPropertyName("i")] string Icon,
    [property: JsonPropertyName("t1"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] byte T1,
    [property: JsonPropertyName("t2"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] byte T2,
    [property: JsonPropertyName("t3"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] byte T3,
    [property: JsonPropertyName("t4"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] byte T4,
    [property: JsonPropertyName("d"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int Degree,
    [property: JsonPropertyName("r"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int ReqLevel,
    [property: JsonPropertyName("s"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Rare);
