using System.Windows.Input;

namespace TallaRa.Views.Main;

/// <summary>Pro kabuğun klavye kısayolları için küçük komut; koşul verilmişse yalnız o doğruyken çalışır.</summary>
public sealed class ProKeyCommand(Action execute, Func<bool>? canExecute) : ICommand
{
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;

    public void Execute(object? parameter)
    {
        if (CanExecute(parameter)) execute();
    }
}
