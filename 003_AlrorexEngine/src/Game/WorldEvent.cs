namespace Alrorex.Engine.Game;

public enum WorldEventKind
{
    EntityAppeared,
    EntityDepartedScreen,
    EntityDied,
    HpChanged,
    RespawnPointSet,
    ChatReceived,
    GuildAssociationChanged,
    RelationshipChanged,
    StateChanged,
    OpponentChanged,
    EntityWandered,
    GuildMemberChanged,
    EquipmentChanged,
    ProtectedChanged,
    PartyFormed,
    PartyDisbanded,
    Affinity,
    SkillGroupReuse,
    MasteryChanged,
    CosChanged,
    MovesetChanged,
    BadEffectsChanged,
    CashChanged,
    ArsenalChanged,
    PartyLeaderChanged,
    PartyChanged,
    PartyInfoChanged,
    CharacterManagementChanged,
    ChannelChanged,
    ZoneChanged,
}

/// <summary>
/// UniqueId and Data default to null, so an event needs only a kind and text; records compare by
/// value, including Data through its own Equals.
/// </summary>
public sealed record WorldEvent(
    WorldEventKind Kind,
    string Text,
    uint? UniqueId = null,
    object Data = null);
