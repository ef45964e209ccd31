/*
 * Wraps one PickupRule as a grid row. Every bound setter writes straight into Rule, raises
 * PropertyChanged and reports to the owner through changed. That report carries an empty message,
 * or a notice when conflicting actions were switched off. Turning on an asset action clears the
 * ones it conflicts with through Clear. Sell, Store, GuildStore and Drop refuse to turn on for
 * SOX/rare items. Ref and Summary arrive later through Refresh and SetSummary, which only notify
 * and never call changed.
 */
using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;

using Alrorex.GameData;
using Alrorex.Shared.Bot;

namespace TallaRa.ViewModels;

/// <summary>
/// One row of the Pickup grid. Wraps the rule so WPF edits flow straight
/// into the same object the bot serializes.
/// </summary>
public sealed class PickupRuleRow(PickupRule rule, RefItem? item, Action<PickupRuleRow, string> changed) : ObservableObject
{
    private readonly Action<PickupRuleRow, string> _changed = changed;

    /// <summary>Rarity-aware icon/name/level details; rows are refreshed in bulk after ref loading.</summary>
    public RefItem? Ref { get; private set; } = item;
    public string Summary { get; private set; } = string.Empty;

    public PickupRule Rule { get; } = rule;

    public uint ItemId => Rule.ItemId;
    public string Name => Rule.Name;
    public int Level => Rule.Level;
    public string Icon => Rule.Icon;

    // Icon/name/level details finish loading after the rule list is ready;
    // this updates the bound row in place without changing edits or selection.
    internal void Refresh(RefItem? item, string summary)
    {
        Ref = item;
        Summary = summary;
        OnPropertyChanged(string.Empty);
    }

    internal void SetSummary(string summary)
    {
        if (summary == Summary)
        {
            return;
        }

        Summary = summary;
        OnPropertyChanged(nameof(Summary));
    }

    /// <summary>
    /// Once Ref is loaded, its IsRare decides. Until then, a code name containing _RARE in any case
    /// and starting with ITEM_ (checked case-sensitively) counts as SOX. So ITEM_X_rare is true and
    /// item_x_RARE is false.
    /// </summary>
    public bool IsSox => Ref?.IsRare ?? (Rule.CodeName.Contains("_RARE", StringComparison.OrdinalIgnoreCase)
                                         && Rule.CodeName.StartsWith("ITEM_", StringComparison.Ordinal));

    /// <summary>
    /// Blank when Ref is missing or its degree is 0, so the grid shows nothing instead of 0.
    /// </summary>
    public string Degree => Ref is { Degree: > 0 } r ? r.Degree.ToString(CultureInfo.InvariantCulture) : string.Empty;
    /// <summary>
    /// A cluster label wins. Otherwise the column shows ? while Ref is unloaded, then the
    /// accessory, gold or other text.
    /// </summary>
    public string Kind => PickupGroups.Of(Ref) is { } group ? PickupGroupNames.Label(group)
        : Ref is null ? "?"
        : Ref.IsAccessory ? "Aksesuar"
        : Ref.IsGold ? "Altın"
        : "Diğer";

    public bool AssetEnabled => !IsSox;
    public string AssetTip => IsSox ? "SOX/nadir eşya: satış, depolama, guild aktarımı ve yere atma hiçbir kuralla uygulanmaz (kapatılamaz koruma)." : string.Empty;

    public bool Pickup
    {
        get => Rule.Pickup;
        set => Set(nameof(Pickup), Rule.Pickup, value, v => Rule.Pickup = v);
    }

    public bool Pet
    {
        get => Rule.Pet;
        set => Set(nameof(Pet), Rule.Pet, value, v => Rule.Pet = v);
    }

    // Switching one asset action on disables the conflicting ones and says so.
    public bool Sell
    {
        get => Rule.Sell;
        // Ticking Sell on a SOX row is passed on as false. Set then sees no change and only
        // notifies again, so the checkbox unticks.
        set => Set(nameof(Sell), Rule.Sell, value && AssetEnabled, v =>
        {
            Rule.Sell = v;
            if (v)
            {
                Clear(store: true, guild: true, drop: true, withdraw: true);
            }
        });
    }

    public bool Store
    {
        get => Rule.Store;
        set => Set(nameof(Store), Rule.Store, value && AssetEnabled, v =>
        {
            Rule.Store = v;
            if (v)
            {
                Clear(sell: true, guild: true, drop: true, withdraw: true);
            }
        });
    }

    public bool GuildStore
    {
        get => Rule.GuildStore;
        set => Set(nameof(GuildStore), Rule.GuildStore, value && AssetEnabled, v =>
        {
            Rule.GuildStore = v;
            if (v)
            {
                // GuildStore clears Sell, Store and Drop but not Withdraw, and Withdraw does not
                // clear GuildStore, so those two can be on together.
                Clear(sell: true, store: true, drop: true);
            }
        });
    }

    public bool Withdraw
    {
        get => Rule.Withdraw;
        // Withdraw is not gated by AssetEnabled, so it can be ticked on SOX rows.
        set => Set(nameof(Withdraw), Rule.Withdraw, value, v =>
        {
            Rule.Withdraw = v;
            if (v)
            {
                Clear(sell: true, store: true, drop: true);
            }
        });
    }

    public bool Drop
    {
        get => Rule.Drop;
        set => Set(nameof(Drop), Rule.Drop, value && AssetEnabled, v =>
        {
            Rule.Drop = v;
            if (v)
            {
                Clear(sell: true, store: true, guild: true, withdraw: true);
            }
        });
    }

    public bool Sound
    {
        get => Rule.Sound;
        set => Set(nameof(Sound), Rule.Sound, value, v => Rule.Sound = v);
    }

    public int StoreKeep
    {
        get => Rule.StoreKeep;
        // Out-of-range input is clamped before the comparison in SetInt, e.g. -1 becomes 0.
        set => SetInt(nameof(StoreKeep), Rule.StoreKeep, Math.Clamp(value, 0, 1000000), v => Rule.StoreKeep = v);
    }

    public int WithdrawAmount
    {
        get => Rule.WithdrawAmount;
        set => SetInt(nameof(WithdrawAmount), Rule.WithdrawAmount, Math.Clamp(value, 0, 100000), v => Rule.WithdrawAmount = v);
    }

    public int PickLimit
    {
        get => Rule.PickLimit;
        set => SetInt(nameof(PickLimit), Rule.PickLimit, Math.Clamp(value, 0, 1000000), v => Rule.PickLimit = v);
    }

    public int Priority
    {
        get => Rule.Priority;
        set => SetInt(nameof(Priority), Rule.Priority, Math.Clamp(value, 0, 9), v => Rule.Priority = v);
    }

    // Switching one action on clears the conflicting ones and reports which
    // were removed, so a tick always shows what the bot will do.
    private void Clear(bool sell = false, bool store = false, bool guild = false, bool drop = false, bool withdraw = false)
    {
        // Off clears an action only when it was both requested and currently on. The message
        // therefore lists just the ticks that really went away, and each one gets its own
        // PropertyChanged.
        var cleared = new List<string>();
        void Off(bool on, bool current, Action reset, string name)
        {
            if (!on || !current)
            {
                return;
            }

            reset();
            cleared.Add(name);
            OnPropertyChanged(name);
        }

        Off(sell, Rule.Sell, () => Rule.Sell = false, nameof(Sell));
        Off(store, Rule.Store, () => Rule.Store = false, nameof(Store));
        Off(guild, Rule.GuildStore, () => Rule.GuildStore = false, nameof(GuildStore));
        Off(drop, Rule.Drop, () => Rule.Drop = false, nameof(Drop));
        Off(withdraw, Rule.Withdraw, () => Rule.Withdraw = false, nameof(Withdraw));

        // A message is sent only when something was cleared, using column headers from ColumnText.
        // Sell turning off Store and Drop produces the rule name followed by "Depola, Yere at" and
        // the fixed suffix.
        if (cleared.Count > 0)
        {
            _changed(this, $"{Rule.Name}: {string.Join(", ", cleared.Select(ColumnText))} kaldırıldı (aynı anda seçilemez).");
        }
    }

    /// <summary>
    /// Maps a property name to its grid column header; unknown names come back unchanged.
    /// </summary>
    internal static string ColumnText(string property) => property switch
    {
        nameof(Pickup) => "Topla",
        nameof(Pet) => "Pet",
        nameof(Sell) => "Sat",
        nameof(Store) => "Depola",
        nameof(GuildStore) => "Guilde aktar",
        nameof(Withdraw) => "Depoya Al",
        nameof(Drop) => "Yere at",
        nameof(Sound) => "Ses",
        _ => property,
    };

    private void Set(string name, bool current, bool value, Action<bool> apply)
    {
        // Re-notifying on an unchanged or rejected value makes the control show the stored value
        // again; changed is not called.
        if (current == value)
        {
            OnPropertyChanged(name);
            return;
        }

        // apply runs first, so for asset actions the notifications and message from Clear come
        // before this property's notification and the empty-message changed call.
        apply(value);
        OnPropertyChanged(name);
        _changed(this, string.Empty);
    }

    private void SetInt(string name, int current, int value, Action<int> apply)
    {
        // Unlike Set, SetInt notifies and calls changed even when the clamped value equals the
        // current one.
        if (current != value)
        {
            apply(value);
        }

        OnPropertyChanged(name);
        _changed(this, string.Empty);
    }
}
