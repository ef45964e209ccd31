/*
 * Code-behind for the Academy section; it only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace TallaRa.Views.Sections;

public partial class AcademySection : UserControl
{
    public AcademySection()
    {
        InitializeComponent();
    }
}
