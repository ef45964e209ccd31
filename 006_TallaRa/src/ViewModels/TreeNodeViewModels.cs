/*
 * Builds the labels, tones and counts for a three-level tree: computer roots, named groups, and
 * one leaf per character. Computer and group nodes recompute their counts from their children on
 * every read instead of storing them. A computer gathers the account rows of its group children,
 * while a group reads its own account children. A character counts as online when its row is
 * verified in game.
 */
using System.Linq;

namespace TallaRa.ViewModels;

/// <summary>
/// Computer root.
/// </summary>
public sealed class ComputerNodeViewModel : TreeNodeViewModel
{
    public ComputerNodeViewModel(ComputerItemViewModel computer)
    {
        Computer = computer;
    }

    public ComputerItemViewModel Computer { get; }

    public override string Header
        => $"{Computer.Name} — {(Computer.Connected ? "bağlı" : "erişilemiyor")}{(Computer.IsLocal ? " (bu bilgisayar)" : string.Empty)}";

    public override RowTone Tone => Computer.Connected ? RowTone.Neutral : RowTone.Unknown;

    public string Title => Computer.IsLocal ? $"{Computer.Name} (bu bilgisayar)" : Computer.Name;

    public string StateText => Computer.Connected ? "bağlı" : "erişilemiyor";

    public bool Connected => Computer.Connected;

    /// <summary>
    /// Only accounts under direct group children are counted, so an account node attached straight
    /// to the computer is left out of both counts.
    /// </summary>
    private IEnumerable<AccountRowViewModel> Rows
        => Children.OfType<GroupNodeViewModel>().SelectMany(g => g.Accounts);

    public override int TotalCount => Rows.Count();

    /// <summary>
    /// Every read walks the whole subtree again, and the header and tooltip each read it.
    /// </summary>
    public override int OnlineCount => Rows.Count(r => r.IsInGameVerified);

    public override string ToolTipText
        => $"{Title} — {Computer.ConnectionText}{Environment.NewLine}{Computer.DetailText}{Environment.NewLine}" +
           $"{TotalCount} karakter, {OnlineCount} oyunda";
}

/// <summary>
/// A named group inside a server.
/// </summary>
public sealed class GroupNodeViewModel : TreeNodeViewModel
{
    public GroupNodeViewModel(string group, Guid? computerId)
    {
        Group = group;
        ComputerId = computerId;
    }

    public string Group { get; }

    public Guid? ComputerId { get; }

    public IEnumerable<AccountRowViewModel> Accounts
        => Children.OfType<AccountNodeViewModel>().Select(a => a.Row);

    public string Title => Group;

    /// <summary>
    /// Counts the account children by their node type; for example, 2 verified out of 5 accounts
    /// gives a header like "Group  (2/5)".
    /// </summary>
    public override int TotalCount => Children.Count(c => c is AccountNodeViewModel);

    public override int OnlineCount => Accounts.Count(r => r.IsInGameVerified);

    public override string Header => $"{Group}  ({OnlineCount}/{TotalCount})";

    public override string ToolTipText
        => $"{Group}: {TotalCount} karakter, {OnlineCount} oyunda (doğrulanmış ve bilgisi güncel)";
}

/// <summary>
/// One character: the nickname first, the profile name when no nickname is known.
/// </summary>
public sealed class AccountNodeViewModel : TreeNodeViewModel
{
    public AccountNodeViewModel(AccountRowViewModel row)
    {
        Row = row;
    }

    public AccountRowViewModel Row { get; }

    /// <summary>
    /// Falls back to the profile name while no nickname is known, and marks simulation profiles
    /// with " (sim)".
    /// </summary>
    public override string Header
        => (Row.HasNick ? Row.CharacterNick : Row.ProfileName) + (Row.Profile.IsSimulation ? " (sim)" : string.Empty);

    public override RowTone Tone => Row.Tone;

    public override bool IsAccount => true;

    public bool HasNick => Row.HasNick;

    public MainStatusKind StatusKind => Row.StatusKind;

    public override string ToolTipText
        => $"{(Row.HasNick ? Row.CharacterNick : "Karakter adı henüz bilinmiyor")} — profil: {Row.DisplayName}{Environment.NewLine}" +
           $"Durum: {Row.StatusLabel}{(Row.StatusDetail.Length > 0 ? " — " + Row.StatusDetail : string.Empty)}";
}
