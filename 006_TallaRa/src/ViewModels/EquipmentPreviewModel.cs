/*
 * Keeps the equipment preview's slot views in step with published equipment snapshots, and tracks
 * the panel's collapse and layout state. Show turns a snapshot into one fill per slot through
 * EquipmentSlotMap.Build and leaves unchanged slots alone. For each changed slot it resets the
 * slot and starts an icon load, whose result comes back through the injected post callback. Each
 * slot's ticket lets a late icon result be dropped once the slot holds newer content. Publishes,
 * SlotChanges and IconRequests accumulate over the model's lifetime, while IconsSettled waits only
 * for the icon loads started by the latest Show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using TallaRa.Services;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

public sealed class EquipmentPreviewModel : ObservableObject
{
    public const string NoDataSummary = "veri yok";

    public const string Intro
        = "Kuşanılmış ekipman (envanter yer 0–12; relic yerleri 13–16 gösterilmez). "
          + "Veri Çanta tablosuyla AYNI Worker görüntüsünden: yalnız ilk gösterimde ve "
          + "Yenile ile değişir, olağan anlık görüntüler değiştirmez; tablo güncel değilse "
          + "önizleme de soluktur. "
          + $"Düz kutu: yuva boş; '{EquipmentSlotView.UnknownMark}': Worker'ın referansında "
          + $"olmayan eşya; '{EquipmentSlotView.MismatchMark}': yerde beklenmeyen tür "
          + $"(eşya sunucunun bildirdiği yerde gösterilir); '{EquipmentSlotView.IconMissingMark}': "
          + "simge bulunamadı. Simgenin üzerine gelince eşya ipucu (Media.pk2 temel değerleri "
          + "ayrı başlıkta; Manager'a gelmeyen değerler 'Bilgi alınamadı').";

    private readonly Func<string, Task<ImageSource?>> _loadIcon;
    /// <summary>
    /// Icon continuations hand their results to this callback; the model from Empty passes one that
    /// runs the action inline.
    /// </summary>
    private readonly Action<Action> _post;
    /// <summary>
    /// Holds only the icon continuations started by the latest Show, because Show clears it before
    /// starting new ones.
    /// </summary>
    private readonly List<Task> _pending = [];
    private bool _isExpanded = true;
    private bool _roomForTiles = true;

    public EquipmentPreviewModel(
        Func<string, Task<ImageSource?>> loadIcon, Action<Action> post,
        IItemTooltipSources? tooltipSources = null)
    {
        this._loadIcon = loadIcon;
        this._post = post;
        // Show pairs Slots[i] with fills[i] by index, so this order must match the order Build
        // returns; the list is never replaced, so bindings to these slot views stay valid.
        this.Slots = EquipmentSlotMap.Slots.Select(s => new EquipmentSlotView(s, tooltipSources, post)).ToList();
        this.SummaryText = NoDataSummary;
        FrameNote = Intro;
        // Version stays -1 until the first Show, and Clear keeps whatever Version was last shown.
        Version = -1;
    }

    /// <summary>Veri gelmeden gösterilen boş önizleme: simge yüklemez, işleri olduğu yerde çalıştırır.</summary>
    public static EquipmentPreviewModel Empty() => new(_ => Task.FromResult<ImageSource?>(null), action => action());

    public IReadOnlyList<EquipmentSlotView> Slots { get; }

    /// <summary>
    /// Looks up by slot number, not list index; First throws if no view has that number.
    /// </summary>
    public EquipmentSlotView this[int slot] => this.Slots.First(s => s.Slot == slot);

    public bool HasData { get; private set; }
    public int FilledCount { get; private set; }
    public string SummaryText { get; private set; }
    public string FrameNote { get; private set; }
    public long Version { get; private set; }
    public int Publishes { get; private set; }
    public int SlotChanges { get; private set; }
    public int IconRequests { get; private set; }
    /// <summary>
    /// Summed across every slot on each read, so it always reports current totals.
    /// </summary>
    public int TooltipBuilds => this.Slots.Sum(s => s.TooltipBuilds);

    public bool IsExpanded
    {
        get => _isExpanded;
        // RaiseLayout runs only on a real change, because SetProperty returns false when the value
        // is equal.
        set { if (SetProperty(ref _isExpanded, value)) RaiseLayout(); }
    }

    public bool RoomForTiles
    {
        get => _roomForTiles;
        set { if (SetProperty(ref _roomForTiles, value)) RaiseLayout(); }
    }

    /// <summary>
    /// Tiles show only when the user has the panel expanded and the host reports enough height;
    /// either flag alone hides them.
    /// </summary>
    public bool ShowTiles => IsExpanded && RoomForTiles;

    /// <summary>
    /// Empty while tiles show; otherwise the summary plus a note: the too-low note when still
    /// expanded (so RoomForTiles is false), else the collapsed note.
    /// </summary>
    public string CollapsedText => ShowTiles
        ? string.Empty
        : (IsExpanded ? SummaryText + " · sekme alçak: yuvalar gizlendi, tablo yerini korur"
            : SummaryText + " · önizleme gizli (▾ ile açılır)");

    /// <summary>
    /// Toggling is disabled while there is no room, because the tiles would stay hidden whatever
    /// IsExpanded says.
    /// </summary>
    public bool CanToggle => RoomForTiles;

    public string ToggleTooltip => RoomForTiles
        ? (IsExpanded ? "Ekipman önizlemesini gizle (Çanta tablosuna yer açılır)."
            : "Ekipman önizlemesini göster.")
        : "Sekme alçak: yuvalar Çanta tablosu yerini korusun diye kendiliğinden gizlendi. "
          + "Pencereyi büyütün ya da alttaki günlük alanını küçültün.";

    public void Show(IReadOnlyList<ItemView>? equipment, long version,
        string dataNote, string noDataReason)
    {
        this.Version = version;
        Publishes++;
        // Earlier continuations are dropped from the wait list; their results still reach
        // ApplyIcon but are rejected there once the slot's ticket has moved on.
        _pending.Clear();
        var fills = EquipmentSlotMap.Build(equipment, noDataReason);
        for (var i = 0; i < this.Slots.Count; i++)
        {
            var slot = this.Slots[i];
            var fill = fills[i];
            if (slot.SameContent(fill))
            {
                // Aynı içerik: ikona da ipucuna da dokunma; yalnız tablo değişince kaynak
                // notu yetişsin. Yuva yeniden hesaplanmadığı için ipucu da aynen kalır.
                slot.SetNote(dataNote);
                continue;
            }

            // Set bumps the slot's ticket, and that ticket travels with the icon load so only the
            // matching result is applied.
            SlotChanges++;
            var ticket = slot.Set(fill, dataNote);
            var item = fill?.Item;
            // Slots without an item, and unknown items, request no icon; Set has already cleared
            // their image.
            if (item is null || fill!.State == EquipmentSlotState.Unknown) continue;
            // A value that is not an icon path is reported at once as a missing icon and is not
            // counted as a request.
            if (!IconLoader.IsIconPath(item.Icon)) { slot.ApplyIcon(ticket, null); continue; }
            slot.BeginIcon();
            IconRequests++;
            Task<ImageSource?> load;
            // A synchronous throw of these kinds is treated like a failed load, so the slot ends
            // with IconMissing set instead of staying in the loading state.
            try { load = _loadIcon(item.Icon); }
            catch (Exception e) when (e is System.IO.IOException
                or InvalidOperationException or ArgumentException) { load = Task.FromResult<ImageSource?>(null); }
            // Runs on whichever thread completed the load and hands the result to _post; a faulted
            // or cancelled load becomes a null image.
            _pending.Add(load.ContinueWith(t =>
            {
                // Bayat bilet yuvadaki yeni eşyanın simgesini ezmez.
                var image = t.IsCompletedSuccessfully ? t.Result : null;
                _post(() => slot.ApplyIcon(ticket, image));
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
               TaskScheduler.Default));
        }

        HasData = equipment is not null;
        // Counted from the fills, not from changed slots only; for example 4 items among 13 slots
        // gives "4/13 dolu".
        FilledCount = fills.Count(f => f.Item is not null);
        SummaryText = HasData ? $"{FilledCount}/{this.Slots.Count} dolu" : NoDataSummary;
        FrameNote = HasData ? $"{Intro}{Environment.NewLine}Kaynak: {dataNote}."
            : $"{Intro}{Environment.NewLine}Veri yok: {noDataReason}";
        // These properties have private setters that do not notify, so their change events are
        // raised here once all values are final.
        OnPropertyChanged(nameof(HasData));
        OnPropertyChanged(nameof(FilledCount));
        OnPropertyChanged(nameof(SummaryText));
        OnPropertyChanged(nameof(FrameNote));
        OnPropertyChanged(nameof(CollapsedText));
    }

    /// <summary>
    /// Passing a null list makes HasData false and shows the no-data summary with the reason, while
    /// Version stays as it was.
    /// </summary>
    public void Clear(string reason) => Show(null, Version, string.Empty, reason);

    /// <summary>
    /// Copies the list so a later Show does not change this wait; it completes when each
    /// continuation has called _post, not necessarily when the posted action has run.
    /// </summary>
    public Task IconsSettled() => Task.WhenAll(_pending.ToArray());

    private void RaiseLayout()
    {
        // Announces every property derived from IsExpanded and RoomForTiles.
        OnPropertyChanged(nameof(ShowTiles));
        OnPropertyChanged(nameof(CollapsedText));
        OnPropertyChanged(nameof(CanToggle));
        OnPropertyChanged(nameof(ToggleTooltip));
    }
}
