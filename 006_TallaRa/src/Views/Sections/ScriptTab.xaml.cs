/*
 * Code-behind for the script tab; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace TallaRa.Views.Sections;

public partial class ScriptTab : UserControl
{
    public ScriptTab() => InitializeComponent();
}
