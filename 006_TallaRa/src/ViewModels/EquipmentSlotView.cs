/*
 * One equipment slot as the preview shows it: its state, item and icon, plus two tooltip forms,
 * the plain-text ToolTipText and the richer Tooltip model. The preview model drives it through
 * SameContent, Set, SetNote, BeginIcon and ApplyIcon. Set bumps Ticket, so icon results and
 * tooltip refreshes tagged with an older ticket are ignored. Tooltip is built on demand and cached
 * until the ticket or the data note changes, or until ApplyIcon clears the cache. While tooltip
 * sources are still loading, it waits for them once per ticket and then, through the post
 * callback, signals a rebuild.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Alrorex.GameData;
using TallaRa.Services;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

public sealed class EquipmentSlotView : ObservableObject
{
    public const string UnknownMark = "?";
    public const string MismatchMark = "!";
    public const string IconMissingMark = "▣";

    public string Reason { get; private set; } = string.Empty;
    public string DataNote { get; private set; } = string.Empty;

    /// <summary>
    /// _tipTicket is the ticket the cached tooltip was built for, where -1 forces a rebuild;
    /// _tipWaitTicket keeps more than one wait from being registered per ticket.
    /// </summary>
    private int _tipTicket = -1, _tipWaitTicket = -1;  // kurulan ipucu / bekleme sözü
    /// <summary>
    /// Counts SetNote changes; comparing it with _tipNoteVersion rebuilds the tooltip when only the
    /// data note changed.
    /// </summary>
    private int _noteVersion;
    private int _tipNoteVersion = -1;                  // kaynak notuyla kurulan ipucu
    private ItemTooltipModel? _tip;

    internal EquipmentSlotView(EquipmentSlotInfo info, IItemTooltipSources? sources,
        Action<Action>? post)
    {
        this.Info = info;
        _sources = sources;
        _post = post;
    }

    private readonly IItemTooltipSources? _sources;
    private readonly Action<Action>? _post;

    public EquipmentSlotInfo Info { get; }
    public byte Slot => Info.Slot;
    public string SlotStatus => $"yer {Info.Slot}";
    public string Caption => Info.Caption;
    public string ShortCaption => Info.Short;
    public string Title => Info.Title;
    /// <summary>
    /// Suppressed for the first entry, so only groups after the first are marked as starting.
    /// </summary>
    public bool IsGroupStart => Info.GroupStart && !Info.First;

    public EquipmentSlotState State { get; private set; }
    public ItemView? Item { get; private set; }
    public ImageSource? Image { get; private set; }
    /// <summary>Görsel yok: simge yolu geçersiz ya da yüklenemedi.</summary>
    public bool IconMissing { get; private set; }
    public bool IconLoading { get; private set; }
    public int Ticket { get; private set; }
    public int TooltipBuilds { get; private set; }

    public bool HasItem => Item is not null;
    /// <summary>
    /// An unknown item is never shown as rare, even if its view says it is.
    /// </summary>
    public bool Rare => Item?.Rare == true && State != EquipmentSlotState.Unknown;
    public bool ShowCaption => Item is null;

    /// <summary>
    /// A filled slot gets the missing-icon mark only after ApplyIcon has set IconMissing.
    /// </summary>
    public string Mark => State switch
    {
        EquipmentSlotState.Unknown => UnknownMark,
        EquipmentSlotState.Mismatch => MismatchMark,
        EquipmentSlotState.Filled when IconMissing => IconMissingMark,
        _ => string.Empty
    };

    /// <summary>
    /// Shown only for filled or mismatched slots whose item has T2 1 and a positive OptLevel; for
    /// example, OptLevel 7 gives "+7".
    /// </summary>
    public string PlusText => State is EquipmentSlotState.Filled or EquipmentSlotState.Mismatch
                              && Item is { T2: 1, OptLevel: > 0 } item
        ? $"+{item.OptLevel}"
        : string.Empty;

    /// <summary>
    /// Shown only when T2 is 3 and Amount is above zero, with Turkish group separators, so 12500
    /// becomes "12.500".
    /// </summary>
    public string AmountText => State is EquipmentSlotState.Filled or EquipmentSlotState.Mismatch
                                && Item?.T2 == 3
                                && Item.Amount > 0
        ? Item.Amount.ToString("N0", CultureInfo.GetCultureInfo("tr-TR"))
        : string.Empty;

    /// <summary>
    /// Non-item states show the title and reason; every other state lists the item details, or just
    /// the title if there is no item.
    /// </summary>
    public string ToolTipText => State switch
    {
        EquipmentSlotState.NoData => $"{Title}{Environment.NewLine}Veri yok: {Reason}",
        EquipmentSlotState.Empty => $"{Title}: Yuva boş{Environment.NewLine}{Capital(Reason)}.",
        EquipmentSlotState.Unknown => $"{Title}: Bilinmeyen eşya{Environment.NewLine}{Capital(Reason)}.",
        _ => Item is { } item ? ItemText(item) : Title
    };

    /// <summary>
    /// Lines keep a fixed order: title, name with plus level, durability and its source, magic
    /// option count, amount, rarity, mismatch reason, code and id, then the missing-icon note, each
    /// added only when it applies.
    /// </summary>
    private string ItemText(ItemView item)
    {
        var lines = new List<string> { Title,
            item.OptLevel > 0 && item.T2 == 1 ? $"{item.Name} (+{item.OptLevel})" : item.Name };
        if (item.DurabilityText.Length > 0)
            lines.Add("Dayanıklılık: " + item.DurabilityText
                      + (item.DurabilitySourceText.Length > 0 ? " (" + item.DurabilitySourceText + ")" : string.Empty));
        if (item.T2 == 1 && item.MagicOptions > 0)
            lines.Add($"Blue (sihirli seçenek): {item.MagicOptions} adet");
        if (item.T2 == 3)
            lines.Add("Adet: " + item.Amount.ToString("N0", CultureInfo.GetCultureInfo("tr-TR")));
        if (item.Rare) lines.Add("SOX (nadir)");
        if (State == EquipmentSlotState.Mismatch) lines.Add($"Beklenmeyen tür: {Reason}.");
        lines.Add($"Kod: {item.Code} · kimlik {item.ItemId}");
        if (IconMissing) lines.Add("Simge bulunamadı (Media.pk2'de yok ya da okunamadı).");
        return string.Join(Environment.NewLine, lines);
    }

    public ItemTooltipModel Tooltip
    {
        get
        {
            // The cache is reused only while Ticket and _noteVersion match what it was built from;
            // ApplyIcon and RefreshTooltip force a rebuild by setting _tipTicket to -1.
            if (_tip is not null && _tipTicket == Ticket && _tipNoteVersion == _noteVersion)
                return _tip;
            var sources = _sources?.Current ?? ItemTooltipSources.None;
            var tip = Build(sources);
            _tip = tip;
            _tipTicket = Ticket;
            _tipNoteVersion = _noteVersion;
            TooltipBuilds++;
            // An incomplete tooltip built while sources are loading registers one wait per ticket,
            // so repeated reads do not stack continuations.
            if (!tip.Complete && sources.Loading && _sources is { } waits
                && _tipWaitTicket != Ticket)
            {
                var ticket = _tipWaitTicket = Ticket;
                // With no post callback the wait completes without any refresh.
                waits.Ready.ContinueWith(_ => _post?.Invoke(() => RefreshTooltip(ticket)),
                    CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
            return tip;
        }
    }

    private ItemTooltipModel Build(ItemTooltipSources sources)
    {
        // NoData and Empty get a fixed non-item tooltip; every other state goes to the item
        // builder, which assumes Item is set.
        switch (State)
        {
            case EquipmentSlotState.NoData:
                return new ItemTooltipModel
                {
                    Title = Title, IsItem = false,
                    Lines = [new ItemTooltipLine(ItemTooltipLineKind.Unknown, "Veri yok"),
                        new ItemTooltipLine(ItemTooltipLineKind.Note, Reason)]
                };
            case EquipmentSlotState.Empty:
                var lines = new List<ItemTooltipLine>
                {
                    new ItemTooltipLine(ItemTooltipLineKind.Text, "Yuva boş"),
                    new ItemTooltipLine(ItemTooltipLineKind.Note, Capital(Reason) + ".")
                };
                // The empty-slot tooltip shows the data note only when there is one.
                if (DataNote.Length > 0)
                    lines.Add(new ItemTooltipLine(ItemTooltipLineKind.Note, DataNote + "."));
                return new ItemTooltipModel { Title = Title, IsItem = false, Lines = lines };
            default:
                return Build(Item!, sources);
        }
    }

    private ItemTooltipModel Build(ItemView item, ItemTooltipSources sources)
    {
        var title = $"Yuva: {Title}";
        // The slot title, mismatch reason and data note travel as instance notes next to the item.
        var notes = new List<string> { title };
        if (State == EquipmentSlotState.Mismatch) notes.Add($"Beklenmeyen tür: {Reason}.");
        if (DataNote.Length > 0) notes.Add(DataNote + ".");
        return ItemTooltipBuilder.ForItem(ToEquipped(item, sources.Refs),
            sources, ItemTooltipInstance.FromInventory(item, notes), Image, IconMissing);
    }

    /// <summary>
    /// Items that EquipmentSlotMap does not know keep id, slot, type codes and required level,
    /// while name, code, icon, plus level, degree and rarity are blanked or zeroed. Degree is
    /// looked up by item id and falls back to 0 when refs or the entry is missing.
    /// </summary>
    internal static EquippedItemView ToEquipped(ItemView item, RefData? refs)
    {
        var known = EquipmentSlotMap.IsKnown(item);
        return new EquippedItemView(item.ItemId,
            known && item.T2 == 1 ? item.OptLevel : (byte)0, false, item.Slot,
            known, known ? item.Name : string.Empty, known ? item.Code : string.Empty,
            known ? item.Icon : string.Empty, item.T1, item.T2, item.T3, item.T4,
            known ? refs?.Item(item.ItemId)?.Degree ?? 0 : 0, item.ReqLevel,
            known && item.Rare);
    }

    private void RefreshTooltip(int ticket)
    {
        // Does nothing if the slot has newer content, has no cached tooltip, or its tooltip has
        // already become complete.
        if (ticket != Ticket || _tip is null || _tip.Complete) return;
        _tipTicket = -1;
        // The cleared _tipTicket makes the next read of Tooltip rebuild from the now-ready
        // sources.
        OnPropertyChanged(nameof(Tooltip));
    }

    internal bool SameContent(EquipmentSlotFill fill)
        => State == fill.State && Equals(Item, fill.Item) && Reason == fill.Reason;

    internal int Set(EquipmentSlotFill fill, string dataNote)
    {
        State = fill.State; Item = fill.Item; Reason = fill.Reason; DataNote = dataNote;
        // The icon is always cleared, so a changed slot shows no image until ApplyIcon arrives
        // with the returned ticket.
        Image = null; IconMissing = false; IconLoading = false;
        // Bumping the ticket rejects pending icon results and tooltip waits for the previous
        // content, and it invalidates the cached tooltip.
        Ticket++;
        RaiseAll();
        return Ticket;
    }

    internal bool SetNote(string dataNote)
    {
        // Returns false and raises nothing when the note is unchanged; otherwise _noteVersion
        // rises so the tooltip is rebuilt on the next read.
        if (DataNote == dataNote) return false;
        DataNote = dataNote;
        _noteVersion++;
        OnPropertyChanged(nameof(DataNote));
        OnPropertyChanged(nameof(Tooltip));
        return true;
    }

    internal void BeginIcon()
    {
        IconLoading = true; OnPropertyChanged(nameof(IconLoading));
    }

    internal bool ApplyIcon(int ticket, ImageSource? image)
    {
        // Rejects stale tickets and slots whose item is gone or unknown, so an old load never
        // overwrites the icon of newer content.
        if (ticket != Ticket || Item is null || State == EquipmentSlotState.Unknown) return false;
        Image = image;
        IconMissing = image is null;
        IconLoading = false;
        _tipTicket = -1;       // ipucu simgeyi de gösterir: yeniden kurulsun
        RaiseAll();
        return true;
    }

    private void RaiseAll()
    {
        OnPropertyChanged(nameof(State)); OnPropertyChanged(nameof(Item));
        OnPropertyChanged(nameof(Reason)); OnPropertyChanged(nameof(DataNote));
        OnPropertyChanged(nameof(Image)); OnPropertyChanged(nameof(IconMissing));
        OnPropertyChanged(nameof(IconLoading)); OnPropertyChanged(nameof(HasItem));
        OnPropertyChanged(nameof(Rare)); OnPropertyChanged(nameof(ShowCaption));
        OnPropertyChanged(nameof(Mark)); OnPropertyChanged(nameof(PlusText));
        OnPropertyChanged(nameof(AmountText)); OnPropertyChanged(nameof(ToolTipText));
        OnPropertyChanged(nameof(Tooltip));
    }

    private static string Capital(string s)
        => s.Length == 0 ? s : char.ToUpper(s[0], CultureInfo.GetCultureInfo("tr-TR")) + s[1..];
}
