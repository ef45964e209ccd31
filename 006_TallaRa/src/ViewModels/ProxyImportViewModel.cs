using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Alrorex.Shared;
using TallaRa.Data;

namespace TallaRa.ViewModels;

/// <summary>Proxy içe aktarmanın sonucu: güncellenen hesaplar, kütüphaneye yeni eklenen kayıt sayısı, satır hataları.</summary>
public sealed record ProxyImportApplyResult(IReadOnlyList<ProfileRecord> Updated, int Created, IReadOnlyList<string> Errors);

/// <summary>
/// "Proxy içe aktar" penceresi: yapıştırılan satırlar (<see cref="ProxyLineParser"/>) önizlenir; uygulanınca her
/// satır kütüphaneye girer (aynı uç varsa o kullanılır) ve sırayla seçili hesaplara atanır: 1. satır 1. hesaba,
/// 2. satır 2. hesaba… Hesaptan fazla satır yalnız kütüphaneye eklenir.
/// </summary>
public sealed partial class ProxyImportViewModel : ObservableObject
{
    private readonly IReadOnlyList<ProfileRecord> _targets;
    private List<ProxyLineResult> _parsed = [];

    public ProxyImportViewModel(IReadOnlyList<ProfileRecord> targets, ProxyLibraryStore? library)
    {
        _targets = targets;
        Store = library;
        Summary = targets.Count == 0
            ? "Satırlar yalnız proxy kütüphanesine eklenir."
            : $"{targets.Count} hesap seçili: satırlar sırayla bu hesaplara atanır.";
    }

    /// <summary>Proxy kütüphanesi; pencere, verilmediyse sahibinin veritabanından kurar.</summary>
    public ProxyLibraryStore? Store { get; set; }

    public ObservableCollection<ProxyImportRow> Rows { get; } = [];

    [ObservableProperty] private string _summary;

    public void Preview(string text)
    {
        var lines = (text ?? string.Empty).Split('\n').Select(l => l.Trim()).ToList();
        _parsed = lines
            .Select((line, i) => (line, i))
            .Where(x => x.line.Length > 0 && !x.line.StartsWith('#'))
            .Select(x => ProxyLineParser.ParseLine(x.line, x.i + 1, ProxyKind.Socks5))
            .ToList();
        Rows.Clear();
        for (var i = 0; i < _parsed.Count; i++)
        {
            var p = _parsed[i];
            Rows.Add(new ProxyImportRow(p.Index, p.MaskedInput, p.Success ? "Geçerli" : p.Error,
                i < _targets.Count ? _targets[i].Name : "(yalnız kütüphane)", p.Success));
        }
        var ok = _parsed.Count(p => p.Success);
        Summary = $"{_parsed.Count} satır, {ok} geçerli." + (_targets.Count > 0 && ok < _targets.Count
            ? $" {_targets.Count - Math.Min(ok, _targets.Count)} hesaba proxy düşmüyor."
            : string.Empty);
    }

    public ProxyImportApplyResult Apply()
    {
        var errors = _parsed.Where(p => !p.Success).Select(p => $"Satır {p.Index}: {p.Error}").ToList();
        var good = _parsed.Where(p => p.Success).ToList();
        if (good.Count == 0)
            return new ProxyImportApplyResult([], 0, errors.Count > 0 ? errors : ["İçe aktarılacak geçerli satır yok."]);
        if (Store is null)
            return new ProxyImportApplyResult([], 0, ["Proxy kütüphanesi açılamadı; içe aktarılmadı."]);

        var items = good.Select((p, i) => new ProxyImportItem(p.Proxy!, i < _targets.Count ? _targets[i].Id : null)).ToList();
        var outcomes = Store.ImportAndAssign(items);
        var updated = new List<ProfileRecord>();
        for (var i = 0; i < outcomes.Count; i++)
        {
            var outcome = outcomes[i];
            if (outcome.Assignment?.Profile is { } profile) updated.Add(profile);
            var error = outcome.Error ?? outcome.Assignment?.Error;
            if (!outcome.Ok && error is not null) errors.Add($"Satır {good[i].Index}: {error}");
        }
        var created = outcomes.Count(o => o.Created);
        Summary = $"{created} yeni kütüphane kaydı, {updated.Count} hesap güncellendi" + (errors.Count > 0 ? $", {errors.Count} hata." : ".");
        return new ProxyImportApplyResult(updated, created, errors);
    }

    /// <summary>Önizlemeyi ve ayrıştırılan satırları (parolalarıyla) bırakır.</summary>
    public void Clear()
    {
        _parsed = [];
        Rows.Clear();
    }
}
