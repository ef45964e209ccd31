/*
 * Code-behind for the guild section; it only loads its markup.
 */
using System.Windows.Controls;

namespace TallaRa.Views.Sections;

public partial class GuildSection : UserControl
{
    public GuildSection()
    {
        InitializeComponent();
    }
}
