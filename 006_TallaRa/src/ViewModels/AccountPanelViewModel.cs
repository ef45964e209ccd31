/*
 * Drives a single account inspector that owns four tab view models and the account they all show.
 * Row activation goes through RequestSelect. If any tab reports unsaved changes, it records a
 * pending target and fills the question strip, then waits for SaveAndSwitch, DiscardAndSwitch or
 * StayOnAccount. Apply loads every tab for the new account and collects per-tab load failures into
 * LoadError. IsDirty is computed over all tabs and re-raised whenever a watched tab reports a
 * change. AttachHost supplies the host used to move the tree selection back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using TallaRa.Data;

namespace TallaRa.ViewModels;

/// <summary>
/// Single inspector for the selected account (edit, proxy, statistics, pickup filter tabs);
/// the shell hosts this panel once and swaps <see cref="Account"/>.
/// </summary>
public sealed partial class AccountPanelViewModel : ObservableObject
{
    /// <summary>
    /// These indices follow the order in which the constructor adds tabs to _tabs; the edit tab's
    /// proxy request selects ProxyTabIndex.
    /// </summary>
    public const int EditTabIndex = 0;
    public const int ProxyTabIndex = 1;
    public const int StatTabIndex = 2;
    public const int PickupFilterTabIndex = 3;

    public AccountPanelViewModel(AccountPanelServices services)
    {
        Services = services;
        Edit = new AccountEditViewModel(services);
        Proxy = new AccountProxyViewModel(services);
        Stat = new AccountStatViewModel(services);
        PickupFilter = new AccountPickupFilterViewModel(services);
        // This list order defines both the Tabs order and the meaning of the tab index constants.
        _tabs = new List<IAccountPanelTab> { Edit, Proxy, Stat, PickupFilter };
        // The edit tab can ask for the proxy tab.
        Edit.ProxyTabRequested += () => SelectedTabIndex = ProxyTabIndex;
        // Each tab's change notifications are forwarded to the panel's IsDirty, so bindings and
        // the switch gate stay current.
        foreach (var tab in _tabs)
            Watch(tab);
    }

    public AccountPanelServices Services { get; }
    public AccountEditViewModel Edit { get; }
    public AccountProxyViewModel Proxy { get; }
    public AccountStatViewModel Stat { get; }
    public AccountPickupFilterViewModel PickupFilter { get; }

    private readonly List<IAccountPanelTab> _tabs;
    public IReadOnlyList<IAccountPanelTab> Tabs => _tabs;

    /// <summary>Tests: wire a test tab exactly like a built-in one, IsDirty watcher included.</summary>
    internal void AddTabForTests(IAccountPanelTab tab)
    {
        _tabs.Add(tab);
        Watch(tab);
    }

    private void Watch(IAccountPanelTab tab)
    {
        // A tab that does not implement INotifyPropertyChanged is still counted by IsDirty but
        // never raises it on its own.
        if (tab is System.ComponentModel.INotifyPropertyChanged inpc)
            inpc.PropertyChanged += OnTabPropertyChanged;
    }

    public IAccountPanelHost? Host { get; private set; }

    /// <summary>
    /// Changing Account also raises HasAccount, CanEdit and IsDirty.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAccount), nameof(CanEdit), nameof(IsDirty))]
    private AccountRowViewModel? _account;

    [ObservableProperty]
    private int _selectedTabIndex;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEdit))]
    private bool _hasPendingSwitch;

    [ObservableProperty]
    private AccountRowViewModel? _pendingAccount;

    [ObservableProperty]
    private string _switchQuestion = string.Empty;

    [ObservableProperty]
    private bool _canSaveAndSwitch;

    [ObservableProperty]
    private string _switchNote = string.Empty;

    [ObservableProperty]
    private string _switchError = string.Empty;

    /// <summary>Set when any tab failed to load.</summary>
    [ObservableProperty]
    private string _loadError = string.Empty;

    public bool HasAccount => Account is not null;
    public bool CanEdit => HasAccount && !HasPendingSwitch;

    /// <summary>Any tab with unsaved changes.</summary>
    public bool IsDirty => Tabs.Any(t => t.IsDirty);
    private bool _busy; // re-entrancy guard: Save-and-switch must not re-route into AskBeforeSwitch

    public void AttachHost(IAccountPanelHost host)
    {
        // The host is forwarded only to the edit tab; the other tabs are not given it here.
        Host = host;
        Edit.Host = host;
    }

    /// <summary>
    /// Row activation gate. A dirty tab blocks silent switching — the question strip asks first.
    /// </summary>
    public void RequestSelect(AccountRowViewModel account)
    {
        // During SaveAndSwitch, selecting another row only retargets PendingAccount, so the panel
        // ends on the most recently requested row.
        if (_busy)
        {
            // Selecting the account being saved (toolbar Save during Save-and-switch) is not a switch.
            if (!ReferenceEquals(account, Account))
                PendingAccount = account;
            return;
        }

        // Reselecting the shown account cancels any pending question without reloading the tabs.
        if (ReferenceEquals(account, Account))
        {
            ClearPending();
            return;
        }

        // With no current account, dirty state is ignored and the switch applies directly.
        if (Account is not null && IsDirty)
        {
            AskBeforeSwitch(account);
            return;
        }

        ClearPending();
        Apply(account);
    }

    private void AskBeforeSwitch(AccountRowViewModel target)
    {
        // Example: if Edit and Proxy are dirty and only Edit is IAccountPanelSavable, notSavable
        // holds Proxy, CanSaveAndSwitch becomes false and SwitchNote names it, leaving only
        // discard or stay.
        var dirty = Tabs.Where(t => t.IsDirty).ToList();
        var notSavable = dirty.Where(t => t is not IAccountPanelSavable).ToList();
        PendingAccount = target;
        SwitchError = string.Empty;
        CanSaveAndSwitch = notSavable.Count == 0;
        SwitchNote = notSavable.Count == 0
            ? string.Empty
            : AccountSwitchText.NotSavable(notSavable);
        SwitchQuestion = AccountSwitchText.Question(Account, target, dirty);
        // This is set last, so the strip appears with question, note and error already filled.
        HasPendingSwitch = true;
    }

    [RelayCommand]
    private void SaveAndSwitch()
    {
        if (!HasPendingSwitch) return;
        // _busy makes RequestSelect calls raised during these saves update PendingAccount instead
        // of opening a new question.
        _busy = true;
        try
        {
            // ToList snapshots the dirty tabs, because saving can clear their IsDirty during the
            // loop.
            foreach (var tab in Tabs.Where(t => t.IsDirty).ToList())
            {
                // Nothing here checks CanSaveAndSwitch, so an unsavable dirty tab is rejected in
                // the loop as well.
                if (tab is not IAccountPanelSavable savable)
                {
                    SwitchError = AccountSwitchText.NotSavable([tab]);
                    return;
                }

                // A non-null result is the failure text. The first failure stops the loop, leaving
                // earlier tabs saved and the question open.
                var failure = savable.SaveForSwitch();
                if (failure is not null)
                {
                    SwitchError = $"Kaydedilmedi ({tab.Header}): {failure}";
                    return; // stay on the current account
                }
            }
        }
        finally
        {
            _busy = false;
        }

        // This is reached only after every dirty tab has saved. PendingAccount is read now, so a
        // reselection made during saving is honoured.
        var target = PendingAccount;
        ClearPending();
        Apply(target);
    }

    [RelayCommand]
    private void DiscardAndSwitch()
    {
        if (!HasPendingSwitch) return;
        // The changes are thrown away before Apply, so no tab is left dirty for the target
        // account.
        foreach (var tab in Tabs.Where(t => t.IsDirty).ToList())
            tab.Discard();
        var target = PendingAccount;
        ClearPending();
        Apply(target);
    }

    [RelayCommand]
    private void StayOnAccount()
    {
        if (!HasPendingSwitch) return;
        ClearPending();
        var current = Account;
        // The tree selection is put back on the shown account, since the question was raised by
        // activating another row.
        if (current is not null)
            Host?.SelectAccountInTree(current);
    }

    /// <summary>Tree rows can be removed while the panel shows them.</summary>
    public void OnAccountRemoved(AccountRowViewModel? row)
    {
        // Removing the shown account drops its unsaved edits and empties every tab through
        // Apply(null).
        if (ReferenceEquals(row, Account))
        {
            ClearPending();
            foreach (var tab in Tabs.Where(t => t.IsDirty).ToList())
                tab.Discard();
            Apply(null);
            return;
        }
        // Removing only the pending target cancels the question and returns the tree selection to
        // the shown account.
        if (HasPendingSwitch && ReferenceEquals(row, PendingAccount))
        {
            ClearPending();
            var current = Account;
            if (current is not null)
                Host?.SelectAccountInTree(current);
        }
    }

    private void ClearPending()
    {
        HasPendingSwitch = false;
        PendingAccount = null;
        SwitchQuestion = SwitchNote = SwitchError = string.Empty;
        CanSaveAndSwitch = false;
    }

    private void Apply(AccountRowViewModel? account)
    {
        // The same-reference check makes a repeated Apply a no-op, so the tabs are not reloaded.
        if (ReferenceEquals(account, Account))
            return;
        Account = account;
        var failures = new List<string>();
        foreach (var tab in Tabs)
        {
            // Tab isolation: one tab's load failure must not blank the others.
            try { tab.Load(account); }
            catch (Exception ex) when (ex is InvalidOperationException or System.IO.IOException
                                           or SqliteException or ArgumentException
                                           or FormatException or NullReferenceException)
            {
                // Only the listed exception types are caught; any other exception from Load
                // propagates and the remaining tabs are not loaded.
                failures.Add($"{tab.Header}: {ex.Message}");
            }
        }
        // Example: if Proxy and Stat fail, their "Header: message" entries are joined with " · "
        // after the prefix; a clean load clears LoadError.
        LoadError = failures.Count == 0 ? string.Empty : "Sekme yüklenemedi — " + string.Join(" · ", failures);
        // This is raised explicitly because freshly loaded tabs may not send their own IsDirty
        // notification.
        OnPropertyChanged(nameof(IsDirty));
    }

    private void OnTabPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null or empty property name means all properties changed, so IsDirty is refreshed then
        // too.
        if (e.PropertyName is null or "" or nameof(IAccountPanelTab.IsDirty))
            OnPropertyChanged(nameof(IsDirty));
    }
}
