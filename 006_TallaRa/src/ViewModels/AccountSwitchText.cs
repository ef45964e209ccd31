namespace TallaRa.ViewModels;

/// <summary>The phrasing of the unsaved-changes questions when changing accounts in the tree.</summary>
public static class AccountSwitchText
{
    /// <summary>Asked when the current account has unsaved edits and a switch is requested: a null target
    /// means the selection is being cleared.</summary>
    public static string Question(AccountRowViewModel current, AccountRowViewModel? target, IEnumerable<IAccountPanelTab> dirtyTabs)
    {
        // Headers appear in the order the tabs are enumerated. An empty tab list leaves empty
        // parentheses.
        var names = string.Join(", ", dirtyTabs.Select(t => t.Header));
        // A null target changes the wording to clearing the selection instead of naming a
        // destination account.
        var destination = target is null ? "Seçim kaldırılmadan önce" : $"“{target.ProfileName}” hesabına geçmeden önce";
        return $"“{current.ProfileName}” hesabında kaydedilmemiş değişiklik var ({names}). {destination} ne yapılsın?";
    }

    /// <summary>Shown for dirty tabs whose changes cannot be saved from here; each tab has its own Save button.</summary>
    public static string NotSavable(IEnumerable<IAccountPanelTab> tabs) =>
        string.Join(", ", tabs.Select(t => t.Header)) +
        " sekmesindeki değişiklik buradan kaydedilemez: o sekmenin kendi Kaydet düğmesini kullanın (önce \"Bu hesapta kal\") ya da değişiklikleri atın.";
}
