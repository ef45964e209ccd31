using System.Windows;

namespace TallaRa.Views.Main;

/// <summary>
/// Hesap başına tek bot penceresi: açık pencereleri profil kimliğiyle tutar, durumlarını okur ve
/// işleri verilen temsilciyle uygular (pencere türünden bağımsız, test edilebilir).
/// </summary>
public sealed class BotWindowRegistry<T> where T : Window
{
    private readonly Func<T, bool> _isVisible;
    private readonly Func<T, WindowState> _state;
    private readonly Action<T, BotWindowAction> _apply;
    private readonly Dictionary<Guid, T> _windows = [];

    public BotWindowRegistry(Func<T, bool> isVisible, Func<T, WindowState> state, Action<T, BotWindowAction> apply)
    {
        _isVisible = isVisible;
        _state = state;
        _apply = apply;
    }

    public IReadOnlyCollection<T> Windows => _windows.Values;

    public BotWindowState StateOf(Guid id)
    {
        if (!_windows.TryGetValue(id, out var window)) return BotWindowState.Missing;
        if (!_isVisible(window)) return BotWindowState.Hidden;
        return _state(window) == WindowState.Minimized ? BotWindowState.Minimized : BotWindowState.Visible;
    }

    public void Open(Guid id, Func<T> create) => Run(id, create, BotWindowToggle.Open);

    public void Toggle(Guid id, Func<T> create) => Run(id, create, BotWindowToggle.Toggle);

    /// <summary>Durumdan işi seçer; pencere yoksa yalnız açan işler onu oluşturur.</summary>
    public void Run(Guid id, Func<T> create, Func<BotWindowState, BotWindowAction> decide)
    {
        var action = decide(StateOf(id));
        if (action == BotWindowAction.None) return;
        if (!_windows.TryGetValue(id, out var window))
        {
            if (action == BotWindowAction.Hide) return;
            window = create();
            _windows[id] = window;
        }
        _apply(window, action);
    }

    /// <summary>Kapanan pencereyi bırakır; aynı kimlikle sonradan açılmış başka pencereye dokunmaz.</summary>
    public void Forget(Guid id, T window)
    {
        if (_windows.TryGetValue(id, out var known) && ReferenceEquals(known, window))
            _windows.Remove(id);
    }
}
