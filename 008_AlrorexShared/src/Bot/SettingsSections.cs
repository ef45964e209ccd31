using System.Text.Json.Serialization;

namespace Alrorex.Shared.Bot;

/// <summary>Koruma › Dönüş: hangi durumda şehre dönüleceği.</summary>
public sealed record ReturnSettings
{
    public bool HpPotionsLow { get; set; }
    public int HpPotionsMin { get; set; }
    public bool MpPotionsLow { get; set; }
    public int MpPotionsMin { get; set; }
    public bool UniversalPillsOut { get; set; }
    public bool VigorOut { get; set; }
    public bool ArrowsOut { get; set; }
    public bool SpeedDrugOut { get; set; }
    public bool WeaponDurability { get; set; }
    public bool ShieldDurability { get; set; }
    public bool ArmorDurability { get; set; }
    public bool InventoryFull { get; set; }
    /// <summary>Kırılan birincil silah yerine çantadakini takar.</summary>
    public bool SwapBrokenPrimaryWeapon { get; set; }
    /// <summary>Birlik parti bileti bitince dön.</summary>
    public bool GuildPartyTicket { get; set; }
    /// <summary>Styria (savaş) saatinde dönüş: "HH:mm" UTC; boşsa kapalı.</summary>
    public string StyriaTimeUtc { get; set; } = string.Empty;
    public List<DayOfWeek> StyriaDays { get; set; } = [];

    /// <summary>
    /// Computed, so never written to JSON. A whitespace-only StyriaTimeUtc counts as off, and
    /// SwapBrokenPrimaryWeapon or StyriaDays alone never make this true.
    /// </summary>
    [JsonIgnore]
    public bool AnyEnabled => HpPotionsLow || MpPotionsLow || UniversalPillsOut || VigorOut || ArrowsOut || SpeedDrugOut
        || WeaponDurability || ShieldDurability || ArmorDurability || InventoryFull || GuildPartyTicket
        || StyriaTimeUtc.Trim().Length > 0;

    /// <summary>
    /// Adds one message to e for each problem and never throws; it adds nothing when these settings
    /// pass.
    /// </summary>
    internal void Validate(List<string> e)
    {
        // The minimum is checked only while its switch is on, and zero is allowed.
        if (HpPotionsLow && HpPotionsMin < 0) e.Add("Dönüş: HP pot alt sınırı negatif olamaz.");
        if (MpPotionsLow && MpPotionsMin < 0) e.Add("Dönüş: MP pot alt sınırı negatif olamaz.");
        // The value is trimmed before parsing, so " 18:30 " passes; the message quotes the
        // untrimmed text.
        if (StyriaTimeUtc.Trim().Length > 0 && !TimeOnly.TryParseExact(StyriaTimeUtc.Trim(), "HH:mm", out _))
            e.Add($"Dönüş: Styria saati '{StyriaTimeUtc}' SS:dd biçiminde olmalı.");
    }
}

/// <summary>Toplama peti ayarları.</summary>
public sealed record PickPetSettings
{
    public bool UsePickPet { get; set; }
    public bool UseInTown { get; set; }
    public bool AutoSummon { get; set; }
    public bool SummonOnlyInTrainingArea { get; set; }
    /// <summary>Pet toplayamazsa karakter toplar.</summary>
    public bool CharacterFallback { get; set; }
    public int Range { get; set; } = 50;
    public PickPetFullAction WhenFull { get; set; }
}

/// <summary>Pet ayarları: saldırı peti, HGP beslemesi, diriltme ve toplama peti.</summary>
public sealed record PetSettings
{
    /// <summary>
    /// A null Pick is treated as a pick pet that is off, both in AnyEnabled and in Validate.
    /// </summary>
    public PickPetSettings? Pick { get; set; } = new();
    public bool UseAttackPet { get; set; }
    public bool FeedHgp { get; set; }
    public int FeedHgpPercent { get; set; } = 50;
    public bool AutoRevive { get; set; }
    public bool ReviveOnlyIfPotions { get; set; }
    public int ReviveMaxTimes { get; set; } = 3;
    public bool AutoSummon { get; set; }
    public bool SummonOnlyInTown { get; set; }
    public bool SummonOnlyInTrainingArea { get; set; }
    public bool ReturnWhenDies { get; set; }
    public bool ReturnOnlyIfNoReviveItems { get; set; }

    [JsonIgnore]
    public bool AnyEnabled => UseAttackPet || FeedHgp || AutoRevive || AutoSummon || ReturnWhenDies || Pick is { UsePickPet: true };

    internal void Validate(List<string> e)
    {
        BotSettings.Percent(e, FeedHgp, FeedHgpPercent, "Pet HGP");
        // The revive count is checked only when AutoRevive is on; the default 3 lies inside 1–100.
        if (AutoRevive && ReviveMaxTimes is < 1 or > 100) e.Add("Pet: diriltme sayısı 1–100 olmalı.");
        // Range is checked only while the pick pet is used, so an out-of-range value with the pet
        // off passes.
        if (Pick is { UsePickPet: true } pick && pick.Range is < 1 or > 500) e.Add("Toplama peti: menzil 1–500 olmalı.");
    }
}

/// <summary>Kullanılacak scroll türleri (kataloğa göre seçim).</summary>
public sealed record ScrollTypeSettings
{
    public bool Accuracy { get; set; }
    public bool Strength { get; set; }
    public bool Intelligence { get; set; }
    public bool DamageIncrease { get; set; }
    public bool DamageReduction { get; set; }
    public bool HpIncrease { get; set; }
    public bool MpIncrease { get; set; }
    public bool Evasion { get; set; }
    public bool Speed { get; set; }

    [JsonIgnore]
    public bool AnySelected => Accuracy || Strength || Intelligence || DamageIncrease || DamageReduction
        || HpIncrease || MpIncrease || Evasion || Speed;
}

public sealed record ScrollRule
{
    public bool Enabled { get; set; } = true;
    public uint ItemId { get; set; }
    public string Name { get; set; } = string.Empty;
}

/// <summary>Koruma › Scrollar.</summary>
public sealed record ScrollSettings
{
    public List<ScrollRule> Rules { get; set; } = [];
    public ScrollTypeSettings? Types { get; set; }
    public bool OnlyWhileBotting { get; set; }
    public bool OnlyWhileTracing { get; set; }
    /// <summary>İki kullanım arasında en az süre (sn).</summary>
    public int MinIntervalSeconds { get; set; } = 5;

    /// <summary>
    /// Disabled rules are ignored, and a null Types counts as no type selected.
    /// </summary>
    [JsonIgnore]
    public bool AnyEnabled => Rules.Any(r => r.Enabled) || Types is { AnySelected: true };

    internal void Validate(List<string> e)
    {
        // Only enabled rules need an item id; a disabled rule with ItemId 0 passes.
        if (Rules.Any(r => r.Enabled && r.ItemId == 0)) e.Add("Scrollar: eşya kimliği olmayan kural var.");
        // Checked even when no scroll is enabled; 0 is allowed.
        if (MinIntervalSeconds is < 0 or > 3600) e.Add("Scrollar: kullanım aralığı 0–3600 sn olmalı.");
    }
}

/// <summary>Koruma › Devil's Spirit: hangi hedefte ve ne zaman kullanılacağı.</summary>
public sealed record DevilSpiritSettings
{
    public bool Enabled { get; set; }
    /// <summary>Hazır olunca kullan.</summary>
    public bool Ready { get; set; }
    public bool ReadyEvenIfNotAttacked { get; set; }
    /// <summary>Saldırıya uğrayınca kullan.</summary>
    public bool Attacking { get; set; }
    /// <summary>Saldıran canavar sayısı eşiği.</summary>
    public int AttackingAmount { get; set; } = 1;

    public bool General { get; set; }
    public bool Champion { get; set; }
    public bool Giant { get; set; }
    public bool Elite { get; set; }
    public bool Strong { get; set; }
    public bool Titan { get; set; }
    public bool Unique { get; set; }
    public bool Event { get; set; }
    public bool PartyGeneral { get; set; }
    public bool PartyChampion { get; set; }
    public bool PartyGiant { get; set; }
    public bool PartyElite { get; set; }
    public bool PartyTitan { get; set; }

    /// <summary>
    /// Enabled with neither Ready nor Attacking leaves AnyEnabled false; Validate reports that
    /// case.
    /// </summary>
    [JsonIgnore] public bool AnyCondition => Ready || Attacking;
    [JsonIgnore] public bool AnyEnabled => Enabled && AnyCondition;

    /// <summary>
    /// Hedefin nadirliği seçili mi. Nadirlik baytı oyundaki koddur: 0 genel, 1 şampiyon, 3/8 unique, 4 dev,
    /// 5 titan, 6 elit, 7 güçlü elit; 16 ve üstü aynılarının parti sürümü (19/24 unique parti).
    /// </summary>
    public bool MatchesTarget(byte rarity, bool isEvent)
    {
        // An event target is decided by the Event flag alone, whatever its rarity byte.
        if (isEvent) return Event;
        // Codes not listed, such as 2, 18 or 23, match no flag and give false.
        return rarity switch
        {
            0 => General,
            1 => Champion,
            3 or 8 or 19 or 24 => Unique,
            4 => Giant,
            5 => Titan,
            6 => Elite,
            7 => Strong,
            16 => PartyGeneral,
            17 => PartyChampion,
            20 => PartyGiant,
            21 => PartyTitan,
            22 => PartyElite,
            _ => false,
        };
    }

    internal void Validate(List<string> e)
    {
        // Nothing is checked while disabled, so an out-of-range AttackingAmount passes until the
        // feature is turned on.
        if (!Enabled) return;
        if (!AnyCondition) e.Add("Devil's Spirit: açık ama kullanım koşulu (hazır / saldırıya uğrayınca) seçilmedi.");
        if (Attacking && AttackingAmount is < 1 or > 50) e.Add("Devil's Spirit: saldıran sayısı 1–50 olmalı.");
    }
}

/// <summary>Koruma › Diğerleri.</summary>
public sealed record MiscProtectionSettings
{
    /// <summary>Onarımda yalnız kuşanılmış eşyalar.</summary>
    public bool OnlyRepairEquipped { get; set; }

    [JsonIgnore] public bool AnyEnabled => OnlyRepairEquipped;

    internal void Validate(List<string> e) { }
}

/// <summary>Oto-Ayar'ın en son uyguladığı bölümler ve her bölümün parmak izi.</summary>
public sealed record AutoConfigApplied
{
    public DateTime Utc { get; set; }
    public Dictionary<string, string> Sections { get; set; } = new();
}

/// <summary>Oto-Ayar girdileri: silah ve uzmanlık seçimi, yapı, element, korunacak bölümler.</summary>
public sealed record AutoConfigSettings
{
    public uint WeaponMastery { get; set; }
    public byte PrimaryWeapon { get; set; }
    public ChineseBuild Build { get; set; }
    public ForceElement Force { get; set; }
    public bool KeepPotions { get; set; }
    public bool KeepAttackSkills { get; set; }
    public bool KeepBuffs { get; set; }
    public uint EuPrimaryMastery { get; set; }
    public uint EuSecondaryMastery { get; set; }
    public AutoConfigApplied? Applied { get; set; }
}

/// <summary>Lonca davetleri.</summary>
public sealed record GuildSettings
{
    public bool ShowInvites { get; set; }
}

/// <summary>Akademi davetleri.</summary>
public sealed record AcademySettings
{
    public bool ShowInvites { get; set; }
}

/// <summary>Parti eşleştirme: ilan vermek ve ilanlara katılmak.</summary>
public sealed record PartyMatchingSettings
{
    public const int MaxTitleLength = 30;

    public string Title { get; set; } = string.Empty;
    public PartyPurpose Purpose { get; set; }
    public int MinLevel { get; set; } = 1;
    public int MaxLevel { get; set; } = 140;
    /// <summary>Parti yoksa ilan verip parti kur.</summary>
    public bool AutoForm { get; set; }
    public bool AutoAcceptRequests { get; set; }
    public int RefreshMinutes { get; set; } = 5;
    /// <summary>İlanlara katılmak ister.</summary>
    public bool WantsJoin { get; set; }
    public bool JoinByName { get; set; }
    public bool JoinByTitle { get; set; }
    public string JoinName { get; set; } = string.Empty;
    public string JoinTitle { get; set; } = string.Empty;

    [JsonIgnore] public bool AnyEnabled => AutoForm || AutoAcceptRequests || WantsJoin;

    /// <summary>İlan değerlerindeki sorun; uygunsa null. <paramref name="gameMaxLevel"/> oyunun seviye sınırıdır.</summary>
    public static string? PostProblem(string title, int minLevel, int maxLevel, int gameMaxLevel)
    {
        if (string.IsNullOrWhiteSpace(title)) return "ilan başlığı boş.";
        // Length is measured after trimming, so a 32-character title with one space at each end
        // passes the 30 limit.
        if (title.Trim().Length > MaxTitleLength) return $"ilan başlığı en çok {MaxTitleLength} karakter olabilir.";
        // Checks run in order and only the first problem is returned; equal minimum and maximum
        // levels form a valid range.
        if (minLevel < 1 || minLevel > maxLevel) return $"seviye aralığı geçersiz ({minLevel}–{maxLevel}).";
        if (maxLevel > gameMaxLevel) return $"en yüksek seviye oyunun sınırını ({gameMaxLevel}) aşıyor.";
        return null;
    }

    internal void Validate(List<string> e)
    {
        // Here the level cap is byte.MaxValue (255), so a MaxLevel above the game's own cap but at
        // most 255 passes; only PostProblem called with the real cap rejects it.
        if (AutoForm && PostProblem(Title, MinLevel, MaxLevel, byte.MaxValue) is { } problem) e.Add("Parti eşleştirme: " + problem);
        // The refresh interval is checked whenever forming, accepting or joining is on.
        if (AnyEnabled && RefreshMinutes is < 1 or > 60) e.Add("Parti eşleştirme: yenileme 1–60 dk olmalı.");
        if (WantsJoin && !JoinByName && !JoinByTitle) e.Add("Parti eşleştirme: katılma açık ama ad ya da başlık seçilmedi.");
        // The name and title are trimmed only for the emptiness check, so whitespace-only text
        // counts as empty.
        if (WantsJoin && JoinByName && JoinName.Trim().Length == 0) e.Add("Parti eşleştirme: katılınacak ad boş.");
        if (WantsJoin && JoinByTitle && JoinTitle.Trim().Length == 0) e.Add("Parti eşleştirme: katılınacak başlık boş.");
    }
}

/// <summary>Lure listesinde bir satır: belirli canavar ya da bir nadirlik.</summary>
public sealed record LureMonsterRule
{
    public MonsterRuleKind Kind { get; set; }
    public uint MonsterId { get; set; }
    public byte Rarity { get; set; }
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// A Monster rule with MonsterId 0 matches nothing. A rarity rule ignores refId, and its
    /// default Rarity 0 matches rarity 0.
    /// </summary>
    public bool Matches(uint refId, byte rarity)
        => Kind == MonsterRuleKind.Monster ? MonsterId != 0 && MonsterId == refId : Rarity == rarity;
}

/// <summary>Manager'dan takas komutu.</summary>
public sealed record TradeCommand(TradeCommandKind Kind)
{
    public uint? TargetUid { get; init; }
    public string? TargetName { get; init; }
    /// <summary>Çanta yeri.</summary>
    public byte? Slot { get; init; }
    /// <summary>Takas penceresindeki yer.</summary>
    public byte? TradeSlot { get; init; }
    public int? Amount { get; init; }
    public ulong? Gold { get; init; }
    public uint? ExpectedItemId { get; init; }
    /// <summary>Kilit/onayın verildiği takas içeriği sürümü.</summary>
    public long? ExpectedRevision { get; init; }
}

/// <summary>Manager'dan ışınlanma komutu.</summary>
public sealed record TeleportCommand(TeleportCommandKind Kind)
{
    public uint? NpcUid { get; init; }
    public uint? NpcRefId { get; init; }
    public string? NpcName { get; init; }
    public uint? DestinationId { get; init; }
    public string? DestinationName { get; init; }
    public byte? DestinationSlot { get; init; }
    public ulong? ExpectedFee { get; init; }
}
