/*
 * Serves as the panel's host over the main view model. It watches the account list so the panel
 * hears when its shown or pending row disappears. It moves the tree selection to a given row by
 * expanding that node's ancestors and selecting it alone, and it reports profile saves by
 * reloading profiles and setting the status bar. All tree work recurses over TreeRoots and
 * Children.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Linq;
using TallaRa.Data;

namespace TallaRa.ViewModels;

/// <summary>Connects the account panel to the main view model's account list and tree.</summary>
public sealed class MainViewModelPanelHost : IAccountPanelHost
{
    private readonly MainViewModel _main;
    private readonly AccountPanelViewModel _panel;

    public MainViewModelPanelHost(MainViewModel main, AccountPanelViewModel panel)
    {
        _main = main;
        _panel = panel;
        // From here on, every removal from the account list is reported to the panel.
        main.Accounts.CollectionChanged += OnAccountsChanged;
    }

    private void OnAccountsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A Reset carries no OldItems, so the shown and pending rows are checked against the
        // list's current contents instead.
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            // OfType drops nulls, so an empty panel or a missing pending row is skipped.
            foreach (var shown in new[] { _panel.Account, _panel.PendingAccount }.OfType<AccountRowViewModel>())
                if (!_main.Accounts.Contains(shown))
                    _panel.OnAccountRemoved(shown);
            return;
        }
        // Add and Move leave nothing to report; Replace counts as removal of the old rows.
        if (e.OldItems is null || e.Action is not (NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Replace))
            return;
        foreach (var removed in e.OldItems.OfType<AccountRowViewModel>())
            _panel.OnAccountRemoved(removed);
    }

    public void SelectAccountInTree(AccountRowViewModel row)
    {
        var visible = Flatten(_main.TreeRoots).ToList();
        // The match is by reference first, then by Id, so a row object rebuilt for the same
        // account still finds its node.
        var target = visible.OfType<AccountNodeViewModel>().FirstOrDefault(n => ReferenceEquals(n.Row, row))
            ?? visible.OfType<AccountNodeViewModel>().FirstOrDefault(n => n.Row.Id == row.Id);
        if (target is null) return;

        // Ancestors excludes the target itself, so only the nodes above it are expanded.
        foreach (var owner in Ancestors(_main.TreeRoots, target))
            owner.IsExpanded = true;
        target.IsSelected = true;
        // Every other selected node in the flattened tree is deselected, so only the target stays
        // selected.
        foreach (var node in visible.Where(n => n.IsSelected && !ReferenceEquals(n, target)))
            node.IsSelected = false;
        // The assignment is skipped when the target is already selected, so no redundant change
        // notification is raised.
        if (!ReferenceEquals(_main.SelectedNode, target))
            _main.SelectedNode = target;
    }

    public void ProfileSaved(ProfileRecord profile)
    {
        _main.ReloadProfiles();
        _main.StatusBar = $"{profile.Name} kaydedildi (hesap paneli › Düzenle).";
    }

    private static IEnumerable<TreeNodeViewModel> Flatten(IEnumerable<TreeNodeViewModel> nodes) =>
        nodes.SelectMany(n => new[] { n }.Concat(Flatten(n.Children)));

    private static IEnumerable<TreeNodeViewModel> Ancestors(IEnumerable<TreeNodeViewModel> roots, TreeNodeViewModel target)
    {
        foreach (var root in roots)
        {
            var path = PathTo(root, target);
            if (path is not null)
                return path.Take(path.Count - 1);
        }
        return Array.Empty<TreeNodeViewModel>();
    }

    private static List<TreeNodeViewModel>? PathTo(TreeNodeViewModel current, TreeNodeViewModel target)
    {
        if (ReferenceEquals(current, target))
            return new List<TreeNodeViewModel> { current };
        foreach (var child in current.Children)
        {
            var path = PathTo(child, target);
            if (path is not null)
                return [current, .. path];
        }
        return null;
    }
}
