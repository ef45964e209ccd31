/*
 * Backs one editable row for a pickup cluster. The constructor can seed the fields from a saved
 * PickupGroupRule through Load. Bound setters change the private fields, raise PropertyChanged and
 * call the shared changed callback, and ToRule turns the current state back into a rule. Sell,
 * Store and GuildStore stay mutually exclusive by using the result of SetFlag. Store and
 * GuildStore can only be on when the cluster allows storing, while Load copies saved numbers as
 * they are.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using Alrorex.GameData;
using Alrorex.Shared.Bot;

namespace TallaRa.ViewModels;

/// <summary>
/// One row of the Ez screen: a pickup cluster as the user sees it, with
/// the two pickup checkboxes (Pickup + Pet) and the mutually exclusive
/// asset actions (Sell / Store / Guild store).
/// </summary>
public sealed class PickupEzRow : ObservableObject
{
    /// <summary>
    /// Runs after every real flag change and after every numeric set, so the owner can react to
    /// edits; Load and ClearAll never call it.
    /// </summary>
    private readonly Action _changed;

    private bool _pickup;
    private bool _pet;
    private bool _sell;
    private bool _store;
    private bool _guildStore;
    private int _keep;
    private int _minDegree;
    private int _maxDegree;
    private int _minLevel;
    private int _maxLevel;
    private int _priority;

    /// <summary>
    /// Without a saved rule every flag starts false and every number 0; Load here notifies bindings
    /// but does not invoke changed.
    /// </summary>
    public PickupEzRow(PickupGroup group, PickupGroupRule? saved, Action changed)
    {
        Group = group;
        _changed = changed;
        if (saved is not null)
        {
            Load(saved);
        }
    }

    public PickupGroup Group { get; }
    public string Label => PickupGroupNames.Label(Group);
    public string Definition => PickupGroups.Definition(Group);
    public bool StoreAllowed => PickupGroupNames.AllowsStore(Group);
    public bool RangeAllowed => PickupGroupNames.IsEquipment(Group);

    public bool Pickup { get => _pickup; set => SetFlag(ref _pickup, value, nameof(Pickup)); }
    public bool Pet { get => _pet; set => SetFlag(ref _pet, value, nameof(Pet)); }

    // Sell/Store/Guild are exclusive: enabling one always turns the others
    // off rather than emitting a mixed rule.
    public bool Sell
    {
        get => _sell;
        set
        {
            if (SetFlag(ref _sell, value, nameof(Sell)) && value)
            {
                SetFlag(ref _store, false, nameof(Store));
                SetFlag(ref _guildStore, false, nameof(GuildStore));
            }
        }
    }

    public bool Store
    {
        get => _store;
        set
        {
            // Asking for Store on a cluster where StoreAllowed is false stores false; because
            // _store then stays false, Sell and GuildStore are left untouched.
            if (SetFlag(ref _store, value && StoreAllowed, nameof(Store)) && _store)
            {
                SetFlag(ref _sell, false, nameof(Sell));
                SetFlag(ref _guildStore, false, nameof(GuildStore));
            }
        }
    }

    public bool GuildStore
    {
        get => _guildStore;
        set
        {
            if (SetFlag(ref _guildStore, value && StoreAllowed, nameof(GuildStore)) && _guildStore)
            {
                SetFlag(ref _sell, false, nameof(Sell));
                SetFlag(ref _store, false, nameof(Store));
            }
        }
    }

    /// <summary>
    /// Setting -5 stores 0, and 2,000,000 stores 1,000,000. SetNumber still notifies and calls
    /// changed even when the clamped value equals the current one.
    /// </summary>
    public int StoreKeep { get => _keep; set => SetNumber(ref _keep, Math.Clamp(value, 0, 1_000_000), nameof(StoreKeep)); }
    public int MinDegree { get => _minDegree; set => SetNumber(ref _minDegree, Math.Clamp(value, 0, 20), nameof(MinDegree)); }
    public int MaxDegree { get => _maxDegree; set => SetNumber(ref _maxDegree, Math.Clamp(value, 0, 20), nameof(MaxDegree)); }
    public int MinLevel { get => _minLevel; set => SetNumber(ref _minLevel, Math.Clamp(value, 0, 140), nameof(MinLevel)); }
    public int MaxLevel { get => _maxLevel; set => SetNumber(ref _maxLevel, Math.Clamp(value, 0, 140), nameof(MaxLevel)); }
    public int Priority { get => _priority; set => SetNumber(ref _priority, Math.Clamp(value, 0, 9), nameof(Priority)); }

    /// <summary>
    /// Counts only the five checkboxes; a row with just numbers set still reports false.
    /// </summary>
    public bool AnyAction => _pickup || _pet || _sell || _store || _guildStore;

    internal void Load(PickupGroupRule r)
    {
        bool pickup = r.Pickup;
        bool pet = r.Pet;
        bool sell = r.Sell;
        // Saved Store and GuildStore are dropped for clusters without store support, matching the
        // setters; the loaded flags are not checked again for exclusivity.
        bool store = r.Store && StoreAllowed;
        bool guild = r.GuildStore && StoreAllowed;

        _pickup = pickup;
        _pet = pet;
        _sell = sell;
        _store = store;
        _guildStore = guild;
        // Saved numbers are copied without the clamping the setters apply.
        _keep = r.StoreKeep;
        _minDegree = r.MinDegree;
        _maxDegree = r.MaxDegree;
        _minLevel = r.MinLevel;
        _maxLevel = r.MaxLevel;
        _priority = r.Priority;
        // An empty property name tells bindings that every property changed, so the whole row
        // refreshes with one notification.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Resets the row by loading a rule that carries only the group, so every other value takes
    /// whatever default PickupGroupRule gives it.
    /// </summary>
    internal void ClearAll() => Load(new PickupGroupRule { Group = Group });

    internal PickupGroupRule ToRule() => new()
    {
        Group = Group,
        Pickup = _pickup,
        Pet = _pet,
        Sell = _sell,
        Store = _store,
        GuildStore = _guildStore,
        StoreKeep = _keep,

        // A level/degree condition only applies to equipment, so other
        // clusters store none.
        MinDegree = RangeAllowed ? _minDegree : 0,
        MaxDegree = RangeAllowed ? _maxDegree : 0,
        MinLevel = RangeAllowed ? _minLevel : 0,
        MaxLevel = RangeAllowed ? _maxLevel : 0,
        Priority = _priority,
    };

    // Returns whether the value actually changed so the asset checkboxes
    // only clear the others when the bound value did move.
    private bool SetFlag(ref bool field, bool value, string name)
    {
        // An unchanged value still raises PropertyChanged. A checkbox whose value the setter
        // rewrote, such as Store forced to false, then reads the field again and unticks.
        if (field == value)
        {
            OnPropertyChanged(name);
            return false;
        }

        field = value;
        OnPropertyChanged(name);
        _changed();
        return true;
    }

    private void SetNumber(ref int field, int value, string name)
    {
        field = value;
        OnPropertyChanged(name);
        _changed();
    }
}
