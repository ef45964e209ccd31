namespace Alrorex.Shared.Bot;

/// <summary>
/// Avcıyı gerektiğinde canavarın yanına çekip geri getiren Lure ayarı.
/// </summary>
public sealed partial record LureSettings
{
    public const int MinRadius = 20, MaxRadius = 200;
    public const int MinCenterRadius = 5, MaxCenterRadius = 100;
    public const int MaxPullsPerTrip = 10, MaxAtCenterLimit = 30;
    /// <summary>
    /// 60000 ms is one minute. CenterWaitMs may be anywhere from 0 to this.
    /// </summary>
    public const int MaxCenterWaitMs = 60000;
    public const int MinUnreachableSeconds = 3, MaxUnreachableSeconds = 60;
    public const int MaxFailuresLimit = 20;

    public bool Enabled { get; set; }

    /// <summary>
    /// Training takes the center from the active training area. Custom uses Region and X, Y, Z
    /// below.
    /// </summary>
    public LureCenterMode CenterMode { get; set; } = LureCenterMode.Training;
    public int? Region { get; set; }
    public float? X { get; set; }
    public float? Y { get; set; }
    public float? Z { get; set; }

    /// <summary>Özel merkezin konumu alındı mı (bölge ve X, Y).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasCustomCenter => Region.HasValue && X.HasValue && Y.HasValue;

    /// <summary>Canavar tespit ve çekme yarıçapı (birim).</summary>
    public int Radius { get; set; } = 60;

    /// <summary>Merkez bölgesinin yarıçapı. Yarıçaptan küçük olmalı.</summary>
    public int CenterRadius { get; set; } = 15;

    /// <summary>Çekilecek canavar türü kuralları. Sırası berabere kalınca öncelik verir.</summary>
    public List<LureMonsterRule> Monsters { get; set; } = [];

    /// <summary>
    /// Ties between rules of equal standing fall back to list order, per the Monsters comment.
    /// </summary>
    public LurePriority Priority { get; set; } = LurePriority.NearestCenter;

    /// <summary>Bir geziye kaç hedef çekileceği. 1=klasik tekli çekme; 2+=grup çekme.</summary>
    public int PullsPerTrip { get; set; } = 1;
    /// <summary>Merkezde en çok kaç çekilmiş canavar toplanacağı.</summary>
    public int MaxAtCenter { get; set; } = 3;

    /// <summary>Çekme becerilerinin sırası.</summary>
    public List<SkillRef> Skills { get; set; } = [];

    /// <summary>Beceri yoksa normal saldırıyla çekmeyi dene.</summary>
    public bool UseNormalAttack { get; set; }

    /// <summary>Her çekişten sonra merkeze dön.</summary>
    public bool ReturnToCenter { get; set; } = true;

    /// <summary>Merkeze varınca kaç ms beklenecek.</summary>
    public int CenterWaitMs { get; set; } = 5000;

    /// <summary>Lure yalnız partideyken çalışsın mı.</summary>
    public bool PartyOnly { get; set; } = false;

    /// <summary>Lure'ın çalışması için partide kaç üye bulunmalı.</summary>
    public int MinPartyMembers { get; set; } = 2;

    /// <summary>Parti üyesi ölmüşse Lure çalışmasın mı.</summary>
    public bool StopIfDeadMembers { get; set; } = false;

    /// <summary>En çok kaç ölü parti üyesine izin verilir. 0 = hiç ölü olmasın.</summary>
    public int MaxDeadMembers { get; set; } = 0;

    /// <summary>Yeterli üye yakında değilse Lure çalışmasın (parçalanmayı önler).</summary>
    public bool StopIfMembersAway { get; set; } = false;

    /// <summary>"Yakın" sayılan mesafe (birim).</summary>
    public int MembersNearRadius { get; set; } = 50;

    /// <summary>En az kaç üye bu mesafe içinde kalmalı.</summary>
    public int MinMembersNear { get; set; } = 1;

    /// <summary>HP buna düşünce Lure durur. 1–99.</summary>
    public int DangerHpPercent { get; set; } = 50;
    /// <summary>MP bu değere düşünce Lure durur. 0 = MP hiç denetlenmez.</summary>
    public int DangerMpPercent { get; set; } = 20;

    /// <summary>Bir çekiş bu süre (sn) ilerleme olmadan sürerse o hedef ulaşılamaz
    /// sayılıp bırakılır.</summary>
    public int UnreachableSeconds { get; set; } = 8;

    /// <summary>Art arda kaç başarısız çekişten sonra hedef bırakılır.</summary>
    public int MaxFailures { get; set; } = 4;

    /// <summary>Kuralı bul. Tekil canavar kuralı, tür kuralından önce gelir.</summary>
    public (LureMonsterRule Rule, int Index)? Find(uint refId, byte rarity)
    {
        // Two passes make a single-monster rule win over a rarity rule wherever each sits in the
        // list. Within one kind the earliest match wins, and the returned index is the position in
        // the full list.
        for (var i = 0; i < Monsters.Count; i++)
            if (Monsters[i].Kind == MonsterRuleKind.Monster && Monsters[i].Matches(refId, rarity))
                return (Monsters[i], i);
        for (var i = 0; i < Monsters.Count; i++)
            if (Monsters[i].Kind == MonsterRuleKind.Rarity && Monsters[i].Matches(refId, rarity))
                return (Monsters[i], i);
        return null;
    }

    /// <summary>Grup ya da kod "_TOUNT" içeriyorsa beceri taunt sayılır.</summary>
    public static bool IsTaunt(string group, string code) =>
        group.Contains("_TOUNT", StringComparison.Ordinal) ||
        code.Contains("_TOUNT", StringComparison.Ordinal);

    /// <summary>Lure ayarlarını denetler, hataları <paramref name="e"/> listesine ekler.</summary>
    public void Validate(List<string> e, BotSettings root)
    {
        // When Lure is off, nothing is checked, so out-of-range values are kept and saved without
        // errors.
        if (!Enabled) return;
        if (!root.Attack.Enabled) e.Add("Lure: Saldırı › 'Saldırıyı etkinleştir' açık olmalı (Lure saldırı döngüsünün parçasıdır; kapalıyken çalışmaz).");
        if (Radius is < MinRadius or > MaxRadius) e.Add($"Lure: yarıçap {MinRadius}–{MaxRadius} birim olmalı (şu an {Radius}).");
        // The center zone must be strictly smaller than the search radius. With the defaults, 15 <
        // 60 passes, while Radius 20 with CenterRadius 20 fails.
        if (CenterRadius is < MinCenterRadius or > MaxCenterRadius || CenterRadius >= Radius)
            e.Add($"Lure: merkez bölgesi {MinCenterRadius}–{MaxCenterRadius} birim ve yarıçaptan küçük olmalı (şu an {CenterRadius}, yarıçap {Radius}).");
        if (Monsters.Count == 0) e.Add("Lure: en az bir çekilecek canavar türü ya da canavar seçilmeli.");
        if (Monsters.Any(m => m.Kind == MonsterRuleKind.Monster && m.MonsterId == 0)) e.Add("Lure: canavar kimliği olmayan çekme satırı var.");
        // The key includes Kind, so a monster rule and a rarity rule with the same number are not
        // duplicates. Only two rules of the same kind with the same id or rarity are.
        if (Monsters.GroupBy(m => (m.Kind, m.Kind == MonsterRuleKind.Monster ? m.MonsterId : m.Rarity)).Any(g => g.Count() > 1))
            e.Add("Lure: aynı tür ya da canavar listede birden fazla kez var.");
        if (Skills.Count == 0 && !UseNormalAttack) e.Add("Lure: en az bir çekme becerisi seçilmeli ya da 'beceri yoksa normal saldırıyla çek' açık olmalı.");
        if (Skills.GroupBy(s => s.SkillId).Any(g => g.Count() > 1)) e.Add("Lure: aynı beceri listede birden fazla kez var.");
        if (CenterMode == LureCenterMode.Custom && !HasCustomCenter) e.Add("Lure: özel merkez seçili ama konum alınmadı (Lure › Pozisyonu Al).");
        // The bounds checks come before indexing Areas, and short-circuiting keeps an out-of-range
        // ActiveIndex from throwing. Z is not required here.
        if ((CenterMode == LureCenterMode.Training && (root.Training.ActiveIndex < 0 || root.Training.ActiveIndex >= root.Training.Areas.Count ||
            root.Training.Areas[root.Training.ActiveIndex] is not { Region: not null, X: not null, Y: not null }))) e.Add("Lure: merkez olarak kasılma alanı seçili ama etkin alan ya da merkezi yok (Kasılma › Pozisyonu Al ya da Lure › Özel merkez).");
        if (PullsPerTrip is < 1 or > MaxPullsPerTrip) e.Add($"Lure: bir turda çekilecek canavar 1–{MaxPullsPerTrip} olmalı.");
        if (MaxAtCenter is < 1 or > MaxAtCenterLimit) e.Add($"Lure: merkezde en çok canavar 1–{MaxAtCenterLimit} olmalı.");
        // A wait of 0 is valid, meaning no pause at the center.
        if (CenterWaitMs is < 0 or > MaxCenterWaitMs) e.Add($"Lure: merkezde bekleme 0–{MaxCenterWaitMs} ms olmalı.");
        // The range is checked only while PartyOnly is on. Lines 126 and 127 follow the same rule
        // for their own switches.
        if (PartyOnly && MinPartyMembers is < 2 or > 8) e.Add("Lure: partideki en az oyuncu 2–8 olmalı.");
        if (StopIfDeadMembers && MaxDeadMembers is < 0 or > 7) e.Add("Lure: ölü parti üyesi sınırı 0–7 olmalı.");
        if (StopIfMembersAway && (MembersNearRadius is < 10 or > 300 || MinMembersNear is < 1 or > 7))
            e.Add("Lure: merkeze yakın parti üyesi koşulu: mesafe 10–300 birim, üye 1–7 olmalı.");
        // HP may not be 0, but MP may be, because 0 turns the MP check off.
        if (DangerHpPercent is < 1 or > 99) e.Add("Lure: HP tehlike eşiği 1–99 olmalı.");
        if (DangerMpPercent is < 0 or > 99) e.Add("Lure: MP tehlike eşiği 0–99 olmalı (0 = denetlenmez).");
        if (UnreachableSeconds is < MinUnreachableSeconds or > MaxUnreachableSeconds) e.Add($"Lure: ulaşılamayan hedef süresi {MinUnreachableSeconds}–{MaxUnreachableSeconds} sn olmalı.");
        if (MaxFailures is < 1 or > MaxFailuresLimit) e.Add($"Lure: art arda başarısızlık sınırı 1–{MaxFailuresLimit} olmalı.");
    }
}
