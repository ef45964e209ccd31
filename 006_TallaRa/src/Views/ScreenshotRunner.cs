/*
 * Drives the running app through a fixed script of window sizes, panels and bot window sections,
 * and renders each state to PNG files. After every change it waits on Settle, then Capture draws
 * the window content into a bitmap. Audit walks the visual tree through Descendants and appends
 * findings to one shared StringBuilder. That text is written once, as a report, at the end. The
 * run finishes by shutting the application down, so RunAsync is meant to be the last thing the
 * process does.
 */
using System.Collections;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TallaRa.ViewModels;
using TallaRa.Views.Controls;
using Alrorex.Shared.Bot;

namespace TallaRa.Views;

/// <summary>
/// Gerçek uygulamanın pencerelerini, gerçek görünüm ağacı üzerinden PNG'ye yazar: ekran
/// yakalamadan farklı olarak masaüstünü bloke etmez. Her bölüme gerçekten geçilir ve "ListBoxItem içinde
/// olmayan TextTrimming=None TextWrapping=NoWrap" metinlerin ideal genişliği yerleşimde ayrılan genişlikten
/// büyükse kesilme sayılarak rapor edilir; görünmeyen düğmeler ve sekme alanının dışına taşan metinler de denetlenir.
/// </summary>
internal static class ScreenshotRunner
{
	/// <summary>Aynı görüntü her ölçekte yakalansın.</summary>
	private static readonly (string Suffix, double Scale)[] Scales = [("100", 1.0), ("125", 1.25), ("150", 1.5)];

	/// <summary>
	/// Passed to the view model's seeding methods so they can read real samples from the game
	/// install; nothing here checks that the folder exists.
	/// </summary>
	private const string GameDirectory = "C:\\Program Files (x86)\\SilkroadTR";

	/// <summary>
	/// Must run on the UI thread, because it reads and sets WPF properties between awaits;
	/// delaySeconds is waited once, before the first capture.
	/// </summary>
	public static async Task RunAsync(MainWindow main, string directory, int delaySeconds)
	{
		// Every file below goes into this folder, and File.Create truncates same-named files from
		// an earlier run.
		Directory.CreateDirectory(directory);
		// Collects one "== title" header per audited state plus indented findings; it stays in
		// memory until the single write near the end.
		var audit = new StringBuilder();
		await Task.Delay(TimeSpan.FromSeconds(delaySeconds)); // bağlantı/yükleme tamamlansın

		// Throws InvalidCastException if the window's DataContext is not a MainViewModel.
		var main_vm = (MainViewModel)main.DataContext;
		foreach (var (suffix, scale) in Scales)
			Capture(main, Path.Combine(directory, $"manager-{suffix}.png"), scale);
		Audit(main, "Manager", audit);
		// The starting size is restored after the tier loop, so the panel and log captures are
		// taken at that size and not at the last tier.
		var baseWidth = main.Width;
		var baseHeight = main.Height;
		(double Width, double Height)[] tiers = [(1100, 700), (980, 530), (760, 530), (760, 440)];
		foreach (var tier in tiers)
		{
			var width = tier.Width;
			var height = tier.Height;
			main.Width = width;
			main.Height = height;
			// Without this wait, ActualWidth and ActualHeight would still hold the previous size
			// when Capture reads them.
			await Settle();
			Capture(main, Path.Combine(directory, $"manager-{width:0}x{height:0}-100.png"), 1);
			Audit(main, $"Manager {width:0}×{height:0}", audit);
		}
		main.Width = baseWidth;
		main.Height = baseHeight;
		await Settle();
		// Hesap paneli: ağaçtaki ilk çevrimiçi hesap (yoksa ilk hesap) seçilir ve panel açılır.
		var nodes = main_vm.TreeRoots.SelectMany(n => n.Children.Concat(n.Children.SelectMany(c => c.Children))).OfType<AccountNodeViewModel>().ToList();
		var account = nodes.FirstOrDefault(l => l.Row.IsInGameVerified) ?? nodes.FirstOrDefault();
		if (account is not null)
		{
			account.IsSelected = true;
			main_vm.AccountPanelVisible = true;
			await Settle();
			foreach (var (suffix, scale) in Scales)
				Capture(main, Path.Combine(directory, $"manager-panel-{suffix}.png"), scale);
			Audit(main, "Manager (hesap paneli açık)", audit);
		}
		// Günlük paneli açıkken de yakalanır ve denetlenir.
		main_vm.LogPanelVisible = true;
		await Settle();
		Capture(main, Path.Combine(directory, $"manager-log-panel-100.png"), 1);
		Audit(main, "Manager (log paneli açık)", audit);
		main_vm.LogPanelVisible = false;
		// Hesap penceresi: ilk çevrimiçi hesap, tüm sekmeler
		AccountRowViewModel? account_row = null;
		// Polls up to 60 times at 500 ms, about 30 seconds at most, for a verified account, then
		// falls back to the first account, or null if the list is empty.
		for (var attempt = 0; attempt < 60 && account_row is null; attempt++)
		{
			account_row = main_vm.Accounts.FirstOrDefault(a => a.IsInGameVerified);
			if (account_row is null) await Task.Delay(500);
		}
		account_row ??= main_vm.Accounts.FirstOrDefault();
		audit.AppendLine($"== Hesap penceresi açılan hesap: {account_row?.DisplayName ?? "yok"} (durum: {account_row?.State?.ToString() ?? "-"})");
		if (account_row is not null)
		{
			main.OpenBotWindow(account_row);
			await Settle();
			// Pencere konuma bakmaksızın yakalanır; bu yüzden ekranın dışına alınır.
			var window = main.OpenBotWindows.First();
			// Capture renders from the visual tree, so a window far off screen still produces the
			// full image.
			window.Left = -20000;
			var bot = window.ViewModel;
			(string Key, int Index, string Suffix)[] tabs =
			[
				("connection", 0, "bot-baglan"), ("connection", 2, "bot-giris-sureleri"),
				("protection", 0, "bot-koruma-pot"), ("protection", 1, "bot-koruma-donus"), ("protection", 2, "bot-koruma-berserk"), ("protection", 3, "bot-koruma-canavar-tercihleri"), ("protection", 4, "bot-koruma-devils-spirit"), ("protection", 5, "bot-koruma-scrollar"), ("protection", 6, "bot-koruma-stat"), ("protection", 7, "bot-koruma-digerleri"),
				("sound", 0, "bot-ses"),
				("keys", 0, "bot-kisayol"),
				("town", 0, "bot-sehir-satin-al"), ("town", 1, "bot-sehir-turu"), ("town", 2, "bot-sehir-secenekler"),
				("training", 0, "bot-kasilma-alani"), ("training", 3, "bot-kasilma-secenekler"), ("training", 4, "bot-kasilma-komut"),
				("attack", 0, "bot-saldiri"), ("attack", 2, "bot-saldiri-parti-buff"), ("attack", 3, "bot-saldiri-parti-ayarlari"), ("attack", 4, "bot-saldiri-canlandir"), ("attack", 5, "bot-saldiri-sifa"),
				("party", 0, "bot-parti"), ("party", 1, "bot-parti-secenekler"),
				("pickup", 0, "bot-toplama-filtresi"), ("pickup", 1, "bot-toplama-ez-filter"), ("pickup", 2, "bot-toplama-ayarlar"),
				("inventory", 0, "bot-envanter-canta"), ("inventory", 1, "bot-envanter-depo"), ("inventory", 2, "bot-envanter-avatar"), ("inventory", 3, "bot-envanter-pet"), ("inventory", 4, "bot-envanter-kervan"), ("inventory", 5, "bot-envanter-guild"), ("inventory", 6, "bot-envanter-takas"),
				("guildparty", 0, "bot-birlik-partisi"), ("guildparty", 1, "bot-birlik-partisi-tercihler"),
				("stats", 0, "bot-istatistikler"),
				("notify", 0, "bot-bildirimler"), ("notify", 1, "bot-bildirim-secenekler"),
				("players", 0, "bot-oyuncular"),
				("mastery", 0, "bot-uzmanlik"),
				("chat", 0, "bot-sohbet"), ("chat", 1, "bot-sohbet-genel"), ("chat", 9, "bot-sohbet-engelle"),
				("pet", 0, "bot-pet"), ("pet", 1, "bot-pet-binek"),
				("autoconfig", 0, "bot-otomatik-yapilandirma"), ("autoconfig", 1, "bot-profiller"),
				("conditions", 0, "bot-kosullar"), ("conditions", 1, "bot-kosul-olusturucu")
			];
			// Key must match a section's Key, Index is the tab index inside that section, and
			// Suffix is the file name prefix.
			foreach (var (key, index, suffix) in tabs)
			{
				// Throws if no section has this key.
				bot.SelectedSection = bot.Sections.First(s => s.Key == key);
				await Settle();
				// Takes the first visible TabControl in depth-first order; a section without one
				// skips the index change, so its entry captures the section's default state.
				var tab_control = FindVisible<TabControl>(window);
				if (tab_control is not null) tab_control.SelectedIndex = index;
				await Settle();
				// Beceri listesi gerçek Media.pk2 simgeleriyle doldurulur.
				if (key == "attack" && index == 0)
				{
					// The returned value is only written to the report; the following delays give
					// the icons time to appear.
					var real = await bot.SeedSkillIconSampleAsync(GameDirectory);
					// Simgelerin yüklenmesi için süre verilir.
					for (var i = 0; i < 12; i++)
						await Task.Delay(250);
					await Settle();
					audit.AppendLine($"== Saldırı simge örneği (gerçek Media.pk2): {real} beceri: {string.Join(" / ", bot.AttackSkillList.Select(s => $"{s.Name} [{s.SkillId}]"))}");
				}
				// Oyuncular: örnek veri doldurulur ve silah ipucu penceresi de ayrı bir görüntüye yazılır.
				if (key == "players" && index == 0)
				{
					audit.AppendLine($"== Oyuncular örneği: {await bot.SeedPlayersScreenshotAsync(GameDirectory)}");
					await Settle();
					if (bot.PlayersTooltipSample() is { } players_tip)
					{
						// The returned size is the rendered tooltip size that the report line
						// below prints.
						var players_size = ItemTooltipView.SavePng(players_tip, Path.Combine(directory, $"{suffix}-ipucu-100.png"), SystemParameters.WorkArea, 1, null);
						audit.AppendLine($"== Oyuncular ipucu örneği (silah): '{players_tip.Title}', {players_tip.Lines.Count} satır, {players_size.Width:0}×{players_size.Height:0}{(players_tip.Complete ? string.Empty : " — Media.pk2 kaynağı eksik")}");
					}
				}
				if (key == "mastery" && index == 0)
				{
					audit.AppendLine($"== Uzmanlık örneği: {await bot.SeedMasteryScreenshotAsync(GameDirectory)}");
					await Settle();
				}
				// Only the first connection tab is captured at all three scales; Scales[..1] keeps
				// just ("100", 1.0) for the rest.
				var scales = key == "connection" && index == 0 ? Scales : Scales[..1];
				foreach (var (scale_suffix, scale) in scales)
					Capture(window, Path.Combine(directory, $"{suffix}-{scale_suffix}.png"), scale);
				Audit(window, $"Hesap penceresi / {key} sekme {index}", audit);
				// Oyuncular sekmesi pencerenin asgari boyutunda da yakalanır ve denetlenir.
				if (key == "players" && index == 0)
				{
					// The current size is saved so the window can return to it before the next tab
					// is selected.
					var ui = (width: window.Width, height: window.Height);
					window.Width = window.MinWidth;
					window.Height = window.MinHeight;
					await Settle();
					// With MinWidth 800 and MinHeight 500 this gives "800x500", so the file
					// becomes bot-oyuncular-800x500-100.png.
					var tier = $"{window.MinWidth:0}x{window.MinHeight:0}";
					Capture(window, Path.Combine(directory, $"{suffix}-{tier}-100.png"), 1);
					Audit(window, $"Hesap penceresi / {key} sekme {index} ({tier}, alt alan tek satır: {window.CompactBottom})", audit);
					window.Width = ui.width;
					window.Height = ui.height;
					await Settle();
				}
			}
			window.Close();
		}
		// UTF8Encoding(false) writes the text without a byte order mark.
		File.WriteAllText(Path.Combine(directory, "yerlesim-denetimi.txt"), audit.ToString(), new UTF8Encoding(false));
		// Bekleyen kaydın diske inmesi için usulüne uygun kapatma.
		Application.Current.Shutdown();
	}

	/// <summary>Yerleşim otursun diye beklenir, ardından uygulama boşa çıkana dek.</summary>
	private static async Task Settle()
	{
		// The fixed delay comes first; the empty callback then completes only once the dispatcher
		// has drained work above ApplicationIdle, such as layout and rendering.
		await Task.Delay(400);
		await Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
	}

	// ---- yerleşim denetimi ------------------------------------------------------------------

	private static void Capture(Window window, string path, double scale)
	{
		// Brings ActualWidth and ActualHeight up to date before they size the bitmap.
		window.UpdateLayout();
		// Kök öğe doğrudan, pencere arka planının üzerine çizilir.
		var root = (FrameworkElement)window.Content!;
		// Sizes round up; a 1000.2-wide root at 1.25 gives 1250.25, stored as 1251 pixels.
		var width = (int)Math.Ceiling(root.ActualWidth * scale);
		var height = (int)Math.Ceiling(root.ActualHeight * scale);
		// A DPI of 96 × scale lets drawing in device-independent units fill the larger pixel grid;
		// 1.5 gives 144 DPI.
		var target = new RenderTargetBitmap(width, height, 96 * scale, 96 * scale, PixelFormats.Pbgra32);
		var visual = new DrawingVisual();
		using (var drawing = visual.RenderOpen())
		{
			// The brush paints only the root element, so the window background is drawn first;
			// without it, uncovered areas would be transparent in the PNG.
			drawing.DrawRectangle(window.Background, null, new Rect(0, 0, root.ActualWidth, root.ActualHeight));
			drawing.DrawRectangle(new VisualBrush(root), null, new Rect(0, 0, root.ActualWidth, root.ActualHeight));
		}
		target.Render(visual);
		var encoder = new PngBitmapEncoder();
		encoder.Frames.Add(BitmapFrame.Create(target));
		using var file = File.Create(path);
		encoder.Save(file);
	}

	private static void Audit(Window window, string title, StringBuilder audit)
	{
		var findings = new List<string>();
		// PixelsPerDip makes FormattedText measure with the same DPI the window lays out with.
		var dpi = VisualTreeHelper.GetDpi(window).PixelsPerDip;
		foreach (var element in Descendants(window))
		{
			if (element is not FrameworkElement framework || !framework.IsVisible) continue;
			// ListBoxItem içindeki metin satırları denetime sokulmaz.
			if (framework is TextBlock && HasAncestor<ListBoxItem>(framework)) continue;
			// Only untrimmed, unwrapped, non-empty text is measured, since trimmed or wrapped text
			// is expected to be narrower than its ideal width.
			if (framework is TextBlock text && text.TextTrimming == TextTrimming.None && text.TextWrapping == TextWrapping.NoWrap && !string.IsNullOrEmpty(text.Text))
			{
				var ideal = new FormattedText(text.Text, System.Globalization.CultureInfo.CurrentUICulture, text.FlowDirection,
					new Typeface(text.FontFamily, text.FontStyle, text.FontWeight, text.FontStretch), text.FontSize, Brushes.Black, null,
					TextOptions.GetTextFormattingMode(text), dpi).Width;
				// Allows 1.5 px of slack; an ideal width of 101.7 against 100 is reported, while
				// 101.4 is not; zero-width text is skipped.
				if (ideal > text.ActualWidth + 1.5 && text.ActualWidth > 0)
					findings.Add($"Metin kesiliyor: \"{Short(text.Text)}\" (gereken {ideal:0.#}, ayrılan {text.ActualWidth:0.#} px)");
			}
			// Reports a visible button that is under 4 px in either dimension, showing its
			// Content.
			if (element is Button button && button.IsVisible && (button.ActualWidth < 4 || button.ActualHeight < 4))
				findings.Add($"Düğme görünmüyor: {button.Content}");
			// Kaydırma alanı içinde olmayan ve bir sekme içindeki metin, sekmenin görünür alanına sığmalıdır.
			if (element is TextBlock visible_text && visible_text.Text is { Length: > 0 } && framework.IsVisible && !HasAncestor<ScrollViewer>(visible_text))
				if (FindAncestor<TabControl>(visible_text) is { } tab)
				{
					try
					{
						// Bounds are converted into the tab's coordinates; TransformToAncestor
						// throws InvalidOperationException when the tab is not a visual ancestor,
						// and that element is then skipped.
						var local = visible_text.TransformToAncestor(tab).TransformBounds(new Rect(0, 0, visible_text.ActualWidth, visible_text.ActualHeight));
						// A 1 px margin keeps rounding from producing findings.
						if (local.Bottom > tab.ActualHeight + 1 || local.Right > tab.ActualWidth + 1)
							findings.Add($"Metin görünür alanın dışında: \"{Short(visible_text.Text)}\" (sınır {local.Right:0}×{local.Bottom:0}, alan {tab.ActualWidth:0}×{tab.ActualHeight:0} px)");
					}
					catch (InvalidOperationException)
					{
					}
				}
		}
		// The count covers every finding before duplicates are removed, while the list below
		// prints each distinct text once.
		audit.AppendLine($"== {title}: {(findings.Count == 0 ? "sorun bulunmadı" : $"{findings.Count} sorun")}");
		foreach (var finding in findings.Distinct()) audit.AppendLine("   - " + finding);
	}

	/// <summary>
	/// Texts up to 60 characters pass unchanged; a 75-character text becomes its first 57
	/// characters plus an ellipsis.
	/// </summary>
	private static string Short(string s) => s.Length <= 60 ? s : s[..57] + "…";

	private static bool HasAncestor<T>(DependencyObject element) where T : DependencyObject
	{
		// Starts from the parent, so the element itself never counts as its own ancestor.
		for (var parent = VisualTreeHelper.GetParent(element); parent is not null; parent = VisualTreeHelper.GetParent(parent))
			if (parent is T) return true;
		return false;
	}

	private static T? FindAncestor<T>(DependencyObject element) where T : DependencyObject
	{
		for (var parent = VisualTreeHelper.GetParent(element); parent is not null; parent = VisualTreeHelper.GetParent(parent))
			if (parent is T match) return match;
		return null;
	}

	private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
	{
		// Yields in depth-first pre-order, excluding the root itself; only the visual tree is
		// followed, so content that is not currently in that tree is not visited.
		var count = VisualTreeHelper.GetChildrenCount(root);
		for (var i = 0; i < count; i++)
		{
			var child = VisualTreeHelper.GetChild(root, i);
			yield return child;
			foreach (var grandChild in Descendants(child)) yield return grandChild;
		}
	}

	/// <summary>
	/// Returns null if no descendant of type T is visible.
	/// </summary>
	private static T? FindVisible<T>(DependencyObject root) where T : FrameworkElement
		=> Descendants(root).OfType<T>().FirstOrDefault(t => t.IsVisible);
}
