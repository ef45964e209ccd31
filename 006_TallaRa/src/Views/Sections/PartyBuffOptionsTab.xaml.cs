using System.Windows.Controls;
using Alrorex.Shared.Utilities;

namespace TallaRa.Views.Sections;

public partial class PartyBuffOptionsTab : UserControl
{
    public PartyBuffOptionsTab()
    {
        // Only loads the XAML; options are bound in markup.
        InitializeComponent();
    }
}
