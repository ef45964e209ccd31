using System.Windows.Controls;
using Alrorex.Shared.Utilities;

namespace TallaRa.Views.Sections;

public partial class NotificationsSection : UserControl
{
    public NotificationsSection()
    {
        // Only loads the XAML; settings are bound in markup.
        InitializeComponent();
    }
}
