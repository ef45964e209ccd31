using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrorex.GameData;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>
/// The live monster-search panel: a name search, the monsters of the current region, and one-click
/// rule creation for the confirmed row. The region table is filled on creation and on every refresh.
/// </summary>
public sealed partial class MonsterSearchViewModel : ObservableObject
{
    private readonly Func<RefData> _refs;
    private readonly Func<WorldSnapshot> _world;
    private readonly Func<IReadOnlyList<MonsterPreferenceRule>> _rules;
    private readonly Func<uint, string, MonsterPreference, string> _add;

    [ObservableProperty] private string _query = string.Empty;
    [ObservableProperty] private MonsterSearchRow? _selectedResult;
    [ObservableProperty] private MonsterSearchRow? _selectedRegionRow;
    [ObservableProperty] private int _preferenceIndex;
    [ObservableProperty] private string _message = "Ad, kod adı parçası ya da kimlik yazıp Ara'ya basın.";
    [ObservableProperty] private string _regionText = string.Empty;
    [ObservableProperty] private string _sameNameText = string.Empty;

    public ObservableCollection<MonsterSearchRow> Results { get; } = [];
    public ObservableCollection<MonsterSearchRow> RegionRows { get; } = [];
    /// <summary>Labels for the strength picker; the selected index is taken as the preference value.</summary>
    public static IReadOnlyList<string> PreferenceChoices { get; } = MonsterPreferenceText.Labels;

    /// <summary>The confirmed row the Add button acts on; empty until one is selected.</summary>
    public MonsterSearchRow? Current { get; private set; }

    public MonsterSearchViewModel(Func<RefData> refs, Func<WorldSnapshot> world,
        Func<IReadOnlyList<MonsterPreferenceRule>> rules,
        Func<uint, string, MonsterPreference, string> add, MonsterPreference initialPreference)
    {
        _refs = refs;
        _world = world;
        _rules = rules;
        _add = add;
        _preferenceIndex = (int)initialPreference;
        RefreshRegion();
    }

    /// <summary>Selecting a row makes it the confirmed target and fills the same-name disclosure.</summary>
    partial void OnSelectedResultChanged(MonsterSearchRow? value) => Choose(value);
    partial void OnSelectedRegionRowChanged(MonsterSearchRow? value) => Choose(value);

    private void Choose(MonsterSearchRow? row)
    {
        // A cleared selection leaves Current unchanged, so Add stays enabled for the last
        // confirmed row.
        if (row is null) return;
        Current = row;
        SameNameText = row.SameNameCount > 1
            ? $"'{row.Name}' adını taşıyan {row.SameNameCount} kimlik var: {row.SameNameIds}. Kural yalnız seçilen kimliğe ({row.Id}) uygulanır."
            : $"'{row.Name}' adı tek kimlikte ({row.Id}).";
        // Add's enabled state depends on Current, so the button must be told it changed.
        AddCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Runs the search for the current query and replaces the result list and the message.</summary>
    [RelayCommand]
    private void Search()
    {
        (List<MonsterSearchRow> rows, string note) = MonsterSearchLogic.Search(_refs(), Query, _world(), _rules());
        Results.Clear();
        foreach (MonsterSearchRow row in rows) Results.Add(row);
        Message = note;
    }

    [RelayCommand]
    public void RefreshRegion()
    {
        WorldSnapshot world = _world();
        List<MonsterSearchRow> rows = MonsterSearchLogic.Region(_refs(), world, _rules());
        // The rows are rebuilt as new records, so the selection is restored by Id rather than by
        // reference. If the Id is gone, the selection becomes null and Choose keeps the previous
        // Current.
        uint? selected = SelectedRegionRow?.Id;
        RegionRows.Clear();
        foreach (MonsterSearchRow row in rows) RegionRows.Add(row);
        if (selected is { } id) SelectedRegionRow = RegionRows.FirstOrDefault(r => r.Id == id);
        RegionText = MonsterSearchLogic.RegionText(world, rows);
    }

    private bool CanAdd() => Current is not null;

    /// <summary>Adds a rule with the chosen strength for the confirmed row and shows the returned message.</summary>
    [RelayCommand(CanExecute = nameof(CanAdd))]
    private void Add()
    {
        if (Current is not { } row) return;
        // Any index outside 0..3, such as -1 when the picker has no selection, falls back to
        // Normal.
        MonsterPreference preference = PreferenceIndex is >= 0 and <= 3
            ? (MonsterPreference)PreferenceIndex : MonsterPreference.Normal;
        Message = _add(row.Id, row.Name, preference);
        Replace(Results, row.Id);
        Replace(RegionRows, row.Id);
    }

    /// <summary>Refreshes the Listed column of the rows with the given id from the current rules.</summary>
    private void Replace(ObservableCollection<MonsterSearchRow> rows, uint id)
    {
        IReadOnlyList<MonsterPreferenceRule> rules = _rules();
        for (int i = 0; i < rows.Count; i++)
        {
            if (rows[i].Id != id) continue;
            // Records are immutable, so a copy with only Listed changed replaces the old row.
            MonsterSearchRow updated = rows[i] with
            {
                Listed = rules.FirstOrDefault(r => r.Kind == MonsterRuleKind.Monster && r.MonsterId == id) is { } rule
                    ? MonsterPreferenceText.Label(rule.Preference) : string.Empty,
            };
            // This must be checked before the assignment, because rows[i] no longer holds the old
            // instance afterwards. Current follows the row only if that row was the one selected.
            bool selected = ReferenceEquals(rows[i], SelectedResult) || ReferenceEquals(rows[i], SelectedRegionRow);
            rows[i] = updated;
            if (selected) Current = updated;
        }
    }
}
