using System.Windows.Input;

namespace TallaRa.Views;

/// <summary>Pencere kısayolu (KeyBinding) için her zaman çalışabilen komut.</summary>
public sealed class RelayKeyCommand(Action execute) : ICommand
{
    // Koşulu olmadığı için durum değişmez; olay yalnız arayüz gereği vardır.
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => execute();
}
