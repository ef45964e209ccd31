/*
 * Code-behind for the party buff tab; it only loads its markup.
 */
using System.Windows.Controls;

namespace TallaRa.Views.Sections;

public partial class PartyBuffTab : UserControl
{
    public PartyBuffTab()
    {
        InitializeComponent();
    }
}
