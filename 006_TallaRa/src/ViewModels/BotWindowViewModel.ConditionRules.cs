using System.IO;
using System.Collections;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Alrorex.GameData;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text.Json;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>
/// Conditions builder: edit one pending condition (If-part), add it; then optionally add
/// actions (Then-part); finalize into Conditions.
/// </summary>
public sealed partial class BotWindowViewModel : ObservableObject, IModuleAvailabilityHost, ISettingsImportHost
{
    /// <summary>
    /// Clauses and actions are copied with 'with', so the rule does not share records with the
    /// pending lists.
    /// </summary>
    private ConditionRule BuilderRule() => new()
    {
        If = [.. _pendingIf.Select(c => c with { })],
        Then = [.. _pendingThen.Select(a => a with { })],
        RepeatSeconds = BuilderRepeatSeconds,
        CooldownSeconds = BuilderCooldownSeconds,
        MaxFires = BuilderMaxFires,
        RunWhen = BuilderModes(),
        CancelWhenFalse = BuilderCancelWhenFalse,
        Exclusive = BuilderExclusive,
    };

    private void UpdateBuilderPreview()
    {
        PendingClauses.Clear();
        for (var i = 0; i < _pendingIf.Count; i++)
        {
            // The first clause always shows as "if" whatever its Or flag. Later ones show || or &&
            // by their flag.
            PendingClauses.Add(new ConditionPartRow(
                i, (i == 0 ? "if " : _pendingIf[i].Or ? "|| " : "&& ") + _pendingIf[i].Describe()));
        }

        PendingActions.Clear();
        for (var i = 0; i < _pendingThen.Count; i++)
        {
            PendingActions.Add(new ConditionPartRow(i, $"{i + 1}. {_pendingThen[i].Describe()}"));
        }

        // The preview comes from the full rule, so it also reflects repeat, cooldown, max fires
        // and run modes.
        BuilderPreview = BuilderRule().Describe();
    }

    /// <summary>Distinct, non-blank entries, capped for the combo.</summary>
    private static void Fill(ObservableCollection<string> target, IEnumerable<string> items)
    {
        target.Clear();
        // Blank names are dropped and duplicates are compared case-insensitively. Because the
        // source is sorted first, the spelling kept is the first one in sort order.
        foreach (var item in items.Where(i => !string.IsNullOrWhiteSpace(i)).Distinct(StringComparer.OrdinalIgnoreCase).Take(AttackLogShown))
        {
            target.Add(item);
        }
    }

    /// <summary>
    /// The combo's suggestions follow the selected condition, read from the live world so what is
    /// offered is what the game actually sent (an item name, a buff name), or the character's own
    /// position for a point. Nothing personal is invented: with no world there are no suggestions.
    /// </summary>
    private void RefreshArgumentSuggestions()
    {
        var items = BuilderArgumentSuggestions;

        // The position is rounded to whole units with the invariant culture, so the comma only
        // ever separates X from Y. For example, 3553.4 and 2075.6 give "3553,2076".
        IEnumerable<string> source = BuilderSubject?.Value switch
        {
            ConditionSubject.ItemCount => (World?.Inventory ?? []).Select(i => i.Name).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase),
            ConditionSubject.BuffActive => (World?.Buffs ?? []).Select(b => b.Name).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase),
            ConditionSubject.DistanceToPoint => World?.Character is not { } character
                ? []
                : [string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{character.X:0},{character.Y:0}")],
            _ => [],
        };
        Fill(items, source);
    }

    /// <summary>
    /// For use-item the args combo offers only items the character carries (a dropdown, not free
    /// text — the argument is the item *name*); for the rest, the fixed
    /// values that action defines (wait in ms).
    /// </summary>
    private void RefreshActionSuggestions()
    {
        var items = BuilderActionSuggestions;
        IEnumerable<string> source = BuilderAction?.Value switch
        {
            ConditionActionKind.UseItem => (World?.Inventory ?? [])
                .Select(i => i.Name)
                .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase),
            ConditionActionKind.SwitchProfile => ProfileNamesOnDisk(),
            ConditionActionKind.Wait => ["500", "1000", "3000", "10000"],
            _ => [],
        };
        Fill(items, source);
    }

    [RelayCommand]
    private void AddConditionClause()
    {
        var subject = BuilderSubject;
        if (subject == null)
        {
            ConditionMessage = "If: konu seçin.";
            return;
        }

        if (!ConditionValues.TryParse(subject.Value, BuilderValue, out var value, out var error))
        {
            ConditionMessage = $"If: {error}.";
            return;
        }

        var argument = BuilderArgument.Trim();
        if (ConditionClause.NeedsArgument(subject.Value) && argument.Length == 0)
        {
            ConditionMessage = $"If: '{subject.Name}' için {BuilderArgumentHint.ToLowerInvariant()} yazın.";
            return;
        }

        // The point must parse here too, rather than being saved in a form nothing will ever read back.
        if (subject.Value == ConditionSubject.DistanceToPoint && ConditionValues.ParsePoint(argument) == null)
        {
            ConditionMessage = "If: nokta X,Y biçiminde olmalı (ör. 3553,2075).";
            return;
        }

        _pendingIf.Add(new ConditionClause
        {
            Subject = subject.Value,
            Op = BuilderOp?.Value ?? CompareOp.Eq,
            Value = value,
            Argument = ConditionClause.NeedsArgument(subject.Value) ? argument : string.Empty,
            Or = _pendingIf.Count > 0 && BuilderJoinIndex == 1,
        });
        ConditionMessage = string.Empty;
        UpdateBuilderPreview();
    }

    [RelayCommand]
    private void RemoveConditionClause()
    {
        // The row can be left over from a list that has since shrunk, so its index is checked
        // against the current count.
        if (SelectedPendingClause is not { } row || row.Index >= _pendingIf.Count)
        {
            return;
        }

        _pendingIf.RemoveAt(row.Index);
        if (_pendingIf.Count > 0)
        {
            // The first clause has no joiner; starting the condition with || would never parse.
            _pendingIf[0] = _pendingIf[0] with { Or = false };
        }

        UpdateBuilderPreview();
    }

    [RelayCommand]
    private void EditConditionClause()
    {
        if (SelectedPendingClause is not { } row || row.Index >= _pendingIf.Count)
        {
            return;
        }

        var clause = _pendingIf[row.Index];
        BuilderJoinIndex = clause.Or ? 1 : 0;
        BuilderSubject = ConditionSubjects.FirstOrDefault(s => s.Value == clause.Subject);
        BuilderOp = CompareOps.FirstOrDefault(o => o.Value == clause.Op);
        BuilderValue = ConditionValues.Format(clause.Subject, clause.Value);
        BuilderArgument = clause.Argument;
        // The clause is taken out of the pending list once its values are in the inputs. Adding it
        // again appends it at the end, and it is lost if it is never re-added.
        RemoveConditionClause();
        ConditionMessage = "Koşul giriş alanlarına alındı: düzeltip 'Ekle'.";
    }

    [RelayCommand]
    private void AddConditionAction()
    {
        if (BuilderAction == null)
        {
            ConditionMessage = "Then: eylem seçin.";
            return;
        }

        if (BuilderAction.Enabled == false)
        {
            ConditionMessage = $"Then: '{BuilderAction.Name}' kullanılamıyor — {BuilderAction.Note}";
            return;
        }

        var argument = BuilderActionArgument.Trim();
        if (ConditionAction.NeedsArgument(BuilderAction.Value) && argument.Length == 0)
        {
            ConditionMessage = $"Then: '{BuilderAction.Name}' için değer gerekli ({BuilderActionArgumentHint}).";
            return;
        }

        // Only a wait is range-checked here: 100 ms to 600000 ms, whole numbers only.
        if (BuilderAction.Value == ConditionActionKind.Wait &&
            (!int.TryParse(argument, out var waitMs) || waitMs is < 100 or > 600_000))
        {
            ConditionMessage = "Then: bekleme 100–600000 ms olmalı.";
            return;
        }

        _pendingThen.Add(new ConditionAction
        {
            Kind = BuilderAction.Value,
            Argument = ConditionAction.NeedsArgument(BuilderAction.Value) ? argument : string.Empty,
        });
        ConditionMessage = string.Empty;
        UpdateBuilderPreview();
    }

    [RelayCommand]
    private void RemoveConditionAction()
    {
        if (SelectedPendingAction is not { } row || row.Index >= _pendingThen.Count)
        {
            return;
        }

        _pendingThen.RemoveAt(row.Index);
        UpdateBuilderPreview();
    }

    [RelayCommand]
    private void EditConditionAction()
    {
        if (SelectedPendingAction is not { } row || row.Index >= _pendingThen.Count)
        {
            return;
        }

        var action = _pendingThen[row.Index];
        BuilderAction = ConditionActions.FirstOrDefault(x => x.Value == action.Kind);
        BuilderActionArgument = action.Argument;
        // As with clauses, a re-added action goes to the end of the list, not back to its old
        // place.
        RemoveConditionAction();
        ConditionMessage = "Eylem giriş alanlarına alındı: düzeltip 'Ekle'.";
    }

    [RelayCommand]
    private void MoveConditionActionUp()
    {
        MovePendingAction(-1);
    }

    [RelayCommand]
    private void MoveConditionActionDown()
    {
        MovePendingAction(1);
    }

    private void MovePendingAction(int delta)
    {
        if (SelectedPendingAction is not { } row)
        {
            return;
        }

        var target = row.Index + delta;
        if (target < 0 || target >= _pendingThen.Count)
        {
            return;
        }

        (_pendingThen[row.Index], _pendingThen[target]) = (_pendingThen[target], _pendingThen[row.Index]);
        UpdateBuilderPreview();
        // Rebuilding the rows creates new row objects, so the selection is pointed at the moved
        // action's new row. This lets repeated presses keep moving the same action.
        SelectedPendingAction = PendingActions[target];
    }

    [RelayCommand]
    private void ClearConditionBuilder()
    {
        _pendingIf.Clear();
        _pendingThen.Clear();
        _editingRule = null;
        BuilderJoinIndex = 0;
        BuilderRepeatSeconds = 0;
        BuilderCooldownSeconds = 0;
        BuilderMaxFires = 0;
        BuilderCancelWhenFalse = false;
        BuilderExclusive = false;
        // A cleared builder runs in all four modes.
        BuilderRunStopped = BuilderRunRunning = BuilderRunTownLoop = BuilderRunTrace = true;
        UpdateBuilderPreview();
        // _editingRule is a plain field, so the properties derived from it are raised by hand.
        OnPropertyChanged(nameof(IsEditingCondition));
        OnPropertyChanged(nameof(ConditionBuilderTitle));
        OnPropertyChanged(nameof(AddConditionRuleText));
    }

    [RelayCommand]
    private void EditCondition()
    {
        if (SelectedConditionRow is not { } row || row.Index >= Settings.Conditions.Rules.Count)
        {
            ConditionMessage = "Düzenlemek için listeden bir kural seçin.";
            return;
        }

        // Editing puts the rule into the same controls used to create one; 'Update rule' then
        // replaces it in place instead of appending a copy.
        var rule = Settings.Conditions.Rules[row.Index];
        _pendingIf.Clear();
        _pendingIf.AddRange(rule.If.Select(c => c with { }));
        _pendingThen.Clear();
        _pendingThen.AddRange(rule.Then.Select(a => a with { }));
        BuilderRepeatSeconds = rule.RepeatSeconds;
        BuilderCooldownSeconds = rule.CooldownSeconds;
        BuilderMaxFires = rule.MaxFires;
        BuilderCancelWhenFalse = rule.CancelWhenFalse;
        BuilderExclusive = rule.Exclusive;
        // The four run-mode checkboxes mirror the bits 1, 2, 4 and 8 of RunWhen.
        BuilderRunStopped = ((int)rule.RunWhen & 1) != 0;
        BuilderRunRunning = ((int)rule.RunWhen & 2) != 0;
        BuilderRunTownLoop = ((int)rule.RunWhen & 4) != 0;
        BuilderRunTrace = ((int)rule.RunWhen & 8) != 0;
        // The rule is held by reference: later updates look it up by identity, and deleting it
        // clears the builder.
        _editingRule = rule;
        UpdateBuilderPreview();
        OnPropertyChanged(nameof(IsEditingCondition));
        OnPropertyChanged(nameof(ConditionBuilderTitle));
        OnPropertyChanged(nameof(AddConditionRuleText));
        // Switches to the builder view. A successful add or update switches back to the list.
        ConditionTabIndex = 1;
        ConditionMessage = $"Kural {row.Index + 1} oluşturucuda; değiştirip 'Kuralı güncelle'.";
    }

    [RelayCommand]
    private void CancelConditionEdit()
    {
        ClearConditionBuilder();
        ConditionMessage = "Düzenleme bırakıldı (kural değişmedi).";
    }

    [RelayCommand]
    private void AddConditionRule()
    {
        var rule = BuilderRule();

        // Validate the rule alone first: checking the whole list would bury which rule is at fault.
        var problems = new List<string> { };
        // The check runs on a one-rule settings object carrying only the profiles this rule
        // references, so its problems cannot come from other rules or profiles.
        var check = new ConditionSettings { Rules = [rule], Profiles = ReadConditionProfiles(new ConditionSettings { Rules = [rule] }.ReferencedProfiles(), out var unreadable) };
        check.Validate(problems);
        ConditionSettings.ValidateNewRule(rule, problems);
        problems.AddRange(unreadable.Select(m => $"Kural: {m}."));
        if (problems.Count > 0)
        {
            // Single-rule validation reports this rule as the first condition; the prefix is
            // rewritten so the message names the rule being built.
            ConditionMessage = string.Join(" ", problems).Replace("Koşul 1:", "Kural:", StringComparison.Ordinal);
            return;
        }

        var rules = Settings.Conditions.Rules;
        // Editing replaces the rule the builder was loaded from, in place: its position is the
        // execution priority, so neither the end of the list nor the selection might be where it
        // belongs. It must still be there; one removed another way becomes a new rule rather
        // than silently resurrecting above everything else.
        var original = _editingRule;
        int? replaced = original == null ? null : IndexOfRule(original);
        string added;
        if (replaced is { } editedIndex)
        {
            // An edit keeps the rule switched on (or off) as it was, not as the builder defaults.
            rules[editedIndex] = rule with { Enabled = original!.Enabled };
            added = $"Kural {editedIndex + 1} güncellendi";
        }
        else
        {
            // The cap of 100 applies only when the list grows; replacing an edited rule keeps the
            // count the same.
            if (rules.Count >= ConditionSettings.MaxRules)
            {
                ConditionMessage = $"En çok {ConditionSettings.MaxRules} kural olabilir.";
                return;
            }

            rules.Add(rule);
            // A non-null editing rule at this point means the rule under edit is no longer in the
            // list.
            added = _editingRule == null ? "Kural eklendi" : "Düzenlenen kural listede yoktu; yeni kural olarak eklendi";
        }

        // Profiles are re-embedded from the rules as they now stand, before the builder is
        // cleared.
        EmbedConditionProfiles();
        ClearConditionBuilder();
        RebuildConditionRows();
        ConditionTabIndex = 0;
        ConditionMessage = added + " (kalıcı olması için 'Ayarları Kaydet').";
    }

    [RelayCommand]
    private void MoveConditionUp()
    {
        MoveCondition(-1);
    }

    [RelayCommand]
    private void MoveConditionDown()
    {
        MoveCondition(+1);
    }

    private void MoveCondition(int delta)
    {
        if (SelectedConditionRow is not { } row)
        {
            return;
        }

        // The order is saved with the settings, so reordering the live list is enough —
        // no separate persistence path.
        var rules = Settings.Conditions.Rules;
        var target = row.Index + delta;
        if (target < 0 || target >= rules.Count)
        {
            return;
        }

        (rules[row.Index], rules[target]) = (rules[target], rules[row.Index]);
        // The selection is dropped before the rows are rebuilt and then set to the moved rule's
        // new row.
        SelectedConditionRow = null;
        RebuildConditionRows();
        SelectedConditionRow = ConditionRows[target];
    }

    [RelayCommand]
    private void ToggleCondition()
    {
        if (SelectedConditionRow is not { } row)
        {
            return;
        }

        var rule = Settings.Conditions.Rules[row.Index];
        // The rule is changed in place. Its profile references do not change, so nothing is
        // re-embedded.
        rule.Enabled = !rule.Enabled;
        RebuildConditionRows();
        SelectedConditionRow = ConditionRows[row.Index];
    }

    [RelayCommand]
    private void DeleteCondition()
    {
        if (SelectedConditionRow is not { } row)
        {
            return;
        }

        var rules = Settings.Conditions.Rules;
        var removed = rules[row.Index];
        rules.RemoveAt(row.Index);
        if (ReferenceEquals(removed, _editingRule))
        {
            // Deleting the rule under the builder must not leave 'Update rule' resurrecting it.
            ClearConditionBuilder();
        }

        SelectedConditionRow = null;
        // Re-embedding drops the profiles that only the deleted rule loaded.
        EmbedConditionProfiles();
        RebuildConditionRows();
        ConditionMessage = $"Kural {row.Index + 1} silindi (kalıcı olması için 'Ayarları Kaydet').";
    }

    [RelayCommand]
    private void ClearConditions()
    {
        if (Settings.Conditions.Rules.Count == 0)
        {
            return;
        }

        if (!ConfigConfirm($"{Settings.Conditions.Rules.Count} koşulun hepsi silinsin mi? (Kaydetmeden önce 'Kayıtlıyı Yükle' ile geri alınabilir.)", "Koşulları temizle"))
        {
            return;
        }

        Settings.Conditions.Rules.Clear();
        // The builder may still hold one of the removed rules, so it is cleared too.
        ClearConditionBuilder();
        SelectedConditionRow = null;
        EmbedConditionProfiles();
        RebuildConditionRows();
        ConditionMessage = "Bütün koşullar silindi (kalıcı olması için 'Ayarları Kaydet').";
    }

    /// <summary>
    /// Carries the named profiles the rules load into the same settings file, so the answer does
    /// not change with what else is on disk. Returns the profiles that were missing or unreadable.
    /// </summary>
    internal IReadOnlyList<string> EmbedConditionProfiles()
    {
        // The profile map is replaced whole, so profiles that no rule references any more are
        // dropped. Missing or unreadable ones are left out and returned as problems.
        var embedded = ReadConditionProfiles(Settings.Conditions.ReferencedProfiles(), out var problems);
        Settings.Conditions.Profiles = embedded;
        return problems;
    }

    private Dictionary<string, string> ReadConditionProfiles(IEnumerable<string> names, out List<string> problems)
    {
        problems = [];
        var embedded = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Names are trimmed, blank ones are skipped, and case-insensitive duplicates are read
        // once, which matches the case-insensitive keys.
        foreach (var name in names.Select(n => n.Trim()).Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var path = ProfilePath(name);
            // A name that resolves to no path is reported the same way as a file that does not
            // exist.
            if (path == null || !File.Exists(path))
            {
                problems.Add($"'{name}' profili yok");
                continue;
            }

            if (!BotSettings.TryFromJson(File.ReadAllText(path), out var loaded, out var reason))
            {
                problems.Add($"'{name}' okunamadı: {reason}");
                continue;
            }

            // The bodies are stored whole, without their own conditions or live test settings.
            loaded.Conditions = new ConditionSettings();
            loaded.LiveTest = new LiveTestSettings();
            // The key comes from the resolved file name, not from the name as typed in the rule.
            embedded[Path.GetFileNameWithoutExtension(path)] = loaded.ToJson();
        }

        return embedded;
    }

    /// <summary>
    /// Saving writes the whole settings file and returns the worker to this window's settings,
    /// so when a profile applied by a condition is active there, ask first.
    /// </summary>
    internal bool ConfirmSaveOverActiveProfile()
    {
        var active = Status?.ActiveConfigProfile;
        // With no active profile (null or empty), saving proceeds without asking.
        return active is not { Length: > 0 }
            || ConfigConfirm($"Worker'da koşulla uygulanan '{active}' profili etkin. 'Ayarları Kaydet' Worker'ı bu penceredeki ayara döndürür (etkin profil bilgisi silinir). Devam edilsin mi?", "Ayarları Kaydet");
    }

    /// <summary>Why the connection last closed, or the reason none is available.</summary>
    public string LastCloseText
    {
        get
        {
            var close = Status?.LastClose;
            return close is null
                ? "Son bağlantı kapanışı: bu Worker oturumunda kayıt yok."
                : $"Son bağlantı kapanışı: {close.Utc.ToLocalTime():dd.MM HH:mm:ss} — {close.Summary}";
        }
    }

    /// <summary>Everything the Worker recorded about that close, one fact per line.</summary>
    public string LastCloseToolTip
    {
        get
        {
            var close = Status?.LastClose;
            return close is null
                ? "Worker bu oturumda oyun sunucusu bağlantısının kapandığını henüz bildirmedi. Kapanış olunca tür, başlatan, son gelen/giden paket, son canlı tutma, soket hatası ve (varsa) sunucu iletisi burada görünür; ayrıntılı döküm reports\\baglanti-kayitlari klasörüne yazılır."
                : string.Join(Environment.NewLine, close.DescribeLines());
        }
    }

    /// <summary>Whether a close was recorded and it is of a kind that needs attention.</summary>
    public bool LastCloseUnexpected => Status?.LastClose is { } close && close.Kind != Alrorex.Shared.ConnectionCloseKind.LocalLogout;

    public SnapshotCollection<CosItemRow> PetTabRows { get; }
    public SnapshotCollection<CosItemRow> CaravanTabRows { get; }
    public SnapshotCollection<CosItemRow> GuildTabRows { get; }
    /// <summary>
    /// Each read evaluates again against the current time, so the state can change without a new
    /// snapshot.
    /// </summary>
    public CosTabState PetTab => EvaluateCosTab(InventoryTab.Pet).State;
    public CosTabState CaravanTab => EvaluateCosTab(InventoryTab.Caravan).State;
    public CosTabState GuildTab => EvaluateCosTab(InventoryTab.Guild).State;
    internal bool CosObserverContinuousForTests => !_cosObserverGap;
    internal GuildStorageRecord GuildStorageRecordForTests => _guildTabBook.Record;

    private CosInputs CosInputsFor(InventoryTab tab) => new(
        _world, IsInGame, ConnectionText, CosSpecies,
        _cosRefreshed.TryGetValue(tab, out var when) ? when : null,
        DateTime.UtcNow, _cosObserverGap is false);
    /// <summary>
    /// Null when no reference data is loaded or the id is unknown.
    /// </summary>
    private string? CosSpecies(uint refId) => _refs?.Char(refId)?.Name;

    private CosTabResult EvaluateCosTab(InventoryTab tab) => tab switch
    {
        InventoryTab.Pet => CosInventoryLogic.Pet(CosInputsFor(tab), _petTabClock),
        InventoryTab.Caravan => CosInventoryLogic.Caravan(CosInputsFor(tab), _caravanTabClock),
        _ => CosInventoryLogic.Guild(CosInputsFor(tab), _guildTabBook),
    };

    internal void ObserveCosInventory(WorldSnapshot value)
    {
        // A detached window records nothing and leaves the observed version where it was, so
        // snapshots that arrive meanwhile show up as a gap on the next observation.
        if (_detached)
        {
            return;
        }

        // A negative observed version means nothing has been observed yet, so any world version
        // past 1 already counts as a gap. Otherwise a jump of more than one flags a gap: 3 to 4
        // does not, 3 to 5 does. The flag is only ever set here, never cleared.
        if (_cosObservedVersion != _worldVersion)
        {
            // A version that moved on by more than one since the last observation means an arrival was missed.
            if (_cosObservedVersion < 0 ? _worldVersion > 1 : _worldVersion - _cosObservedVersion > 1)
            {
                _cosObserverGap = true;
            }

            _cosObservedVersion = _worldVersion;
        }

        // The clocks and the guild book are fed on every call, even when the version did not move,
        // and they are stamped with the snapshot's own time rather than the current time.
        _petTabClock.Observe(CosInventoryLogic.PrintOf(CosInventoryLogic.PetOf(value, 4)), value.Utc);
        _caravanTabClock.Observe(CosInventoryLogic.PrintOf(CosInventoryLogic.PetOf(value, 2)), value.Utc);
        _guildTabBook.Observe(value);
    }

    private void RefreshPetInventoryTab(bool force) => RefreshCosTab(InventoryTab.Pet, false);
    private void RefreshCaravanTab(bool force) => RefreshCosTab(InventoryTab.Caravan, false);
    private void RefreshGuildStorageTab(bool force) => RefreshCosTab(InventoryTab.Guild, false);
}
