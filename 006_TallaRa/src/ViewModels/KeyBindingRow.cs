using CommunityToolkit.Mvvm.ComponentModel;
using Alrorex.Shared.Bot;

namespace TallaRa.ViewModels;

/// <summary>
/// One key-preference textbox; the trimmed text is written back to the key settings.
/// </summary>
public sealed partial class KeyBindingRow : ObservableObject
{
    private readonly KeyBindingSettings _settings;

    public KeyBindingRow(KeyBindingSettings settings, KeyAction action, string label)
    {
        _settings = settings;
        Action = action;
        Label = label;
        // The backing field is set directly, so construction raises no change and writes nothing
        // back.
        _text = settings.Key(action);
    }

    public KeyAction Action { get; }

    public string Label { get; }

    [ObservableProperty]
    private string _text;

    /// <summary>
    /// Every edit stores the trimmed text, while the textbox keeps what was typed.
    /// </summary>
    partial void OnTextChanged(string value) => _settings.Keys[Action] = value.Trim();
}
