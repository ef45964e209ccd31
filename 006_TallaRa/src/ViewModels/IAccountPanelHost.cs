using Alrorex.GameData;
using TallaRa.Data;

namespace TallaRa.ViewModels;

/// <summary>What the account panel asks of the account settings window that hosts it: tree selection and
/// notice of a saved profile.</summary>
public interface IAccountPanelHost
{
    /// <summary>Moves the tree selection onto a row of the open settings window.</summary>
    void SelectAccountInTree(AccountRowViewModel row);

    /// <summary>The profile persisted by <c>Save</c>; the host re-renders what it shows of it.</summary>
    void ProfileSaved(ProfileRecord profile);
}
