/*
 * Wraps an ImbueChoice as a bindable row. The constructor fixes Key once and calls Apply, and each
 * later Apply copies a new choice into the observable properties so bound views update in place.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TallaRa.ViewModels;

/// <summary>
/// One imbue menu slot for the ImbueRowItem DataTemplate — ObservableObject so a later Apply
/// updates the bound row in place.
/// </summary>
public sealed partial class ImbueChoiceRow : ObservableObject
{
    public ImbueChoiceRow(ImbueChoice c)
    {
        Key = c.Key;
        Apply(c);
    }

    public string Key { get; }
    /// <summary>
    /// Assigned through Apply in the constructor, which is why the null-forgiving initializer is
    /// acceptable.
    /// </summary>
    public ImbueChoice Choice { get; private set; } = null!;

    public void Apply(ImbueChoice c)
    {
        Choice = c;
        Kind = c.Kind;
        SkillId = c.SkillId;
        Name = c.Name;
        Icon = c.Icon;
        // HasIcon depends only on Kind, not on whether Icon is empty.
        HasIcon = c.Kind != ImbueRowKind.None;
        Detail = c.Detail;
        // An empty status stays empty; otherwise a separator is prefixed, so "x" becomes " · x".
        StatusText = c.StatusText.Length == 0 ? string.Empty : " · " + c.StatusText;
        Tooltip = c.Tooltip;
        Usable = c.Usable;
        Active = c.Active;
        IsSaved = c.Kind == ImbueRowKind.Saved;
    }

    [ObservableProperty] private ImbueRowKind _kind;
    [ObservableProperty] private uint _skillId;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _icon = string.Empty;
    [ObservableProperty] private bool _hasIcon;
    [ObservableProperty] private string _detail = string.Empty;
    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private string _tooltip = string.Empty;
    [ObservableProperty] private bool _usable;
    [ObservableProperty] private bool _active;
    [ObservableProperty] private bool _isSaved;
}
