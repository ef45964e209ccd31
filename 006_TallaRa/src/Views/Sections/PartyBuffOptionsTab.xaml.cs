/*
 * Code-behind for the party buff options tab; it only loads its markup.
 */
using System.Windows.Controls;

namespace TallaRa.Views.Sections;

public partial class PartyBuffOptionsTab : UserControl
{
    public PartyBuffOptionsTab()
    {
        InitializeComponent();
    }
}
