/*
 * Holds the show and flash switches for one notification kind; a change to either calls the shared
 * parameterless callback. IsOn is only an alias of IsFlash.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using Alrorex.Shared.Bot;

namespace TallaRa.ViewModels;

public sealed partial class NotificationKindOption : ObservableObject
{
    private readonly Action _changed;
    [ObservableProperty] private bool _isShown;
    [ObservableProperty] private bool _isFlash;

    public NotificationKindOption(NotificationEventInfo info, bool shown, bool flash, Action changed)
    {
        Info = info;
        _isShown = shown;
        _isFlash = flash;
        _changed = changed;
    }

    public NotificationEventInfo Info { get; }
    public string Kind => Info.Kind;
    public string Label => Info.Label;
    public string ToolTip => Info.ToolTipText;
    public bool IsOn
    {
        get => IsFlash;
        set => IsFlash = value;
    }

    partial void OnIsShownChanged(bool value) => _changed();

    partial void OnIsFlashChanged(bool value)
    {
        // IsOn has no field of its own, so bindings to it are told here whenever IsFlash changes.
        OnPropertyChanged(nameof(IsOn));
        _changed();
    }
}
