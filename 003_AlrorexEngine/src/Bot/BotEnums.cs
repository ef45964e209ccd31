namespace Alrorex.Engine.Bot;

/// <summary>Otomatik tezgâhın son turda bulunduğu aşama.</summary>
public enum AutoStallPhase
{
    None,
    Waiting,
    Selling,
    ManualClosed,
    Failed,
    NoReopen,
    LimitReached,
    SoldOut,
    GateClosed,
}

/// <summary>Devil's Spirit adımının kararı.</summary>
public enum DevilSpiritStep
{
    Off,
    NoSpirit,
    NoCondition,
    NotReady,
    Cast,
}

/// <summary>El yakma adımının kararı.</summary>
public enum ImbueStep
{
    Off,
    Skip,
    Active,
    Cast,
}

/// <summary>Lure isteğinden sonra hedefin sunucuda görülen tepkisi.</summary>
public enum LureMovement
{
    None,
    Engaged,
    MovedTowardMe,
    MovedAway,
    NotMoved,
    Died,
    Gone,
}

/// <summary>Bir Lure denemesinin sonucu.</summary>
public enum LureOutcome
{
    Pending,
    Pulled,
    Killed,
    Dropped,
    Failed,
}

/// <summary>Pet ile toplama isteğinin sonucu.</summary>
public enum PetPickupResult
{
    Sent,
    Failed,
    Disabled,
    NoPickPet,
    PetDead,
    NotHere,
    PetFull,
    Unsupported,
    NotAnItem,
    NotMine,
    OutOfRange,
    AlreadyTargeted,
}

/// <summary>Gelen birlik davetine verilecek yanıt.</summary>
public enum UnionInviteAnswer
{
    Accept,
    Refuse,
    Ignore,
}

/// <summary>Canlı testin aşaması: sürüyor, güvenli sonlandırılıyor, bitti.</summary>
public enum LiveTestState
{
    Running,
    Draining,
    Ended,
}
