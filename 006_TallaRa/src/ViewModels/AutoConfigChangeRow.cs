/*
 * Wraps one AutoConfigChange for display, passing its text and applicability straight through and
 * adding a selectable flag that starts at the change's default.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Alrorex.GameData;

namespace TallaRa.ViewModels;

public sealed partial class AutoConfigChangeRow : ObservableObject
{
    public AutoConfigChangeRow(AutoConfigChange change)
    {
        Change = change;
        // Assigning the backing field directly sets the initial value without raising a change
        // notification.
        _selected = change.DefaultSelected;
    }

    public AutoConfigChange Change { get; }

    public string Title => Change.Title;

    public string Before => Change.Before;

    public string After => Change.After;

    public string Note => Change.Note;

    public bool CanApply => Change.CanApply;

    /// <summary>
    /// Optional only matters in the Apply state, and every state not listed falls to the last arm.
    /// </summary>
    public string StateText => Change.State switch
    {
        AutoConfigChangeState.Apply => Change.Optional ? "isteğe bağlı" : "uygulanacak",
        AutoConfigChangeState.Customized => "korunacak (elle değiştirilmiş)",
        AutoConfigChangeState.Kept => "korunuyor (Koru)",
        _ => "değişiklik yok"
    };

    [ObservableProperty]
    private bool _selected;

    public override string ToString()
        => $"{Title}: {Before} → {After} ({StateText})";
}
