using CommunityToolkit.Mvvm.ComponentModel;
using Alrorex.GameData;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>Parşömen kataloğundaki tek satır: kataloğun ad+ikonu,
/// kısa kullanım notu ve çantada şu an kaç adet olduğu.
/// Yalnız okunur gösterimdir.</summary>
public sealed partial class ScrollCatalogRow : ObservableObject
{
    public ScrollCatalogRow(ScrollItem item, int bagAmount, bool bagKnown)
    {
        Item = item;
        _bagAmount = bagAmount;
        _bagKnown = bagKnown;
    }

    public ScrollItem Item { get; }
    public uint ItemId => Item.ItemId;
    public string Name => Item.Name;
    public string Icon => Item.Icon;
    public string Category => Item.Category;
    public string EffectText => Item.EffectText;
    public string DurationText => Item.DurationText;
    public string SupportText => ScrollViewLogic.SupportText(Item);
    public bool Supported => Item.Support.Supported;

    /// <summary>Çanta yenilendikçe yerinde güncellenen miktar; satır (ve üstündeki
    /// seçim) yeniden kurulmadan sayı tazelensin diye gözlemlenebilir tutulur.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BagText))]
    private int _bagAmount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BagText))]
    private bool _bagKnown;

    public string BagText => ScrollViewLogic.BagText(BagAmount, BagKnown);

    /// <summary>
    /// Each setter raises BagText on its own, so one refresh can notify BagText twice.
    /// </summary>
    internal void SetBag(int amount, bool known)
    {
        BagAmount = amount;
        BagKnown = known;
    }
}

/// <summary>Çantada olup kataloğa eşlenemeyen bir eşya: yeri, kimliği, adı, ikonu,
/// adedi, türü ve nedeni.</summary>
public sealed record UnmappedBagRow(byte Slot, uint ItemId, string Name, string Icon, int Amount, string TypeText, string Reason);

public sealed record StatsRow(string Metric, string Session, string Total, string PerHour);

/// <summary>Seçilebilir bir çanta kaydı (henüz satış listesinde değil) ve satış yasağının
/// nedeni. Buradaki sonuç önizlemedir; son denetim Worker'dadır.</summary>
public sealed record StallBagChoice(ItemView Item, string? Problem)
{
    /// <summary>
    /// The "+level" suffix appears only when OptLevel is above zero.
    /// </summary>
    public string Display => $"{Item.Name}{(Item.OptLevel > 0 ? $" +{Item.OptLevel}" : string.Empty)} ×{Item.Amount} (yer {Item.Slot})";
    public bool Sellable => Problem is null;
    public string StatusText => Problem ?? "satılabilir (önizleme; son denetim Worker'da)";
}

/// <summary>Açık satış kuralı düzenleme satırı — istenen miktar ve birim fiyat
/// düzenlenince toplam ve sorun gösterimi yerinde tazelenir. Düzenleme aynı
/// StallRule örneğine yazılır.</summary>
public sealed partial class StallRuleRow : ObservableObject
{
    private readonly Action _changed;

    public StallRuleRow(StallRule rule, Action changed)
    {
        Rule = rule;
        _changed = changed;
    }

    public StallRule Rule { get; }
    public uint ItemId => Rule.ItemId;
    public string Name => Rule.Name;
    public string Icon => Rule.Icon;

    public int Amount
    {
        get => Rule.Amount;
        set
        {
            // An unchanged value returns early, so no notifications are raised and the owner's
            // callback does not run.
            if (Rule.Amount == value) return;
            // The rule is written before the notifications, so TotalText and ProblemText read the
            // new value.
            Rule.Amount = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(TotalText));
            OnPropertyChanged(nameof(ProblemText));
            _changed();
        }
    }

    public ulong UnitPrice
    {
        get => Rule.Price;
        set
        {
            // An unchanged price returns early, so no notifications are raised and the owner's
            // callback does not run.
            if (Rule.Price == value) return;
            Rule.Price = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(TotalText));
            OnPropertyChanged(nameof(ProblemText));
            _changed();
        }
    }

    /// <summary>
    /// Total returns null when amount × price does not fit. The row then shows "taşma" instead of a
    /// number.
    /// </summary>
    public string TotalText => StallMath.Total(Amount, UnitPrice) is { } total ? StallMath.Gold(total) : "taşma";

    public string ProblemText => StallSettings.RuleProblem(Rule) ?? string.Empty;

    /// <summary>Çantadaki stok bilgisi; kullanıcının istediği Amount'tan ayrı tutulur.</summary>
    [ObservableProperty]
    private string _stockText = string.Empty;
}

/// <summary>Satış kaydı (grid için düzleştirilmiş, okunur sütunlar + toplam/birim
/// sütunları).</summary>
public sealed record StallSaleRow(
    DateTime Utc,
    uint ItemId,
    string Name,
    int Amount,
    ulong TotalPrice,
    string Buyer,
    string Source,
    string Icon)
{
    /// <summary>
    /// If Utc has an unspecified Kind, ToLocalTime treats it as UTC.
    /// </summary>
    public DateTime Local => Utc.ToLocalTime();
    public string TotalText => StallMath.Gold(TotalPrice);
    /// <summary>
    /// Guarding Amount &gt; 0 avoids dividing by zero. Integer division drops the remainder, so a
    /// total of 1000 for 3 items shows a unit price of 333.
    /// </summary>
    public string UnitText => Amount > 0 ? StallMath.Gold(TotalPrice / (ulong)Amount) : "—";
}
