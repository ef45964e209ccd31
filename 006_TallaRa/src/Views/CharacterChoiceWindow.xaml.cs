using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alrorex.Shared;

namespace TallaRa.Views;

/// <summary>
/// Girişin beklediği karakter seçimi: liste, seç / iptal ve isteğe bağlı profile kaydetme.
/// Pencere seç, iptal ya da kapatma ile bir kez <see cref="Completed"/> bildirir;
/// <see cref="CloseWithoutAnswer"/> bildirmeden kapatır.
/// </summary>
public partial class CharacterChoiceWindow : Window
{
    private bool _answered;

    public CharacterChoiceWindow(string profileName, string wanted, IReadOnlyList<CharacterInfo> choices)
    {
        InitializeComponent();
        Title = profileName + " — karakter seçimi";
        Prompt.Text = string.IsNullOrWhiteSpace(wanted)
            ? "Hesapta birden çok karakter var; girilecek karakteri seçin."
            : $"Profildeki karakter '{wanted}' hesapta bulunamadı ya da seçim gerekiyor; girilecek karakteri seçin.";
        Choices.ItemsSource = choices;
        // Profildeki ad listede varsa önceden seçilir.
        Choices.SelectedItem = choices.FirstOrDefault(c => string.Equals(c.Name, wanted, StringComparison.OrdinalIgnoreCase));
        // Pencere kapatma düğmesiyle kapatılırsa iptal sayılır.
        Closing += (_, _) => Answer(null);
    }

    /// <summary>Seçilen karakterin adı; iptalde null.</summary>
    public string? Chosen { get; private set; }

    /// <summary>Seçimin profile de yazılması istendi mi.</summary>
    public bool SaveToProfile => SaveBox.IsChecked == true;

    public event Action<CharacterChoiceWindow>? Completed;

    /// <summary>İstek geçersizleştiğinde yanıt göndermeden kapatır.</summary>
    public void CloseWithoutAnswer()
    {
        _answered = true;
        Close();
    }

    private void Answer(string? chosen)
    {
        if (_answered) return;
        _answered = true;
        Chosen = chosen;
        Completed?.Invoke(this);
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e) =>
        ChooseButton.IsEnabled = Choices.SelectedItem is CharacterInfo;

    private void OnChoose(object sender, RoutedEventArgs e)
    {
        if (Choices.SelectedItem is not CharacterInfo choice) return;
        Answer(choice.Name);
        Close();
    }

    private void OnChoiceDoubleClick(object sender, MouseButtonEventArgs e) => OnChoose(sender, e);

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        Answer(null);
        Close();
    }
}
