/*
 * Code-behind for the mastery section; it only loads its markup.
 */
using System.Windows.Controls;

namespace TallaRa.Views.Sections;

public partial class MasterySection : UserControl
{
    public MasterySection()
    {
        InitializeComponent();
    }
}
