namespace TallaRa.Services;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

/// <summary>
/// XAML'den <c>local:IconLoader.Path="..."</c> ile simge yolundan, <c>local:IconLoader.SkillId="..."</c>
/// ile yetenek kimliğinden bir <see cref="Image"/>'e simge yükler. Çözme arka plan iş
/// parçacığında yapılır; ana iş parçacığı yalnızca sonucu bağlar. Geç dönen sonuçlar,
/// öğeye yazılan bir jetonla ayırt edilip yok sayılır.
/// </summary>
public static class IconLoader
{
    /// <summary>Media.pk2'deki simge yolu (<see cref="ItemIcons.Get"/> alır).</summary>
    public static readonly DependencyProperty PathProperty =
        DependencyProperty.RegisterAttached("Path", typeof(string), typeof(IconLoader),
            new PropertyMetadata(null, (d, e) => Load(d as Image, e.NewValue as string, null)));

    /// <summary>Yetenek kimliği; simge yolu <see cref="SkillIconResolver"/> ile çözülür.</summary>
    public static readonly DependencyProperty SkillIdProperty =
        DependencyProperty.RegisterAttached("SkillId", typeof(uint), typeof(IconLoader),
            new PropertyMetadata(0u, (d, e) => Load(d as Image, null, (uint)e.NewValue)));

    private static readonly DependencyProperty TicketProperty =
        DependencyProperty.RegisterAttached("Ticket", typeof(object), typeof(IconLoader),
            new PropertyMetadata(null));

    /// <summary>
    /// Maps a skill id to an icon path. While this is null, every nonzero skill id ends up showing
    /// the placeholder.
    /// </summary>
    public static Func<uint, string?>? SkillIconResolver { get; set; }

    private static BitmapSource? _loading;

    // Yükleniyor göstergesi: gri çerçeveli boş kare.
    public static BitmapSource Loading => _loading ??= CreateLoading();

    private static BitmapSource CreateLoading()
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The half-pixel offset centres the 1-pixel stroke on pixel centres, so the border
            // stays sharp inside the 24x24 bitmap.
            dc.DrawRectangle(Brushes.Transparent,
                new Pen(new SolidColorBrush(Color.FromRgb(208, 208, 208)), 1),
                new Rect(.5, .5, 23, 23));
        }
        var bmp = new RenderTargetBitmap(24, 24, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(visual);
        // Frozen so that one instance can be shared by every Image.
        bmp.Freeze();
        return bmp;
    }

    public static bool IsIconPath(string? path) =>
        !string.IsNullOrWhiteSpace(path) && !path.Equals("xxx", StringComparison.OrdinalIgnoreCase);

    private static void Load(Image? image, string? path, uint? skillId)
    {
        if (image == null)
        {
            return;
        }
        // Aynı liste öğesi yeniden çizilince eskisi kalmasın diye jetonlu kontrol.
        var ticket = new object();
        image.SetValue(TicketProperty, ticket);
        // Simge gelene kadar boş çerçeve gösterilir.
        image.Source = Loading;

        // Read once here, so the background task uses the resolver that was set when the value
        // changed.
        var resolver = SkillIconResolver;
        // simge yolu boş ya da "xxx", yetenek kimliği 0 → yer tutucu
        if ((skillId is 0 or null && !IsIconPath(path)))
        {
            image.Source = ItemIconConverter.Placeholder;
            return;
        }

        // Dosya okuma ve çözme arka plan iş parçacığında; sonuç yalnızca jeton
        // hâlâ eşleşiyorsa bağlanır.
        System.Threading.Tasks.Task.Run(() =>
        {
            var resolved = skillId != null ? resolver?.Invoke(skillId.Value) : path;
            return IsIconPath(resolved) ? ItemIcons.Get(resolved) : null;
        }).ContinueWith(t =>
        {
            var result = t.IsCompletedSuccessfully ? t.Result : null;
            // The Image can only be changed on its own dispatcher thread.
            image.Dispatcher.BeginInvoke(() =>
            {
                if (image.GetValue(TicketProperty) != ticket)
                {
                    return; // öğe bu arada başka bir değere geçmiş
                }
                image.Source = result ?? ItemIconConverter.Placeholder;
            });
        }, System.Threading.Tasks.TaskScheduler.Default);
    }

    public static string? GetPath(DependencyObject o) => (string?)o.GetValue(PathProperty);

    public static void SetPath(DependencyObject o, string? value) => o.SetValue(PathProperty, value);

    public static uint GetSkillId(DependencyObject o) => (uint)o.GetValue(SkillIdProperty);

    public static void SetSkillId(DependencyObject o, uint value) => o.SetValue(SkillIdProperty, value);
}
