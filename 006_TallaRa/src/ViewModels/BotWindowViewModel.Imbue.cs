/*
 * Keeps the imbue choice list in step with reference data, the world snapshot and the imbue
 * settings, but rebuilds it only while the attack section is visible and the window is attached.
 * The first read of ImbueChoices subscribes the view model to its own PropertyChanged, and changes
 * to World, Settings or SelectedSection then either refresh the list at once or set the dirty
 * flag. The first refresh that finds no reference data starts one asynchronous load and runs again
 * on the dispatcher when the load ends. A refresh edits the existing rows in place rather than
 * replacing the collection.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using Alrorex.GameData;
using TallaRa.Services;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

partial class BotWindowViewModel
{
    public ObservableCollection<ImbueChoiceRow> ImbueChoices
    {
        get
        {
            // The hook is attached lazily, so no change handler exists until a binding first reads
            // the list.
            EnsureImbueHooks();
            return _imbueChoices;
        }
    }

    public bool ImbueDropDownOpen
    {
        get => _imbueDropDownOpen;
        set
        {
            // Opening the drop-down always forces a refresh, even when nothing is dirty; closing
            // it does nothing.
            if (SetProperty(ref _imbueDropDownOpen, value) && value)
                RefreshImbueChoices();
        }
    }

    internal bool ImbueDirtyForTests => _imbueDirty;
    internal int ImbueRefRequestsForTests { get; private set; }

    private void EnsureImbueHooks()
    {
        if (_imbueHooked) return;
        _imbueHooked = true;
        PropertyChanged += OnImbueHostChanged;
        // A first read while the attack section is showing fills the list at once; otherwise it
        // waits for a host change.
        if (ImbueOnScreen) RefreshImbueChoices();
    }

    private bool ImbueOnScreen =>
        !_detached && ViewState == BotWindowViewState.Visible
                   && SelectedSection?.Key == "attack";

    private void OnImbueHostChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any other property name is ignored.
        if (e.PropertyName is not (nameof(World) or nameof(Settings) or nameof(SelectedSection)))
            return;
        if (e.PropertyName == nameof(Settings))
            _imbueDirty = true;
        if (ImbueOnScreen)
            RefreshImbueChoices();
        else
            _imbueDirty = true;
    }

    internal void RefreshImbueChoices()
    {
        if (_detached) return;
        _imbueDirty = false;
        RefData? refs = _refs;
        // The flag makes only the first refresh with no refs ask for them; until then the list is
        // built with null refs.
        if (refs is null && !_imbueRefsRequested)
        {
            _imbueRefsRequested = true;
            ImbueRefRequestsForTests++;
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            // The continuation runs whether the load succeeds or fails, re-reads _refs and goes
            // back to the dispatcher captured above to refresh.
            RefsAsync().ContinueWith(_ => dispatcher.BeginInvoke(() =>
            {
                SkillRefDiag.Log(_refs);
                RefreshImbueChoices();
            }), TaskScheduler.Default);
        }
        var options = ImbueListLogic.Build(refs, World, Settings.Attack.Imbue);
        string? key = ImbueListLogic.SelectedKey(options, refs, Settings.Attack.Imbue);

        // The counter stays above zero while rows and SelectedImbueChoice are rewritten, and the
        // finally block lowers it even if an edit throws.
        _imbueSync++;
        try
        {
            // This walks backwards so that removing a row does not shift rows not yet checked.
            for (int i = _imbueChoices.Count - 1; i >= 0; i--)
                if (!options.Any(o => o.Key == _imbueChoices[i].Key))
                    _imbueChoices.RemoveAt(i);
            // The search starts at i because earlier positions already match. For example, rows
            // [A,B,C] and options [C,A]: B is removed, giving [A,C]; C is found at 1 and moved to
            // 0; A is then already at 1.
            for (int i = 0; i < options.Count; i++)
            {
                int at = -1;
                for (int j = i; j < _imbueChoices.Count; j++)
                {
                    if (_imbueChoices[j].Key != options[i].Key)
                        continue;
                    at = j;
                    break;
                }
                if (at < 0)
                {
                    _imbueChoices.Insert(i, new ImbueChoiceRow(options[i]));
                    continue;
                }
                if (at != i)
                    _imbueChoices.Move(at, i);
                // A changed choice is applied to the existing row, so the row object and its
                // binding are kept.
                if (_imbueChoices[i].Choice != options[i])
                    _imbueChoices[i].Apply(options[i]);
            }
            // This becomes null when the key is null or no row has it.
            SelectedImbueChoice = _imbueChoices.FirstOrDefault(r => r.Key == key);
        }
        finally
        {
            _imbueSync--;
        }

        ImbueStatus = ImbueListLogic.Status(options, refs, World, Settings.Attack.Imbue);
    }
}
