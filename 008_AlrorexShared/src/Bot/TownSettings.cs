/*
 * Holds serializable settings for a bot's town routine: a buy list, repair mode, walking and
 * stuck-handling timings, and guild storage options, plus small trade and point records.
 * TownSettings.Validate checks the numeric options and every buy entry, appending one message per
 * broken rule to a list the caller supplies instead of throwing, so all problems surface at once.
 * Properties marked JsonIgnore are excluded from JSON reading and writing.
 */
using System.Text.Json.Serialization;

namespace Alrorex.Shared.Bot;

public sealed record BuyItem
{
    public BuyMode Mode { get; set; }
    public uint ItemId { get; set; }
    public string CodeName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Level { get; set; }
    public int TargetAmount { get; set; }
    public int FromLevel { get; set; }
    public bool Once { get; set; }
    public bool Enabled { get; set; } = true;
    public string Icon { get; set; } = string.Empty;
    /// <summary>
    /// Excluded from JSON, so these status texts are never saved or loaded with the item.
    /// </summary>
    [JsonIgnore] public string? OnceStatus { get; set; }
    [JsonIgnore] public string? PlanStatus { get; set; }
    /// <summary>
    /// Any mode other than PerVisit gets the second label, so a newly added BuyMode value would
    /// also show the stock-fill text.
    /// </summary>
    [JsonIgnore] public string ModeText => Mode == BuyMode.PerVisit ? "Her turda" : "Stoka tamamla";
}

public sealed record TownSettings
{
    public bool Enabled { get; set; }
    public List<BuyItem> BuyList { get; set; } = [];
    public RepairMode Repair { get; set; }
    public bool RunAfterReturn { get; set; } = true;
    public bool StopIfBagFullWhileBuying { get; set; }
    public bool UseWalkDelay { get; set; } = true;
    public int WalkDelayMs { get; set; } = 1000;
    public bool BackIfStuck { get; set; } = true;
    public int BackIfStuckSeconds { get; set; } = 15;
    public bool ReturnIfStuck { get; set; }
    public int ReturnIfStuckSeconds { get; set; } = 90;
    public bool ReturnWhenCantContinue { get; set; }
    public bool SellExcessPotions { get; set; }
    public bool SellExcessAmmo { get; set; }
    public bool RandomizeWalk { get; set; }
    public int RandomizeWalkRange { get; set; } = 2;
    public bool DropItemsInTown { get; set; }
    public bool UseGuildStorage { get; set; }
    public bool GuildStorageSkipIfMemberNearby { get; set; } = true;
    public int GuildStorageEnterRetry { get; set; } = 3;

    /// <summary>
    /// Range checks on walk delay, stuck timers and walk randomization run only when their toggle
    /// is on, so a disabled option may hold any value, while the retry count is always checked.
    /// Example: BackIfStuck true with 2 seconds adds a message; false with 2 adds none.
    /// </summary>
    internal void Validate(List<string> e)
    {
        if (UseWalkDelay && (WalkDelayMs < 0 || WalkDelayMs > 10000))
        {
            e.Add("Şehir rotası yürüme gecikmesi 0–10000 ms olmalı.");
        }
        if (BackIfStuck && (BackIfStuckSeconds < 3 || BackIfStuckSeconds > 300))
        {
            e.Add("Takılınca geri gitme süresi 3–300 sn olmalı.");
        }
        if (ReturnIfStuck && (ReturnIfStuckSeconds < 10 || ReturnIfStuckSeconds > 600))
        {
            e.Add("Takılırsa dönüş süresi 10–600 sn olmalı.");
        }
        if (RandomizeWalk && (RandomizeWalkRange < 1 || RandomizeWalkRange > 10))
        {
            e.Add("Yürüyüş koordinatı rastgele sapması 1–10 birim olmalı.");
        }
        if (GuildStorageEnterRetry is < 0 or > 10)
        {
            e.Add("Guild deposuna giriş yeniden deneme sayısı 0–10 olmalı.");
        }
        // Each entry is checked on its own, so one item can add up to three messages; an empty
        // list adds none.
        foreach (var b in BuyList)
        {
            if (b.ItemId == 0)
            {
                e.Add($"Satın al: '{b.Name}' doğrulanmış eşya kimliği içermiyor.");
            }
            if (b.TargetAmount is < 1 or > 10000)
            {
                e.Add($"Satın al: '{b.Name}' miktarı 1–10000 olmalı.");
            }
            if (b.FromLevel is < 0 or > 140)
            {
                e.Add($"Satın al: '{b.Name}' asgari seviye 0–140 olmalı.");
            }
        }
        // Duplicates are matched by ItemId alone, so two entries with ItemId 0 add this message on
        // top of their two missing-ID messages.
        if (BuyList.GroupBy(b => b.ItemId).Any(g => g.Count() > 1))
        {
            e.Add("Satın al: aynı eşya listede birden fazla kez var.");
        }
    }
}

public sealed record TradeSettings
{
    public bool ShowRequests { get; set; }
}

public sealed record AreaPoint
{
    public float X { get; set; }
    public float Y { get; set; }
}
