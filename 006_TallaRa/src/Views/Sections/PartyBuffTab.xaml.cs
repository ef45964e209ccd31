using System.Windows.Controls;
using Alrorex.Shared.Utilities;

namespace TallaRa.Views.Sections;

public partial class PartyBuffTab : UserControl
{
    public PartyBuffTab()
    {
        // Only loads the XAML; buff settings are bound in markup.
        InitializeComponent();
    }
}
