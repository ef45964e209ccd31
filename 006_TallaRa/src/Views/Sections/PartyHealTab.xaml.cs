using System.Windows.Controls;
using Alrorex.Shared.Utilities;

namespace TallaRa.Views.Sections;

public partial class PartyHealTab : UserControl
{
    public PartyHealTab()
    {
        // Only loads the XAML; heal settings are bound in markup.
        InitializeComponent();
    }
}
