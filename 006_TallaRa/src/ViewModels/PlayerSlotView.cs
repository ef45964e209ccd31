using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>One place on the doll: what fills it, and how to show it.</summary>
public sealed class PlayerSlotView : ObservableObject
{
    /// <summary>Mark shown when the empty state is unknown.</summary>
    public const string NotSentMark = "?";
    /// <summary>Mark shown when the slot may be empty.</summary>
    public const string UncertainMark = "!";
    /// <summary>Mark shown when the item's icon could not be found.</summary>
    public const string IconMissingMark = "▣";

    /// <summary>
    /// When this is null the card is built from ItemTooltipSources.None and never waits for
    /// loading.
    /// </summary>
    private readonly IItemTooltipSources? _sources;
    /// <summary>
    /// The readiness continuation runs on the thread pool, so this decides where RefreshTooltip
    /// actually runs. The public constructor runs it inline on that thread.
    /// </summary>
    private readonly Action<Action> _post;
    /// <summary>The reason this state exists, kept for the tooltip.</summary>
    public string Reason { get; private set; } = string.Empty;
    /// <summary>A slot without tooltip sources; posted work runs at once.</summary>
    public PlayerSlotView(PlayerSlotInfo info)
        : this(info, null, a => a())
    {
    }

    /// <summary>
    /// A cached card is valid only while _tipTicket equals Ticket. Ticket starts at 0 and only
    /// grows, so -1 means nothing is cached.
    /// </summary>
    private ItemTooltipModel? _tip;
    private int _tipTicket = -1;
    /// <summary>
    /// This records the ticket a readiness wait was already hooked for, so repeated reads attach
    /// only one continuation.
    /// </summary>
    private int _tipWaitTicket = -1;

    internal PlayerSlotView(PlayerSlotInfo info, IItemTooltipSources? sources, Action<Action> post)
    {
        Info = info;
        _sources = sources;
        _post = post;
    }

    /// <summary>Where this slot is and what it is called.</summary>
    public PlayerSlotInfo Info { get; }
    /// <summary>The slot being shown.</summary>
    public PlayerSlotKind Kind => Info.Kind;
    /// <summary>Short caption, shown when there is no item.</summary>
    public string Caption => Info.Caption;
    /// <summary>The caption the shared cell template shows.</summary>
    public string ShortCaption => Info.Caption;
    /// <summary>The caption shows while no item fills the slot.</summary>
    public bool ShowCaption => Item is null;
    /// <summary>An equipped item in the unit info carries no stack amount, so the cell shows none.</summary>
    public string AmountText => string.Empty;
    /// <summary>What is known about the slot.</summary>
    public PlayerSlotState State { get; private set; }
    /// <summary>The item occupying it, when there is one.</summary>
    public EquippedItemView? Item { get; private set; }
    /// <summary>The rendered icon; null when missing or unreadable.</summary>
    public ImageSource? Image { get; private set; }
    /// <summary>True when the slot is filled but its icon is missing.</summary>
    public bool IconMissing { get; private set; }
    /// <summary>True while the icon is being fetched; does not invalidate tooltips.</summary>
    public bool IconLoading { get; private set; }
    /// <summary>Whether the current player's item level makes it unusable.</summary>
    public bool Dimmed { get; private set; }
    /// <summary>The fetch that is currently allowed to deliver its icon.</summary>
    public int Ticket { get; private set; }
    /// <summary>True when an item is in the slot.</summary>
    public bool IsFilled => State == PlayerSlotState.Filled;
    /// <summary>True for a rare item (SOX).</summary>
    public bool Rare => Item?.Rare == true;

    /// <summary>Corner mark over the cell.</summary>
    public string Mark => State switch
    {
        PlayerSlotState.NotSent => NotSentMark,
        PlayerSlotState.Uncertain => UncertainMark,
        PlayerSlotState.Filled when IconMissing => IconMissingMark,
        _ => string.Empty,
    };

    /// <summary>The `+N` suffix for an upgradeable item, otherwise empty.</summary>
    public string PlusText =>
        Item is { T2: 1 } i && i.Plus > 0 ? "+" + i.Plus : string.Empty;

    /// <summary>The cell's tooltip text.</summary>
    public string ToolTipText => PlayerEquipmentMap.ToolTip(Info, State, Item, Reason, IconMissing);

    /// <summary>How many actual card rebuilds this slot has done.</summary>
    public int TooltipBuilds { get; private set; }

    /// <summary>The cell's styled card. Rebuilt only when an input changes;
    /// an empty slot is a plain message.</summary>
    public ItemTooltipModel Tooltip
    {
        get
        {
            // SetDimmed and ApplyIcon reset _tipTicket without bumping Ticket. That forces a
            // rebuild here while a running icon fetch stays valid.
            if (_tip is not null && _tipTicket == Ticket) return _tip;
            var cache = _sources?.Current ?? ItemTooltipSources.None;
            var model = State == PlayerSlotState.Filled && Item is { } item
                ? ItemTooltipBuilder.ForItem(item, cache, ItemTooltipInstance.FromSpawn(item),
                    Image, IconMissing, Dimmed)
                : ItemTooltipBuilder.ForSlot(Info.Title, State, Reason);
            _tip = model;
            _tipTicket = Ticket;
            TooltipBuilds++;

            // While the sources are still loading the card cannot be
            // complete; rebuild it once they are ready.
            if (!model.Complete && cache.Loading && _sources is not null
                && _tipWaitTicket != Ticket)
            {
                _tipWaitTicket = Ticket;
                // The ticket is captured now, so a wait that outlives a new player pick does
                // nothing when it fires.
                var ticket = Ticket;
                _sources.Ready.ContinueWith(_ => _post(() => RefreshTooltip(ticket)),
                    CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
            return model;
        }
    }

    private void RefreshTooltip(int ticket)
    {
        // This is dropped if the slot has moved on, or if the card was already rebuilt complete in
        // the meantime.
        if (ticket != Ticket || _tip is not { Complete: false }) return;
        _tipTicket = -1;
        OnPropertyChanged(nameof(Tooltip));
    }

    /// <summary>
    /// It returns the new ticket. The icon fetch must pass it back to ApplyIcon to be accepted.
    /// </summary>
    internal int Set(PlayerSlotFill fill)
    {
        State = fill.State;
        Item = fill.Item;
        Reason = fill.Reason;
        Image = null;
        IconMissing = false;
        IconLoading = false;
        // A new ticket invalidates any fetch already in flight for this
        // slot, so a stale icon can never show over a newly chosen player.
        Ticket++;
        RaiseAll();
        return Ticket;
    }

    /// <summary>
    /// This also bumps Ticket, so icons still loading for the previous player are dropped.
    /// </summary>
    internal void Clear() =>
        Set(new PlayerSlotFill(Info, PlayerSlotState.None, null, string.Empty));

    /// <summary>
    /// Only IconLoading is raised, not Tooltip, so the cached card survives the start of a fetch.
    /// </summary>
    internal void BeginIcon()
    {
        IconLoading = true;
        OnPropertyChanged(nameof(IconLoading));
    }

    internal void SetDimmed(bool dimmed)
    {
        // An unchanged value returns early so the card is not rebuilt for nothing.
        if (Dimmed == dimmed) return;
        Dimmed = dimmed;
        _tipTicket = -1;
        OnPropertyChanged(nameof(Dimmed));
        OnPropertyChanged(nameof(Tooltip));
    }

    internal bool ApplyIcon(int ticket, ImageSource? image)
    {
        // A fetch that lost the race to a newer player pick, or whose
        // slot has since emptied, is dropped rather than painted.
        if (ticket != Ticket || State != PlayerSlotState.Filled) return false;
        Image = image;
        // A fetch that delivers no image marks the icon missing, which shows the ▣ corner mark.
        IconMissing = image is null;
        IconLoading = false;
        _tipTicket = -1;
        RaiseAll();
        return true;
    }

    /// <summary>
    /// Mark, PlusText, IsFilled, Rare, ShowCaption and ToolTipText are computed from other state, so they are
    /// raised here too. Dimmed is raised only by SetDimmed.
    /// </summary>
    private void RaiseAll()
    {
        OnPropertyChanged(nameof(State));
        OnPropertyChanged(nameof(Item));
        OnPropertyChanged(nameof(Reason));
        OnPropertyChanged(nameof(Image));
        OnPropertyChanged(nameof(IconMissing));
        OnPropertyChanged(nameof(IconLoading));
        OnPropertyChanged(nameof(IsFilled));
        OnPropertyChanged(nameof(Rare));
        OnPropertyChanged(nameof(ShowCaption));
        OnPropertyChanged(nameof(Mark));
        OnPropertyChanged(nameof(PlusText));
        OnPropertyChanged(nameof(ToolTipText));
        OnPropertyChanged(nameof(Tooltip));
    }
}
