/*
 * Holds the bot's per-module settings as plain data and provides JSON round-tripping, a list of
 * enabled modules with the engine capabilities they need, and aggregated validation. Each section
 * is its own settings object, created with defaults so that a fresh record and any section missing
 * from stored JSON start from that section's defaults. ToJson and TryFromJson share the static
 * Json options, so text written by one reads back with the other. Validate passes one error list
 * through every section's own checker, and Percent and Interval are shared range checks for those
 * checkers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alrorex.Shared.Bot;

/// <summary>
/// Bot ayarları — her modülün çalışma şartlarını <b>ayrı ayrı</b> tutan tam ayar set. <b>Saf veri</b> (toggle + parametre):
/// hiçbir modülü kendisi çalıştırmaz, yalnızca karar için bakılacak değerleri taşır. Değer denetimi <see cref="Validate"/>,
/// etkin modüller ve gerektirdikleri yetenekler <see cref="EnabledModules"/> üzerinden alınır.
/// </summary>
public sealed record BotSettings
{
    /// <summary>Ayar şeması sürümü.</summary>
    public int Version { get; init; } = 1;

    // --- Koruma / Pot ---
    public PotionSettings Potions { get; init; } = new();

    // --- Koruma / Dönüş ---
    public ReturnSettings Return { get; init; } = new();

    // --- Şehir turu (alım / onarım) ---
    public TownSettings Town { get; init; } = new();

    // --- Kasılma Alanı ---
    public TrainingSettings Training { get; init; } = new();

    // --- Saldırı ---
    public AttackSettings Attack { get; init; } = new();

    // --- Parti ---
    public PartySettings Party { get; init; } = new();

    // --- Toplama / filtre ---
    public PickupSettings Pickup { get; set; } = new();

    // --- Giriş ---
    public LoginAutomation Login { get; set; } = new();

    // --- Anlık denetim ---
    public LiveTestSettings LiveTest { get; set; } = new();

    // --- Bildirimler ---
    public NotificationSettings Notifications { get; set; } = new();

    // --- Pet ---
    public PetSettings Pet { get; init; } = new();

    // --- Oto-Ayar ---
    public AutoConfigSettings AutoConfig { get; init; } = new();

    // --- İz ---
    public TraceSettings Trace { get; init; } = new();

    // --- Genel koşullar ---
    public ConditionSettings Conditions { get; set; } = new();

    // --- Koruma / Berserk ---
    public BerserkSettings Berserk { get; init; } = new();

    // --- Koruma / Canavar tercihleri ---
    public MonsterPreferenceSettings MonsterPreferences { get; init; } = new();

    // --- Koruma / Stat puanları ---
    public StatPointSettings StatPoints { get; init; } = new();

    // --- Koruma / Scrollar ---
    public ScrollSettings Scrolls { get; init; } = new();

    // --- Uzmanlık ---
    public MasterySettings Mastery { get; init; } = new();

    // --- Koruma / Diğerleri ---
    public MiscProtectionSettings Misc { get; init; } = new();

    // --- Sesler ---
    public SoundSettings Sound { get; init; } = new();

    // --- Tuş Atamaları ---
    public KeyBindingSettings KeyBindings { get; init; } = new();

    // --- Saldırı / Canlandır ---
    public ResurrectSettings Resurrect { get; init; } = new();

    // --- Saldırı / Şifa ---
    public HealingSettings Healing { get; init; } = new();

    // --- Saldırı / Parti buff ---
    public PartyBuffSettings PartyBuffs { get; init; } = new();

    // --- Sohbet ---
    public ChatSettings Chat { get; init; } = new();

    // --- Koruma / Devil's Spirit ---
    public DevilSpiritSettings DevilSpirit { get; init; } = new();

    // --- Lonca ---
    public GuildSettings Guild { get; init; } = new();

    // --- Akademi ---
    public AcademySettings Academy { get; init; } = new();

    // --- Saldırı / Lure ---
    public LureSettings Lure { get; init; } = new();

    // --- Hareket ---
    public MovementSettings Movement { get; init; } = new();

    // --- Log filtresi ---
    public LogFilterSettings LogFilters { get; set; } = new();

    // --- Tezgâh ---
    public StallSettings Stall { get; init; } = new();

    // --- Ticaret ---
    public TradeSettings Trade { get; init; } = new();

    // --- Union Party ---
    public UnionPartySettings UnionParty { get; init; } = new();

    /// <summary>Paylaşılan JSON seçenekleri (web varsayılanları, girintisiz, enum adları metin olarak).</summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() },
    };

    // --- serileştirme (tek üretici/okuyucu) ---
    public string ToJson() => JsonSerializer.Serialize(this, Json);
    /// <summary>
    /// Convenience wrapper that drops the error message: any parse failure silently yields a
    /// default BotSettings, so callers needing to know about corrupt input should use TryFromJson
    /// instead.
    /// </summary>
    public static BotSettings FromJson(string json) => TryFromJson(json, out var settings, out _) ? settings : new BotSettings();
    /// <summary>
    /// Contract: settings is always assigned a non-null instance; the result is false only when the
    /// text could not be parsed as JSON, and error is non-null only in that case.
    /// </summary>
    public static bool TryFromJson(string? json, out BotSettings settings, out string? error)
    {
        // Cleared up front so both success paths report a null error.
        error = null;
        // Missing, empty or whitespace-only input, such as "" or "   ", counts as "nothing saved
        // yet" and succeeds with defaults rather than being reported as an error.
        if (string.IsNullOrWhiteSpace(json)) { settings = new BotSettings(); return true; }
        try
        {
            // The literal JSON null deserializes to a null reference; rethrowing it as
            // JsonException routes it into the catch below, so it returns false with defaults like
            // any other unreadable text. Only JsonException is caught, so other exception types
            // reach the caller.
            settings = JsonSerializer.Deserialize<BotSettings>(json, Json)
                       ?? throw new JsonException("içerik boş (null)");
            return true;
        }
        catch (JsonException e)
        { settings = new BotSettings(); error = $"kayıtlı bot ayarları okunamadı ({e.Message})"; return false; }
    }

    /// <summary>
    /// Ayarlarda etkin olan modüller ve her birinin gerektirdiği motor yetenekleri.
    /// </summary>
    public IReadOnlyList<(string Name, EngineCapability Required)> EnabledModules()
    {
        // The list order follows the checks below, and sections not tested here never appear
        // however their toggles are set. Each Required value is the bitwise union of the
        // capabilities that module reads or uses.
        var list = new List<(string Name, EngineCapability Required)>();
        if (Potions.AnyEnabled) list.Add(("Koruma / Pot", EngineCapability.Vitals | EngineCapability.Inventory | EngineCapability.UseItem));
        if (Return.AnyEnabled) list.Add(("Koruma / Dönüş", EngineCapability.Inventory | EngineCapability.UseItem | EngineCapability.Position | EngineCapability.LifeState));
        if (Town.Enabled) list.Add(("Şehir turu (alım/onarım)", EngineCapability.Inventory | EngineCapability.Position | EngineCapability.Npc));
        if (Training.Enabled) list.Add(("Kasılma Alanı", EngineCapability.Position | EngineCapability.Spawns));
        // Checked independently of Training.Enabled, so this entry can be listed even while the
        // training area itself is switched off.
        if (Training.UseReverseReturn) list.Add(("Reverse Return ile kasılmaya dön", EngineCapability.Inventory | EngineCapability.UseItem | EngineCapability.Position));
        if (Attack.Enabled) list.Add(("Saldırı", EngineCapability.Vitals | EngineCapability.Spawns | EngineCapability.Skills));
        if (Party.AnyEnabled) list.Add(("Parti", EngineCapability.Party));
        if (Pickup.Enabled) list.Add(("Toplama Filtresi", EngineCapability.Inventory | EngineCapability.Spawns));
        if (Pet.AnyEnabled) list.Add(("Pet (saldırı/toplama peti)", EngineCapability.Inventory | EngineCapability.UseItem | EngineCapability.Position));
        if (Berserk.AnyEnabled) list.Add(("Koruma / Berserk", EngineCapability.Vitals | EngineCapability.Spawns));
        if (MonsterPreferences.AnyEnabled) list.Add(("Koruma / Canavar tercihleri", EngineCapability.Spawns));
        if (StatPoints.AutoAdd) list.Add(("Koruma / Stat puanları", EngineCapability.Vitals));
        if (Scrolls.AnyEnabled) list.Add(("Koruma / Scrollar", EngineCapability.Inventory | EngineCapability.UseItem));
        // The property pattern also fails when DevilSpirit is null, for example after JSON that
        // explicitly sets it to null, so a null section counts as disabled instead of throwing.
        if (DevilSpirit is { AnyEnabled: true }) list.Add(("Koruma / Devil's Spirit", EngineCapability.Inventory | EngineCapability.Spawns | EngineCapability.Skills));
        if (Mastery.AnyEnabled) list.Add(("Uzmanlık / Otomatik (SP harcar)", EngineCapability.Vitals | EngineCapability.Skills));
        if (Misc.AnyEnabled) list.Add(("Koruma / Diğerleri", EngineCapability.Spawns | EngineCapability.LifeState));
        if (Resurrect.AnyEnabled) list.Add(("Saldırı / Canlandır", EngineCapability.Spawns | EngineCapability.Skills | EngineCapability.Party | EngineCapability.LifeState));
        if (Healing.AnyEnabled) list.Add(("Saldırı / Şifa", EngineCapability.Vitals | EngineCapability.Skills | EngineCapability.Party));
        if (PartyBuffs.AnyEnabled) list.Add(("Saldırı / Parti buff", EngineCapability.Position | EngineCapability.Spawns | EngineCapability.Skills));
        if (Lure.Enabled) list.Add(("Saldırı / Lure", EngineCapability.Vitals | EngineCapability.Position | EngineCapability.Spawns | EngineCapability.Skills));
        if (Stall.AutoEnabled) list.Add(("Tezgâh (otomatik)", EngineCapability.Inventory | EngineCapability.Position));
        return list;
    }

    /// <summary>Tüm alt ayarları denetler ve bulunan sorunların listesini döner (boş liste = geçerli).</summary>
    public IReadOnlyList<string> Validate()
    {
        // One shared list is passed to every section, so messages appear in the order of these
        // calls and an empty result means no section found a problem.
        var errors = new List<string>();
        Potions.Validate(errors);
        Return.Validate(errors);
        Town.Validate(errors);
        LiveTest.Validate(errors);
        Training.Validate(errors);
        Attack.Validate(errors);
        Party.Validate(errors);
        Pickup.Validate(errors);
        Pet.Validate(errors);
        Conditions.Validate(errors);
        Trace.Validate(errors);
        Berserk.Validate(errors);
        MonsterPreferences.Validate(errors);
        StatPoints.Validate(errors);
        Scrolls.Validate(errors);
        Mastery.Validate(errors);
        Misc.Validate(errors);
        KeyBindings.Validate(errors);
        Resurrect.Validate(errors);
        Healing.Validate(errors);
        PartyBuffs.Validate(errors);
        Chat.Validate(errors);
        Movement.Validate(errors);
        // Lure receives the whole settings record, so its checks can depend on values in other
        // sections.
        Lure.Validate(errors, this);
        Stall.Validate(errors);
        UnionParty.Validate(errors);
        // Null-conditional for the same reason as in EnabledModules: a null DevilSpirit section is
        // skipped rather than validated.
        DevilSpirit?.Validate(errors);
        return errors;
    }

    /// <summary>Etkinse yüzdenin 1–99 aralığında olduğunu denetler.</summary>
    internal static void Percent(List<string> errors, bool enabled, int value, string name)
    {
        // A disabled setting is never reported. When enabled, the bounds are inclusive: 1 and 99
        // pass, while 0 or 100 add a message like "name: yüzde 1–99 arasında olmalı (şu an 100)."
        if (enabled && (value < 1 || value > 99))
            errors.Add($"{name}: yüzde 1–99 arasında olmalı (şu an {value}).");
    }

    /// <summary>Etkinse kullanım aralığının 100–600000 ms içinde olduğunu denetler.</summary>
    internal static void Interval(List<string> errors, bool enabled, int ms, string name)
    {
        // Inclusive bounds from 100 ms to 600000 ms (ten minutes), checked only when enabled. For
        // example, 50 ms adds a message because it falls below the 100 ms floor, and 0 is rejected
        // the same way.
        if (enabled && (ms < 100 || ms > 600000))
            errors.Add($"{name}: kullanım aralığı 100–600000 ms olmalı (şu an {ms}); aynı koşulda sınırsız kullanım engellenir.");
    }
}
