using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrorex.GameData;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>
/// Backend truth of ONE supported scroll, shown live against the account's actual bag.
/// Wraps the bot's <see cref="ScrollRule"/> so the checkboxes that already persist every
/// setting also drive what appears here.
/// </summary>
public sealed partial class ScrollRuleRow : ObservableObject
{
    private int? _liveAmount;
    [ObservableProperty] private int _bagAmount;
    private IReadOnlyList<ActiveBuffRef> _liveBuffs = ScrollViewLogic.NoBuffs;
    private IReadOnlyList<ScrollUseView> _liveMemory = [];
    /// <summary>
    /// Until the first live update, timing is judged against the moment the row was created.
    /// </summary>
    private DateTime _liveNowUtc = DateTime.UtcNow;

    /// <summary>Where the bag figure came from, for the Source column tooltip.</summary>
    public string Source { get; init; } = "liste";
    [ObservableProperty] private string _bagText = "?";
    [ObservableProperty] private string _state = string.Empty;
    [ObservableProperty] private string _stateDetail = string.Empty;
    [ObservableProperty] private ScrollUseStatus _status;
    [ObservableProperty] private ScrollBasis _basis;

    public ScrollRuleRow(ScrollRule rule, ScrollItem? item, bool refsLoaded = true)
    {
        Rule = rule;
        Item = item;
        RefsLoaded = refsLoaded;
        // Fills the state columns before any live data arrives. The amount is still null, so the
        // bag shows "?".
        Recompute();
    }

    /// <summary>The persisted settings row the checkbox toggles.</summary>
    public ScrollRule Rule { get; }

    /// <summary>The curated catalog entry, or null when the id is unknown (a typed row).</summary>
    public ScrollItem? Item { get; }

    /// <summary>False while the reference feed had not arrived — distinguishes “not loaded
    /// yet” from a genuine “unknown on this server”.</summary>
    public bool RefsLoaded { get; }

    public string Name => Item?.Name ?? Rule.Name;
    public string Icon => Item?.Icon ?? string.Empty;
    public string EffectText
    {
        get
        {
            if (!RefsLoaded) return "referans verisi yükleniyor";
            return Item != null ? $"{Item.Category}: {Item.EffectText}" : "eşleme yok — kullanılmaz";
        }
    }
    public string DurationText => Item?.DurationText ?? "—";

    /// <summary>The checkbox — the same flag the bot reads before it ever uses the scroll.</summary>
    public bool Enabled
    {
        get => Rule.Enabled;
        set
        {
            // Skips the notification and the re-evaluation when the checkbox is already in this
            // state.
            if (Rule.Enabled == value) return;
            Rule.Enabled = value;
            OnPropertyChanged();
            // The enabled flag is one of the evaluation inputs, so the shown decision must be
            // refreshed.
            Recompute();
        }
    }

    /// <summary>Feeds one client's char + bag figures; they become <see cref="ScrollViewLogic.Evaluate"/>'s inputs verbatim.</summary>
    public void UpdateLive(int? amount, IReadOnlyList<ActiveBuffRef> activeBuffs,
                           IReadOnlyList<ScrollUseView>? memory = null, DateTime? nowUtc = null)
    {
        _liveAmount = amount;
        _liveBuffs = activeBuffs;
        _liveMemory = memory ?? [];
        // The instant is captured once per update. The state doesn't age on its own, only on the
        // next update or toggle.
        _liveNowUtc = nowUtc ?? DateTime.UtcNow;
        Recompute();
    }

    private void Recompute()
    {
        // An unknown amount counts as 0 for the number. The text below keeps "?" so unknown is not
        // shown as empty.
        BagAmount = _liveAmount ?? 0;
        // Invariant culture keeps the figure independent of the user's locale.
        BagText = _liveAmount?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "?";
        var decision = ScrollViewLogic.Evaluate(Rule.ItemId, Item, RefsLoaded, Rule.Enabled,
                                                _liveAmount, _liveBuffs, _liveMemory, _liveNowUtc);
        State = decision.Short;
        StateDetail = decision.Detail;
        Status = decision.Status;
        Basis = decision.Basis;
    }
}
