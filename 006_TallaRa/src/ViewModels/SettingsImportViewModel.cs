/*
 * Copies chosen sections of another character's saved bot settings into the current character's
 * candidate settings for one scope. The host supplies the sources, the current target, reference
 * data and the last undo record, and takes results back through ApplyImported and ApplyImportUndo.
 * Changes to scope, search text, source or merge go through the generated On...Changed hooks into
 * ApplyFilter and RebuildParts, which rebuild the source rows, the part rows and the detail lines.
 * Apply compares the target against a fingerprint taken when the parts were built, and stops if
 * they differ. Undo asks for confirmation when the imported sections were edited since the import.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrorex.Shared.Bot;

namespace TallaRa.ViewModels;

/// <summary>
/// Hazır karakter kaydından toplu aktarım. Kaynaklar kayıtlı profillerdir
/// (<see cref="ISettingsImportHost"/>). Aktarılan bölümler yalnız aday ayara
/// yazılır; kaydetmek mevcut kaydetme akışına bırakılır. Geri al, son aktarımın
/// anlık görüntüsünü kullanır.
/// </summary>
public sealed partial class SettingsImportViewModel : ObservableObject
{
    /// <summary>
    /// ImportTarget and ImportUndo are read from the host at each use rather than stored here.
    /// </summary>
    private readonly ISettingsImportHost _host;
    /// <summary>
    /// Full sorted source list from the last ReloadSources; ApplyFilter derives Sources from it, so
    /// searching does not query the host again.
    /// </summary>
    private IReadOnlyList<SettingsImportSource> _all = [];
    /// <summary>
    /// Target fingerprint for the current scope, taken in RebuildParts; Apply compares against it.
    /// It stays empty until parts are first built.
    /// </summary>
    private string _previewBase = string.Empty;

    internal SettingsImportViewModel(ISettingsImportHost host, SettingsImportScope scope)
    {
        _host = host;
        // Assigning the backing field skips OnScopeChanged, so no filter or part rebuild runs
        // during construction.
        _scope = scope;
        ReloadSources();
        RefreshUndo();
    }

    /// <summary>Çerçeveye çağrı: pencere kapansın.</summary>
    public event Action? CloseRequested;

    public ObservableCollection<SettingsImportSourceRow> Sources { get; } = [];
    public ObservableCollection<SettingsImportPartRow> Parts { get; } = [];
    /// <summary>Seçili bölümün ayrıntı satırları.</summary>
    public ObservableCollection<string> DetailLines { get; } = [];

    /// <summary>Aktarım kapsamı: toz&eşya veya şehir hareketi.</summary>
    [ObservableProperty]
    private SettingsImportScope _scope;

    /// <summary>Soldaki liste araması: nick, profil, sunucu ve grup.</summary>
    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>Kaynak seçimi (soldaki liste).</summary>
    [ObservableProperty]
    private SettingsImportSourceRow? _selectedSource;

    /// <summary>Bölüm seçimi (ortadaki liste).</summary>
    [ObservableProperty]
    private SettingsImportPartRow? _selectedPart;

    /// <summary>False: kaynak seçili alan aynen alınır. True: liste alanlarına
    /// kaynaktaki öğeler eklenir (yinelenenler atlanır).</summary>
    [ObservableProperty]
    private bool _merge;

    /// <summary>Geri al uygulanabilir (en az bir aktarım var).</summary>
    [ObservableProperty]
    private bool _canUndo;

    /// <summary>Geri al metni: hangi aktarımın geri alınacağı açıklanır.</summary>
    [ObservableProperty]
    private string _undoText = "Geri al";

    /// <summary>Aktarımdan sonra etkilenen bölümlerde elle değişiklik varsa
    /// geri al onay ister.</summary>
    [ObservableProperty]
    private bool _undoNeedsConfirm;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    /// <summary>Seçili bölümler uygulanırsa kaydı engelleyecek sorunlar.</summary>
    [ObservableProperty]
    private string _validationText = string.Empty;

    /// <summary>Kayıt taramasının okuyamadığı veya ayarsız profiller.</summary>
    [ObservableProperty]
    private string _missingText = string.Empty;

    public string Title => "Hazır Karakter Kaydından Seç — " + SettingsImportLogic.ScopeTitle(Scope);

    public string ScopeTitle => SettingsImportLogic.ScopeTitle(Scope);

    // İki RadioButton tek kapsama bağlanır; yalnız işaretlenenin setter'ı kapsamı kurar.
    public bool IsPickupScope
    {
        get => Scope == SettingsImportScope.Pickup;
        // Setting false does nothing; OnScopeChanged raises both IsPickupScope and IsTownScope, so
        // both buttons refresh.
        set { if (value) Scope = SettingsImportScope.Pickup; }
    }

    public bool IsTownScope
    {
        get => Scope == SettingsImportScope.Town;
        set { if (value) Scope = SettingsImportScope.Town; }
    }

    public bool HasSelection => SelectedSource is not null;

    public bool HasMissing => MissingText.Length > 0;

    public bool HasValidation => ValidationText.Length > 0;

    public string SourceText
    {
        // Sources is the filtered list, so the first message also shows when a search matches
        // nothing.
        get
        {
            var source = SelectedSource?.Source;
            if (source is null)
                return Sources.Count == 0
                    ? "Kayıtlı ayarı olan başka karakter yok (önce o karakterin bot ayarlarını kaydedin)."
                    : "Soldaki listeden bir karakter seçin: farklar burada görünür, ayar değişmez.";
            return $"Kaynak: {source.Nick} ({source.Server}, profil '{source.ProfileName}') — kayıtlı ayar okunur; "
                + "o karakterin penceresindeki kaydedilmemiş değişiklikler dahil değildir. "
                + "Parola ve proxy bilgisi okunmaz, aktarılmaz.";
        }
    }

    /// <summary>Soldaki listeyi kaynaktaki profillerden yenile (arama uygulanır).</summary>
    [RelayCommand]
    public void ReloadSources()
    {
        // The selection is remembered by ProfileId because the reload builds new row objects.
        var keepId = SelectedSource?.Source.ProfileId;
        var (found, missing) = _host.LoadImportSources();
        // Ordered by nick, then server, then profile name, ignoring case under the current
        // culture.
        _all = [.. found
            .OrderBy(s => s.Nick, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(s => s.Server, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(s => s.ProfileName, StringComparer.CurrentCultureIgnoreCase)];
        // At most 12 names are listed; for example 15 unreadable profiles give the count 15,
        // twelve names and an ellipsis.
        MissingText = missing.Count == 0 ? string.Empty
            : $"Kayıtlı bot ayarı olmayan ya da okunamayan {missing.Count} karakter listelenmez: "
              + string.Join(", ", missing.Take(12)) + (missing.Count > 12 ? "…" : string.Empty) + ".";
        ApplyFilter();
        // ApplyFilter already kept the matching row, so this usually reassigns that row; if the
        // profile is gone the selection becomes null.
        SelectedSource = keepId.HasValue ? Sources.FirstOrDefault(r => r.Source.ProfileId == keepId.Value) : null;
        // Raised here because Sources.Count may change while the selection does not, in which case
        // OnSelectedSourceChanged would not run.
        OnPropertyChanged(nameof(SourceText));
    }

    private void ApplyFilter()
    {
        var keepId = SelectedSource?.Source.ProfileId;
        // Every search word must appear in at least one of nick, profile, server or group; "ali
        // eu" matches nick "Ali" on server "EU1". Empty text gives no words, and All is then true
        // for every source.
        var parts = SearchText.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var rows = _all.Where(s => parts.All(p =>
                s.Nick.Contains(p, StringComparison.CurrentCultureIgnoreCase)
                || s.ProfileName.Contains(p, StringComparison.CurrentCultureIgnoreCase)
                || s.Server.Contains(p, StringComparison.CurrentCultureIgnoreCase)
                || s.Group.Contains(p, StringComparison.CurrentCultureIgnoreCase)))
            .Select(s => new SettingsImportSourceRow(s,
                $"{s.Nick} · {s.Server}",
                $"profil '{s.ProfileName}'{(s.Group.Length > 0 ? " (" + s.Group + ")" : string.Empty)} · {SettingsImportLogic.SourceSummary(s, Scope)}"))
            .ToList();
        Sources.Clear();
        foreach (var row in rows) Sources.Add(row);
        // Eski seçim listede kaldıysa korunur; kalmadıysa seçim kalkar.
        var keeper = keepId.HasValue ? Sources.FirstOrDefault(r => r.Source.ProfileId == keepId.Value) : null;
        // Rows are new objects, so a kept profile gets a new reference here and
        // OnSelectedSourceChanged rebuilds the parts.
        if (!ReferenceEquals(keeper, SelectedSource))
            SelectedSource = keeper;
    }

    private void RebuildParts()
    {
        // The part is remembered by Key because the rows are recreated below.
        var keepPart = SelectedPart?.Key;
        Parts.Clear();
        DetailLines.Clear();
        ValidationText = string.Empty;
        var target = _host.ImportTarget;
        // The fingerprint is taken before diffing, even with no source, so Apply can detect later
        // changes to the target.
        _previewBase = SettingsImportLogic.ScopeFingerprint(target, Scope);
        var source = SelectedSource?.Source.Settings;
        if (source is null) { SelectedPart = null; return; }
        // Merge is passed to the diff, so toggling it changes the parts shown.
        foreach (var diff in SettingsImportLogic.DiffScope(target, source, Scope, Merge, _host.ImportRefs))
        {
            var row = new SettingsImportPartRow(diff);
            // Ticking or unticking a part revalidates; rows and their handlers are dropped on the
            // next Parts.Clear.
            row.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(SettingsImportPartRow.Selected)) RefreshValidation(); };
            Parts.Add(row);
        }
        // Fallback order is the same key, then the first applicable part, then the first part;
        // null when there are no parts.
        SelectedPart = Parts.FirstOrDefault(p => p.Key == keepPart)
            ?? Parts.FirstOrDefault(p => p.CanApply)
            ?? Parts.FirstOrDefault();
        RefreshValidation();
    }

    /// <summary>Seçili bölümün ayrıntı kutusu tümüyle doldurulur.</summary>
    private void RebuildDetail()
    {
        DetailLines.Clear();
        // With no part selected the detail box stays empty.
        if (SelectedPart is not { } part) return;
        DetailLines.Add(part.Title + ": " + part.SummaryText);
        if (part.Diff.Same)
            DetailLines.Add("İki karakterde aynı: aktarılacak bir şey yok.");
        foreach (var line in part.Diff.Lines)
            DetailLines.Add(line);
    }

    /// <summary>
    /// Seçili bölümler birlikte aday ayara uygulanarak sınanır; sonuç kaydedilmez.
    /// </summary>
    private void RefreshValidation()
    {
        var source = SelectedSource?.Source.Settings;
        if (source is null) { ValidationText = string.Empty; return; }
        // Only parts that are both ticked and applicable are tested together.
        var keys = Parts.Where(p => p.Selected && p.CanApply).Select(p => p.Key).ToList();
        if (keys.Count == 0) { ValidationText = string.Empty; return; }
        // A preview only: the undo record is discarded and nothing reaches the host, so the real
        // settings stay unchanged.
        var preview = SettingsImportLogic.Apply(_host.ImportTarget, source, Scope, keys, Merge, string.Empty, DateTime.UtcNow).Item1;
        var problems = SettingsImportLogic.ScopeProblems(preview, Scope);
        ValidationText = problems.Count == 0
            ? string.Empty
            : "Uygulanırsa ayar kaydedilemez: " + string.Join(" ", problems) + " (İlgili bölümü de işaretleyin ya da sonra düzenleyin.)";
    }

    /// <summary>
    /// Seçilen kaynaktan seçili bölümleri aday ayara yazar. Gerçek ayar yalnız
    /// başarılı aktarımdan sonra değişir; kaydetmek mevcut Ayarları Kaydet akışına bırakılır.
    /// </summary>
    [RelayCommand]
    private void Apply()
    {
        var source = SelectedSource?.Source;
        // Without a selected source that has settings, nothing is applied.
        if (source?.Settings is not { } settings) { StatusMessage = "Önce soldaki listeden bir karakter seçin."; return; }
        var target = _host.ImportTarget;
        // The target changed after the preview, so the diffs are rebuilt and the user must apply
        // again.
        if (SettingsImportLogic.ScopeFingerprint(target, Scope) != _previewBase)
        {
            RebuildParts();
            StatusMessage = "Bu karakterin ayarı önizlemeden sonra değişti: farklar yenilendi. Kontrol edip yeniden 'Seçili bölümleri uygula'.";
            return;
        }
        var chosen = Parts.Where(p => p.Selected && p.CanApply).ToList();
        if (chosen.Count == 0) { StatusMessage = "Uygulanacak bölüm işaretli değil; ayarlar değişmedi."; return; }
        // The description names the source nick, the scope title and every chosen part title, and
        // is stored with the undo record.
        var description = $"'{source.Nick}' kaydından {ScopeTitle} aktarımı ({string.Join(", ", chosen.Select(r => r.Title))})";
        // Returns the updated settings and the undo record; both go to the host with the message.
        var (updated, undo) = SettingsImportLogic.Apply(target, settings, Scope, chosen.Select(r => r.Key), Merge, description, DateTime.UtcNow);
        var message = description + " uygulandı" + (Merge ? " (listeler birleştirildi)" : string.Empty)
            + "; kaydedilmedi — kalıcı olması için 'Ayarları Kaydet'. 'Geri al' bu aktarımı geri alır.";
        _host.ApplyImported(updated, undo, message);
        // A new import drops any pending undo confirmation.
        UndoNeedsConfirm = false;
        // Parts are rebuilt against the updated target, which also renews _previewBase.
        RebuildParts();
        RefreshUndo();
        StatusMessage = message;
    }

    /// <summary>
    /// Checks for edits since the import before reverting.
    /// </summary>
    [RelayCommand]
    private void Undo() => UndoCore(confirmed: false);

    /// <summary>
    /// Skips the edit check after the user agreed to lose those edits.
    /// </summary>
    [RelayCommand]
    private void ConfirmUndo() => UndoCore(confirmed: true);

    [RelayCommand]
    private void CancelUndo()
    {
        UndoNeedsConfirm = false;
        StatusMessage = "Geri alma iptal edildi; ayarlar değişmedi.";
    }

    private void UndoCore(bool confirmed)
    {
        var undo = _host.ImportUndo;
        // RefreshUndo here clears a stale CanUndo when the host holds no record.
        if (undo is null) { StatusMessage = "Geri alınacak aktarım yok."; RefreshUndo(); return; }
        // Only unconfirmed calls check; ChangedSinceImport compares the current target with the
        // undo record.
        if (!confirmed && SettingsImportLogic.ChangedSinceImport(_host.ImportTarget, undo))
        {
            // Aktarımdan sonra el ile değiştirilen aynı bölümler yine eski değere
            // dönecekti: sessiz geri dönmek yerine onay istenir.
            UndoNeedsConfirm = true;
            StatusMessage = "Aktarımdan sonra bu bölümlerde değişiklik yapıldı: geri alırsanız o değişiklikler de kaybolur. Devam etmek için 'Evet, geri al'.";
            return;
        }
        UndoNeedsConfirm = false;
        var reverted = SettingsImportLogic.Undo(_host.ImportTarget, undo);
        var message = undo.Description + " geri alındı; kaydedilmedi — kalıcı olması için 'Ayarları Kaydet'.";
        _host.ApplyImportUndo(reverted, message);
        // Rebuilds the diffs against the reverted target and renews the fingerprint.
        RebuildParts();
        RefreshUndo();
        StatusMessage = message;
    }

    public void RefreshUndo()
    {
        var undo = _host.ImportUndo;
        CanUndo = undo is not null;
        // The time is the record's UTC stamp converted to local time, e.g. "(14:05)".
        UndoText = undo is null ? "Geri al" : $"Geri al: {SettingsImportLogic.ScopeTitle(undo.Scope)} aktarımı ({undo.Utc.ToLocalTime():HH:mm})";
        // A missing record also removes any pending confirmation.
        if (undo is null) UndoNeedsConfirm = false;
    }

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke();

    partial void OnScopeChanged(SettingsImportScope value)
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(ScopeTitle));
        OnPropertyChanged(nameof(IsPickupScope));
        OnPropertyChanged(nameof(IsTownScope));
        // ApplyFilter recreates rows, so a kept selection already triggers a part rebuild; the
        // explicit RebuildParts covers the case with no selection.
        ApplyFilter();
        RebuildParts();
        StatusMessage = string.Empty;
    }

    /// <summary>
    /// Selection is kept only if the selected profile still matches the search.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilter();

    partial void OnSelectedSourceChanged(SettingsImportSourceRow? value)
    {
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(SourceText));
        // Any source change, including clearing it, rebuilds parts and fingerprint.
        RebuildParts();
        StatusMessage = string.Empty;
    }

    /// <summary>
    /// Detail lines follow the selected part only.
    /// </summary>
    partial void OnSelectedPartChanged(SettingsImportPartRow? value) => RebuildDetail();

    /// <summary>
    /// Merge changes the diff, so parts and validation are rebuilt.
    /// </summary>
    partial void OnMergeChanged(bool value) => RebuildParts();

    /// <summary>
    /// HasValidation is computed, so it is raised whenever its text changes.
    /// </summary>
    partial void OnValidationTextChanged(string value) => OnPropertyChanged(nameof(HasValidation));

    /// <summary>
    /// Keeps HasMissing in step with the missing-profile text.
    /// </summary>
    partial void OnMissingTextChanged(string value) => OnPropertyChanged(nameof(HasMissing));
}
