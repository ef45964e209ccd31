namespace Alrorex.Shared.Bot;

/// <summary>Bot çalışma zamanına giden komutlar.</summary>
public enum BotAction
{
    Start,
    Stop,
    UpdateSettings,
    ReturnTown,
    RunTown,
    Follow
}

/// <summary>Motorun sağladığı yetenekler; her bot modülü gerektirdiklerini <see cref="BotSettings.EnabledModules"/> ile bildirir.</summary>
[Flags]
public enum EngineCapability
{
    None = 0,
    Vitals = 1 << 0,
    Inventory = 1 << 1,
    UseItem = 1 << 2,
    Position = 1 << 3,
    LifeState = 1 << 4,
    Npc = 1 << 5,
    Spawns = 1 << 6,
    Skills = 1 << 7,
    Party = 1 << 8,
    All = Vitals | Inventory | UseItem | Position | LifeState | Npc | Spawns | Skills | Party
}

public enum ConditionSubject
{
    InTown,
    InTrainingArea,
    BotRunning,
    Dead,
    HpPercent,
    MpPercent,
    Level,
    InventoryFree,
    Gold,
    ItemCount,
    BotElapsedSeconds,
    InGameSeconds,
    PartyMembers,
    NearbyPlayers,
    NearbyMonsters,
    PetSummoned,
    PetHpPercent,
    PetHgpPercent,
    PartyMinHpPercent,
    DistanceToPoint,
    Region,
    TimeOfDay,
    BuffActive,
    InCombat,
    Pk,
    Repaired,
    WarMode,
    Delevel,
    IsAdminOnline,
    IsOnline
}

public enum CompareOp
{
    Eq,
    Ne,
    Gt,
    Ge,
    Lt,
    Le
}

public enum ConditionActionKind
{
    Notify,
    StartBot,
    StopBot,
    ReturnToTown,
    UseItem,
    ChatParty,
    ChatGeneral,
    ChatWhisper,
    Command,
    Wait,
    SwitchProfile
}

/// <summary>Koşul kuralının geçerli olduğu bot kipleri.</summary>
[Flags]
public enum ConditionBotModes
{
    None = 0,
    Running = 1 << 0,
    Stopped = 1 << 1,
    TownLoop = 1 << 2,
    Trace = 1 << 3,
    All = Running | Stopped | TownLoop | Trace
}

public enum LogFilterCategory
{
    ExpSp,
    Gold,
    Walk,
    SkillUp,
    ReturnReason,
    Technical
}

public enum LureCenterMode
{
    Training,
    Custom
}

public enum LurePriority
{
    NearestCenter,
    ClosestToCharacter,
    FarthestFromCenter,
    ListOrder
}

public enum MonsterRuleKind
{
    Monster,
    Rarity
}

/// <summary>Sıra <see cref="MonsterPreferenceText.Labels"/> ile aynıdır.</summary>
public enum MonsterPreference
{
    Normal,
    Ignore,
    Avoid,
    Prefer
}

public enum AcceptPolicy
{
    None,
    All,
    ListOnly
}

public enum InvitePolicy
{
    None,
    All,
    ListOnly
}

/// <summary>Lider listesi kuralının geçerli olduğu yer: her yerde, kasılma alanında ya da dışında.</summary>
public enum PartyLeaderMode
{
    Both,
    TrainingArea,
    OutsideTrainingArea
}

public enum PartyBuffNearbyMode
{
    WhileAnyPresent
}

public enum PartyMatchingOp
{
    List,
    Post,
    Delete,
    Join,
    AcceptRequest,
    RejectRequest
}

/// <summary>Parti eşleştirme ilanının amacı (oyundaki sıra).</summary>
public enum PartyPurpose : byte
{
    Level,
    TrainingRucksack,
    JobQuest,
    MonsterHunt
}

public enum UnionPartyType : byte
{
    ExpFreeItemShared
}

public enum SoundEvent
{
    Death,
    PetDeath,
    Whisper,
    Gm,
    Unique,
    UniquePass,
    Titan,
    RareItem,
    ReturnScroll,
    PlayerAttack,
    ItemOnGround,
    Avci,
    Hirsiz
}

public enum KeyAction
{
    StartBot,
    StopBot,
    StartTrace,
    StopTrace,
    CopyCoordinates,
    LastingEnabled,
    LastingDisabled
}

public enum StallCommandKind
{
    Open,
    Close,
    Pause,
    SetTitle,
    AddItem,
    UpdateItem,
    RemoveItem
}

public enum TaxiEditKind
{
    Add,
    Remove,
    Pay
}

public enum TradeCommandKind
{
    Request,
    AcceptRequest,
    DeclineRequest,
    Cancel,
    AddItem,
    RemoveItem,
    SetGold,
    Lock,
    Approve
}

/// <summary>NPC'de ışınlanma ya da dönüş noktasını o NPC'ye ayarlama.</summary>
public enum TeleportCommandKind
{
    Teleport,
    DesignateRecall
}

/// <summary>Alışverişte hedef adet: stoğu hedefe tamamla ya da her turda hedef kadar al.</summary>
public enum BuyMode
{
    TopUp,
    PerVisit
}

public enum RepairMode
{
    Off,
    WeaponsOrShield,
    All
}

public enum ChineseBuild
{
    Auto,
    PureStr,
    PureMentality
}

/// <summary>Değerleri <c>ImbueElement</c> ile aynıdır; iki tür arasında dönüştürülür.</summary>
public enum ForceElement
{
    None = 0,
    Cold = 1,
    Lightning = 2,
    Fire = 3
}

public enum PickPetFullAction
{
    Character,
    Stop,
    ReturnToTown
}
