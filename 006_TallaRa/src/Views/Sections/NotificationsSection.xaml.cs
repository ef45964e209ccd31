/*
 * Code-behind for the notifications section; it only loads its markup.
 */
using System.Windows.Controls;

namespace TallaRa.Views.Sections;

public partial class NotificationsSection : UserControl
{
    public NotificationsSection()
    {
        InitializeComponent();
    }
}
