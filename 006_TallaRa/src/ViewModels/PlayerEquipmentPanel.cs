/*
 * Holds the display state of a player equipment panel: slot views created once from
 * PlayerEquipmentMap.Slots, an observable list of other items, and header strings. Show compares
 * the incoming player with the id, name, parse flag and items remembered from the last rebuild.
 * Only when one of them differs does it call Rebuild, which fills each slot from
 * PlayerEquipmentMap.Build and starts icon loads whose results return through the post callback.
 * MarkOutOfView and Clear only change the header or empty the panel. SetHeader raises a change
 * notification only for values that actually differ. IconsSettled lets a caller await the icon
 * loads started since the last rebuild or clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using TallaRa.Services;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels
{
    /// <summary>
    /// Panel body: the fixed outfit slots, the other items and the header labels.
    /// Pure presentation — it resolves nothing; <see cref="PlayerEquipmentMap"/> decides.
    /// </summary>
    public sealed class PlayerEquipmentPanel : ObservableObject
    {
        public const string NoSelectionText = "Oyuncu seçin";
        public const string OutOfViewText = "Oyuncu görüş alanından çıktı";

        /// <summary>
        /// Injected icon loader. Rebuild turns a synchronous IOException, InvalidOperationException
        /// or ArgumentException from it into a null icon.
        /// </summary>
        private readonly System.Func<string, Task<ImageSource?>> _loadIcon;
        /// <summary>
        /// Continuations from the latest rebuild only. Rebuild and Clear reset it, so IconsSettled
        /// never waits on loads for a player who is no longer shown.
        /// </summary>
        private readonly List<Task> _pending = new List<Task>();
        /// <summary>
        /// Every loaded icon is applied through this callback, not on the thread where the load
        /// completed.
        /// </summary>
        private readonly System.Action<System.Action> _post;
        /// <summary>
        /// Snapshot of the last rebuilt player that Show compares against. After Clear it is null,
        /// which forces the next Show to rebuild.
        /// </summary>
        private IReadOnlyList<EquippedItemView>? _shownItems;
        private bool _shownParsed;
        private uint? _shownId;
        private string _shownName = string.Empty;

        public PlayerEquipmentPanel(System.Func<string, Task<ImageSource?>> loadIcon,
            System.Action<System.Action> post, IItemTooltipSources? tooltipSources = null)
        {
            _loadIcon = loadIcon;
            _post = post;
            // Slots keeps the order of PlayerEquipmentMap.Slots. The indexer casts the kind to an
            // int, and Rebuild pairs slots with layout entries by position, so both depend on that
            // order.
            Slots = PlayerEquipmentMap.Slots
                .Select(s => new PlayerSlotView(s, tooltipSources, post)).ToList();
            Others = new System.Collections.ObjectModel.ObservableCollection<PlayerOtherItem>();

            Title = NoSelectionText;
            Subtitle = string.Empty;
            Status = string.Empty;
            Detail = string.Empty;
        }

        public IReadOnlyList<PlayerSlotView> Slots { get; }
        public System.Collections.ObjectModel.ObservableCollection<PlayerOtherItem> Others { get; }

        public PlayerSlotView this[PlayerSlotKind kind] => Slots[(int)kind];

        public PlayerSlotView Head => this[PlayerSlotKind.Head];
        public PlayerSlotView Shoulder => this[PlayerSlotKind.Shoulder];
        public PlayerSlotView Chest => this[PlayerSlotKind.Chest];
        public PlayerSlotView Legs => this[PlayerSlotKind.Legs];
        public PlayerSlotView Hands => this[PlayerSlotKind.Hands];
        public PlayerSlotView Feet => this[PlayerSlotKind.Feet];
        public PlayerSlotView Weapon => this[PlayerSlotKind.Weapon];
        public PlayerSlotView Shield => this[PlayerSlotKind.Shield];
        public PlayerSlotView Earring => this[PlayerSlotKind.Earring];
        public PlayerSlotView Necklace => this[PlayerSlotKind.Necklace];
        public PlayerSlotView Ring1 => this[PlayerSlotKind.Ring1];
        public PlayerSlotView Ring2 => this[PlayerSlotKind.Ring2];
        public PlayerSlotView Job => this[PlayerSlotKind.Job];
        public PlayerSlotView AvatarHat => this[PlayerSlotKind.AvatarHat];
        public PlayerSlotView AvatarDress => this[PlayerSlotKind.AvatarDress];
        public PlayerSlotView AvatarAttach => this[PlayerSlotKind.AvatarAttach];
        public PlayerSlotView AvatarFlag => this[PlayerSlotKind.AvatarFlag];
        public PlayerSlotView AvatarSpirit => this[PlayerSlotKind.AvatarSpirit];

        /// <summary>How often the slots were rebuilt (the shown player changed).</summary>
        public int Rebuilds { get; private set; }

        /// <summary>Icons requested through the shared icon cache.</summary>
        public int IconRequests { get; private set; }

        /// <summary>How many tooltips the slots have built.</summary>
        public int TooltipBuilds => Slots.Sum(s => s.TooltipBuilds);

        public bool HasPlayer { get; private set; }
        public bool InView { get; private set; }
        public uint? PlayerId => _shownId;
        public string Title { get; private set; }
        public string Subtitle { get; private set; }
        public string Status { get; private set; }
        public string Detail { get; private set; }
        public bool HasOthers => Others.Count > 0;

        /// <summary>
        /// Shows <paramref name="player"/>. Rebuilds the slots only when the player, its parse
        /// state or its items changed; the header is refreshed every time.
        /// </summary>
        public void Show(EntityView player, string detail)
        {
            // Items are compared element by element with SequenceEqual. A new list holding equal
            // items therefore causes no rebuild.
            if (!(_shownId == player.UniqueId && _shownName == player.Name
                  && _shownParsed == player.EquipmentParsed
                  && _shownItems != null && _shownItems.SequenceEqual(player.EquipmentItems)))
            {
                Rebuild(player);
            }

            // The header is refreshed on every call, even when nothing was rebuilt. A null guild
            // shows as empty, and the status is set only when the equipment list was not parsed.
            SetHeader(true, true, player.Name, player.Guild ?? string.Empty,
                      player.EquipmentParsed ? string.Empty : "eşya listesi eksik", detail);
        }

        /// <summary>
        /// The player is still selected but left the current view. The last reading stays
        /// visible, dimmed, and the status line says why.
        /// </summary>
        public void MarkOutOfView()
        {
            // Without a shown player there is nothing to dim. Otherwise title, subtitle and detail
            // stay, and only the status and InView change.
            if (_shownId == null) return;
            SetHeader(true, false, Title, Subtitle, OutOfViewText, Detail);
        }

        /// <summary>Seçim kalktı: yuvalar ve diğer eşyalar boşalır, başlık "Oyuncu seçin"e döner.</summary>
        public void Clear()
        {
            _shownId = null;
            _shownName = string.Empty;
            _shownParsed = false;
            _shownItems = null;
            // Loads that are already running are no longer awaited by IconsSettled.
            _pending.Clear();
            foreach (var slot in Slots) slot.Clear();
            Others.Clear();
            // HasOthers is computed from Others, so its change is raised by hand.
            OnPropertyChanged(nameof(HasOthers));
            SetHeader(false, false, NoSelectionText, string.Empty, string.Empty, string.Empty);
        }

        /// <summary>Every icon load this panel started since the last rebuild.</summary>
        public Task IconsSettled() => Task.WhenAll(_pending.ToArray());

        // ---- internals ----------------------------------------------------

        private void Rebuild(EntityView player)
        {
            Rebuilds++;
            _shownId = player.UniqueId;
            _shownName = player.Name;
            _shownParsed = player.EquipmentParsed;
            // A copied array, so later changes to the player's list are still compared against
            // what was rendered.
            _shownItems = player.EquipmentItems.ToArray();
            _pending.Clear();

            var layout = PlayerEquipmentMap.Build(player);
            for (var i = 0; i < Slots.Count; i++)
            {
                var slot = Slots[i];
                var fill = layout.Slots[i];
                // The ticket returned by Set is handed back with the icon, so ApplyIcon knows
                // which fill the icon belongs to.
                var ticket = slot.Set(fill);
                // Only filled slots that carry an item get an icon. Every other state keeps what
                // Set applied.
                if (fill is not { State: PlayerSlotState.Filled, Item: { } item }) continue;
                // An icon value that is not an icon path is applied as null at once and is not
                // counted in IconRequests.
                if (!IconLoader.IsIconPath(item.Icon))
                {
                    slot.ApplyIcon(ticket, null);
                    continue;
                }
                slot.BeginIcon();
                IconRequests++;
                Task<ImageSource?> task;
                // Other exception types propagate out of Show.
                try { task = _loadIcon(item.Icon); }
                catch (Exception ex) when (ex is System.IO.IOException
                    || ex is InvalidOperationException || ex is ArgumentException)
                { task = Task.FromResult<ImageSource?>(null); }
                // The continuation does no UI work itself. It only posts ApplyIcon, so running it
                // synchronously on the default scheduler is enough.
                _pending.Add(task.ContinueWith(t =>
                {
                    // A faulted or cancelled load yields a null image rather than rethrowing.
                    var image = t.IsCompletedSuccessfully ? t.Result : null;
                    _post(() => slot.ApplyIcon(ticket, image));
                }, System.Threading.CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default));
            }

            // Others is replaced whole on each rebuild.
            Others.Clear();
            foreach (var other in layout.Others) Others.Add(other);
            OnPropertyChanged(nameof(HasOthers));
        }

        private void SetHeader(bool hasPlayer, bool inView, string title, string subtitle,
            string status, string detail)
        {
            if (HasPlayer != hasPlayer) { HasPlayer = hasPlayer; OnPropertyChanged(nameof(HasPlayer)); }
            if (InView != inView) { InView = inView; OnPropertyChanged(nameof(InView)); }
            // Slots are dimmed only when a player is shown but out of view. MarkOutOfView passes
            // (true, false) and dims them; Show and Clear undim them.
            foreach (var slot in Slots) slot.SetDimmed(hasPlayer && !inView);
            Set(nameof(Title), Title, title, v => Title = v);
            Set(nameof(Subtitle), Subtitle, subtitle, v => Subtitle = v);
            Set(nameof(Status), Status, status, v => Status = v);
            Set(nameof(Detail), Detail, detail, v => Detail = v);
        }

        private void Set(string name, string current, string value, Action<string> assign)
        {
            // Ordinal equality means a value that differs only in case still raises a
            // notification.
            if (string.Equals(current, value, StringComparison.Ordinal)) return;
            assign(value);
            OnPropertyChanged(name);
        }
    }
}
