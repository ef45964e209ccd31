using System.Globalization;
using System.IO;
using System.Text.Json;
using Alrorex.GameData;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

// Bot penceresinin küçük yardımcı türleri: satırlar, durum adları ve sabit metinler.

/// <summary>Süren 'Maksimum seviyeye yükselt' planı (tek adım onaylanınca sonraki).</summary>
internal sealed class MasteryRun
{
    public uint MasteryId { get; init; }
    public string Name { get; init; } = string.Empty;
    public int Start { get; init; }
    public int End { get; init; }
    public string? CharacterKey { get; init; }
    /// <summary>
    /// Done and LastCommand are the only parts that change while the plan runs. The rest is fixed
    /// when the plan is made.
    /// </summary>
    public int Done { get; set; }
    public Guid? LastCommand { get; set; }
}

/// <summary>Sonucu eylem kaydında izlenen eşya eylemi.</summary>
internal sealed class WatchedItemAction(string label, DateTime sentUtc)
{
    public string Label { get; } = label;
    public DateTime SentUtc { get; } = sentUtc;
    public bool Sent { get; set; }
}

/// <summary>Tezgâh komutları tablosunun satırı.</summary>
public sealed record StallCommandRow(Guid Id, DateTime Utc, string Label, string State, string Detail)
{
    /// <summary>
    /// Converted with this machine's time zone on every read. The stored value stays UTC.
    /// </summary>
    public DateTime Local => Utc.ToLocalTime();
}

/// <summary>Takas isteği satırı (en yeni üstte).</summary>
public sealed record TradeRequestRow(uint PlayerUid, string PlayerName, DateTime Utc, bool Visible)
{
    public DateTime Local => Utc.ToLocalTime();
}

public enum SettingsImportScope { All, Pickup, Town }

public enum SpendKind { Mastery, MasteryLevel, SkillLearn }

public enum SpendState { Pending, NotSent, Succeeded, Rejected, Uncertain }

public enum StorageTableSource { None, Live, Cache }

public enum PlayerSelectionChange { None, Kept, Missing, Session }

/// <summary>Alanın toplama yarıçapı: 0 = ayrı yarıçap yok, alan yarıçapı kullanılır.</summary>
internal static class TrainingPickup
{
    public const int None = 0;
}

/// <summary>Devil's Spirit bölümünün canlı veri okunmadan önceki satırları.</summary>
internal static class DevilSpiritData
{
    public const string StatusEquipHint = "Avatar: Devil's Spirit (avatar 14/1) kuşanılıysa burada görünür.";
    public const string StatusNoSkill = "Beceri: henüz okunmadı.";
    public const string StatusBuffClosed = "Buff: açık değil.";
    public const string StatusNotChecked = "Durum: bölüm açılınca denetlenir.";
    public const string ResultUnknown = "Son sonuç: yok.";
}

/// <summary>Stat puanı isteğinin sonucu ve otomatik dağıtımın son kaydı.</summary>
internal static class StatPointViewLogic
{
    /// <summary>Elle gönderilen stat isteğinin sonucu bu süre eylem kaydında beklenir; motorun eylem adı "STR +1" / "INT +1".</summary>
    public static readonly TimeSpan ManualWatch = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Only the Accepted correlation counts as done. Every other state shows its correlation text
    /// and says it was not counted.
    /// </summary>
    public static string ResultText(ActionView a) => a.Correlation == ActionCorrelation.Accepted
        ? $"{a.Kind}: tamamlandı — {a.Result} (eylem kaydı #{a.Id})"
        : $"{a.Kind}: {a.CorrelationText} — {a.Result} (eylem kaydı #{a.Id}; tamamlanmış sayılmadı)";

    public static string LastAutoText(WorldSnapshot? world) =>
        world?.RecentActions.LastOrDefault(a => a.CommandId is null && a.Kind is "STR +1" or "INT +1") is { } a
            ? $"Son otomatik: {a.Local:HH:mm:ss} {a.Kind} — {a.CorrelationText}"
            : "—";
}

/// <summary>Kayıtlı ayarla yüklenecek ayar arasındaki bölüm farkları.</summary>
internal static class SettingsSections
{
    public sealed record Change(string Name, string Title);

    /// <summary>BotSettings'in her bölümü JSON'la karşılaştırılır; farklı olanlar listelenir.</summary>
    public static IReadOnlyList<Change> Diff(BotSettings current, BotSettings other)
    {
        var changes = new List<Change>();
        // Only non-string reference-type instance properties without indexers count as sections.
        // Value-type and string properties of BotSettings are never compared.
        foreach (var p in typeof(BotSettings).GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0
                     && p.PropertyType.IsClass && p.PropertyType != typeof(string) && !p.GetMethod!.IsStatic))
        {
            // Comparison follows the serialized form with BotSettings.Json. Anything the
            // serializer skips does not count, and list order does.
            var a = JsonSerializer.Serialize(p.GetValue(current), p.PropertyType, BotSettings.Json);
            var b = JsonSerializer.Serialize(p.GetValue(other), p.PropertyType, BotSettings.Json);
            // Title is the property name as it stands.
            if (a != b) changes.Add(new Change(p.Name, p.Name));
        }
        return changes;
    }
}

/// <summary>Tezgâh bölümünün özet metinleri.</summary>
internal static class StallTexts
{
    public static string ListTotal(IReadOnlyList<StallRule> rules)
    {
        // On overflow the text shows "taşıyor" instead of a wrong total.
        var (sum, overflow) = StallMath.Sum(rules.Select(r => (r.Amount, r.Price)));
        return overflow ? $"Liste: {rules.Count} eşya, toplam taşıyor" : $"Liste: {rules.Count} eşya, toplam {StallMath.Gold(sum)} altın";
    }

    /// <summary>
    /// Arm order matters: the selling case must come before the plain Open case. The last arm
    /// covers every remaining state as closed.
    /// </summary>
    public static string State(WorldSnapshot? world) => world?.Stall switch
    {
        null => world?.Character is null ? "Canlı veri yok." : "Tezgâh kapalı.",
        { State: StallState.Open, Selling: true } s => $"Açık, satışta: '{s.Title}' ({s.Items.Count} yer, {s.Visitors} ziyaretçi)",
        { State: StallState.Open } s => $"Açık, satış durdu (düzenleme): '{s.Title}' ({s.Items.Count} yer)",
        { State: StallState.Opening } => "Açılıyor…",
        { State: StallState.Closing } => "Kapanıyor…",
        { State: StallState.Failed } s => "Açılamadı" + (s.CloseReason.Length > 0 ? ": " + s.CloseReason : "."),
        { } s => "Kapalı" + (s.CloseReason.Length > 0 ? ": " + s.CloseReason : "."),
    };

    public static string LiveTotal(StallView? stall)
    {
        // Null and empty stalls return here before any summing.
        if (stall is null || stall.Items.Count == 0) return "Tezgâhta eşya yok.";
        var (sum, overflow) = StallMath.SumTotals(stall.Items.Select(i => i.TotalPrice));
        return $"Tezgâhta {stall.Items.Count} yer, toplam " + (overflow ? "taşıyor" : StallMath.Gold(sum) + " altın");
    }

    public static string LastEvent(StallView stall) =>
        stall.LastEvent.Length > 0 ? "Son olay: " + stall.LastEvent : "Son olay: yok.";

    /// <summary>
    /// A disabled setting wins over the bot state. AutoStatus is shown only while the bot runs and
    /// only when it is non-empty.
    /// </summary>
    public static string Auto(StallSettings settings, StallView? stall, bool botRunning) =>
        !settings.AutoEnabled ? "Otomatik tezgâh kapalı."
        : !botRunning ? "Otomatik tezgâh açık; bot çalışınca uygulanır."
        : stall is { AutoStatus.Length: > 0 } ? "Otomatik: " + stall.AutoStatus
        : "Otomatik tezgâh açık.";

    public static string SalesTotal(IEnumerable<StallSaleRow> rows)
    {
        // Materialized once so the count and the sum come from the same rows.
        var list = rows.ToList();
        var (sum, overflow) = StallMath.SumTotals(list.Select(r => r.TotalPrice));
        return $"{list.Count} satış, toplam " + (overflow ? "taşıyor" : StallMath.Gold(sum) + " altın");
    }
}

/// <summary>
/// Profil başına kalıcı tezgâh satış geçmişi (bu bilgisayarda, JSON). Okunamayan dosya silinmez;
/// geçmiş o oturumda boş başlar ve <see cref="LoadError"/> nedeni söyler.
/// </summary>
internal sealed class StallSalesHistory
{
    /// <summary>
    /// When exceeded, the oldest entries are dropped first.
    /// </summary>
    private const int Capacity = 5000;
    private readonly List<StallSaleView> _items = new();

    public StallSalesHistory(Guid profileId)
    {
        // One file per profile. The N format gives the id as 32 hex digits without hyphens.
        FilePath = Path.Combine(AppPaths.Manager, $"stall-sales-{profileId:N}.json");
        try
        {
            if (File.Exists(FilePath))
                _items.AddRange(JsonSerializer.Deserialize<List<StallSaleView>>(File.ReadAllText(FilePath)) ?? []);
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            // A set LoadError blocks every Save, so for this session Merge and Clear change memory
            // only.
            LoadError = e.Message;
        }
    }

    public string FilePath { get; }
    public string? LoadError { get; }
    public IReadOnlyList<StallSaleView> Items => _items;

    /// <summary>Görülmemiş satışları ekler ve döndürür (zaman, yer, alıcı, eşya, adet ile).</summary>
    public IReadOnlyList<StallSaleView> Merge(IReadOnlyList<StallSaleView> sales)
    {
        // Fresh keys are added to the same set, so duplicates within one batch are dropped as
        // well.
        var known = _items.Select(Key).ToHashSet();
        var fresh = sales.Where(s => known.Add(Key(s))).ToList();
        // An empty batch neither changes the list nor writes the file.
        if (fresh.Count == 0) return fresh;
        _items.AddRange(fresh);
        // Keeps the newest Capacity entries, assuming appended order is oldest first. For example,
        // 4990 + 20 = 5010, so the first 10 are removed.
        if (_items.Count > Capacity) _items.RemoveRange(0, _items.Count - Capacity);
        Save();
        return fresh;
    }

    public void Clear()
    {
        _items.Clear();
        Save();
    }

    /// <summary>
    /// Two sales with the same time, slot, buyer, item and amount are treated as one.
    /// </summary>
    private static (DateTime, byte, string, uint, int) Key(StallSaleView s) => (s.Utc, s.StallSlot, s.Buyer, s.ItemId, s.Amount);

    private void Save()
    {
        // Okunamayan dosyanın üstüne yazılmaz.
        if (LoadError is not null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Writing to a temp file and then moving it means an interrupted write leaves the
            // previous file in place.
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(_items));
            File.Move(temp, FilePath, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A write failure is only traced. The in-memory history is kept.
            System.Diagnostics.Trace.WriteLine("Tezgâh satış geçmişi yazılamadı: " + e.Message);
        }
    }
}

/// <summary>Referans verisindeki beceri sayısını tanı günlüğüne yazar.</summary>
internal static class SkillRefDiag
{
    public static void Log(RefData? refs) =>
        System.Diagnostics.Trace.WriteLine(refs is null
            ? "Beceri referansı: Media.pk2 referans verisi yüklenemedi."
            : string.Format(CultureInfo.InvariantCulture, "Beceri referansı: {0} beceri yüklendi.", refs.Skills.Count));
}
