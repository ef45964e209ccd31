/*
 * Code-behind for the party options tab; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace TallaRa.Views.Sections;

public partial class PartyOptionsTab : UserControl
{
    public PartyOptionsTab() => InitializeComponent();
}
