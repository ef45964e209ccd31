namespace Alrorex.Engine.Game;

/// <summary>Görünen bir varlığın türü; ayrıştırıcı görünme paketinden belirler.</summary>
public enum EntityKind
{
    Player,
    Monster,
    Npc,
    Cos,
    Structure,
    Item,
    Portal,
    SpellArea,
}
