/*
 * Defines rows for a settings import dialog: a source row shown by its title, and a checkable part
 * row that wraps one diff between this character's settings and the source's. A part row is
 * pre-checked only when it differs and is not risky, and its display text is read from the diff.
 */
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Alrorex.GameData;
using TallaRa.Services;
using TallaRa.Views;

namespace TallaRa.ViewModels;

public sealed record SettingsImportSourceRow(SettingsImportSource Source, string Title, string Detail)
{
    /// <summary>
    /// Returns only Title, in place of the record's default text listing every member.
    /// </summary>
    public override string ToString() => Title;
}

/// <summary>
/// Settings import diff satırı: iki tarafın o parçaya ait özeti ve değişiklik
/// cümlesi; onay kutusu parçanın uygulanıp uygulanmayacağını seçer.
/// </summary>
public sealed partial class SettingsImportPartRow : ObservableObject
{
    [ObservableProperty] private bool _selected;

    public SettingsImportPartRow(SettingsImportDiff diff)
    {
        Diff = diff;
        // Identical parts and risky parts both start unchecked, so the user must tick a risky part
        // by hand.
        _selected = !diff.Same && !diff.Part.Risky;
    }

    public SettingsImportDiff Diff { get; }
    public string Key => Diff.Part.Key;
    public string Title => Diff.Part.Title;
    public string ChangeText => Diff.ChangeText;
    /// <summary>
    /// Applying a part whose two sides are already the same would change nothing.
    /// </summary>
    public bool CanApply => !Diff.Same;
    public bool Risky => Diff.Part.Risky;

    public string Note => Diff.Part.Risky
        ? "Hesap varlığını değiştirir / otomasyon açar: kendiliğinden işaretlenmez. " + Diff.Part.Note
        : Diff.Part.Note;

    /// <summary>
    /// Shows this character's current value first, then the source's value.
    /// </summary>
    public string SummaryText => "bu karakter: " + Diff.CurrentSummary + " → kaynak: " + Diff.SourceSummary;

    public override string ToString() => Title + ": " + ChangeText;
}
