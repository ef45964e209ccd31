using Alrorex.GameData;
using Alrorex.Shared.Bot;

namespace TallaRa.ViewModels;

// Flat, UI-less view of the mastery context menu: ordered items the view renders as one
// flat ContextMenu (headers, separators, real commands).
public sealed record MasteryMenuItem(
    MasteryMenuAction Action, string Header, bool Enabled, string ToolTip,
    bool IsChecked = false, bool IsHeader = false, bool IsSeparator = false)
{
    public uint MasteryId { get; init; }

    public string MasteryName { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to an empty array, so items without chains never hold null here.
    /// </summary>
    public IReadOnlyList<SkillChain> Chains { get; init; } = Array.Empty<SkillChain>();

    public byte TargetLevel { get; init; }

    /// <summary>
    /// Separators and titles carry action None and are always disabled.
    /// </summary>
    public static MasteryMenuItem Separator() => new(MasteryMenuAction.None, string.Empty, false, string.Empty, IsSeparator: true);

    public static MasteryMenuItem Title(string text, string tip) =>
        new(MasteryMenuAction.None, text, false, tip, IsHeader: true);
}

public sealed record MasteryMenu(MasteryTreeNode Node, IReadOnlyList<MasteryMenuItem> Items)
{
    /// <summary>
    /// Returns the first match in list order, or null; asking for None returns the first title or
    /// separator.
    /// </summary>
    public MasteryMenuItem? Find(MasteryMenuAction action) => Items.FirstOrDefault(i => i.Action == action);
}

// Inputs for building the mastery menu, free of UI and IO.
public sealed record MasteryMenuContext(
    SkillCharacterState State,
    SkillTreeCatalog Catalog,
    IReadOnlyDictionary<byte, int> Costs,
    MasterySettings Settings,
    MasteryLimit? Limit,
    string? SendBlock,
    SpendRequestTracker Requests);
