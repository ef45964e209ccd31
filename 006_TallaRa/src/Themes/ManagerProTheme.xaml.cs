/*
 * Code-behind for a WPF resource dictionary; the constructor loads its XAML.
 */
using System.Windows;

namespace TallaRa.Themes;

public partial class ManagerProTheme : ResourceDictionary
{
    public ManagerProTheme()
    {
        InitializeComponent();
    }
}
