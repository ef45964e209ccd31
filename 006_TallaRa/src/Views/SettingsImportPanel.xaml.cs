using System.Windows.Controls;

namespace TallaRa.Views;

/// <summary>
/// The imported-settings panel; it also backs the standalone <see cref="SettingsImportWindow"/>.
/// </summary>
public partial class SettingsImportPanel : UserControl
{
    public SettingsImportPanel()
    {
        // InitializeComponent builds the XAML content; named elements are null before it runs.
        InitializeComponent();
    }
}
