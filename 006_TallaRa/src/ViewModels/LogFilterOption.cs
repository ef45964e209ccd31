/*
 * Wraps one log filter as a bindable on/off switch with a tool tip built from its info; each
 * change of IsOn passes this option to the callback given at construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using Alrorex.Shared.Bot;

namespace TallaRa.ViewModels;

public sealed partial class LogFilterOption : ObservableObject
{
    private readonly Action<LogFilterOption> _changed;
    [ObservableProperty] private bool _isOn;

    public LogFilterOption(LogFilterInfo info, bool on, Action<LogFilterOption> changed)
    {
        Info = info;
        // Sets the field directly, so the initial state does not fire the callback.
        _isOn = on;
        _changed = changed;
    }

    public LogFilterInfo Info { get; }

    public LogFilterCategory Category => Info.Category;

    public string Label => Info.Label;

    public string ToolTip => $"Gizlenen satırlar: {Info.Lines}\nphBot: {Info.PhBot}\nYalnız kullanıcı günlüğü (özet görünüm) süzülür; Ayrıntılı log ve dosya değişmez.";

    partial void OnIsOnChanged(bool value) => _changed(this);
}
