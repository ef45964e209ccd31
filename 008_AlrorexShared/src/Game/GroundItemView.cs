using System.Text.Json.Serialization;

namespace Alrorex.Shared.Game;

/// <summary>바닥에 떨어진 아이템</summary>
public sealed record GroundItemView(
    [property: JsonPropertyName("u")] uint UniqueId,
    [property: JsonPropertyName("r")] uint RefId,
    [property: JsonPropertyName("x")] float X,
    [property: JsonPropertyName("y")] float Y,
    [property: JsonPropertyName("o"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] uint? OwnerJid,
    [property: JsonPropertyName("n"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] byte Rarity = 0
);
