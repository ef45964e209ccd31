namespace TallaRa.ViewModels;

/// <summary>One of an account settings window's command tabs: its header and its state, so the host can
/// load a target account, ask whether a draft is pending, and discard it.</summary>
public interface IAccountPanelTab
{
    /// <summary>The navigation strip's header.</summary>
    string Header { get; }

    /// <summary>Reloads everything from <paramref name="account"/> and clears the draft.</summary>
    void Load(AccountRowViewModel account);

    /// <summary>True while the tab holds draft state its Save has not persisted.</summary>
    bool IsDirty { get; }

    /// <summary>Drops the draft without reloading.</summary>
    void Discard();
}

/// <summary>A tab whose Save the host can run on its own before switching to another account.</summary>
public interface IAccountPanelSavable
{
    /// <summary>Saves the tab's draft before a switch.</summary>
    string SaveForSwitch();
}
