/*
 * Code-behind for the party heal tab; it only loads its markup.
 */
using System.Windows.Controls;

namespace TallaRa.Views.Sections;

public partial class PartyHealTab : UserControl
{
    public PartyHealTab()
    {
        InitializeComponent();
    }
}
