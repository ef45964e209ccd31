/*
 * Code-behind for the collision tab; it only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace TallaRa.Views.Sections;

public partial class CollisionTab : UserControl
{
    public CollisionTab()
    {
        InitializeComponent();
    }
}
