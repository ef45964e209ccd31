/*
 * A WPF window shows a membership and license summary from a licensing client and lets the user
 * log in or force a refresh. The constructor fills every field with a dash, then opens the client
 * and shows its cached membership. If opening throws, the error is shown and both buttons stay
 * disabled. Both buttons go through QueryAsync, which locks the buttons during the request and
 * re-renders on success. Closing the window cancels the token passed to every request.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Shared = Alrorex.Shared;

namespace TallaRa.Views;

public partial class LicenseWindow : Window
{
    private Shared.Licensing.LicenseClient? _license;
    private readonly CancellationTokenSource _closed = new();

    /// <summary>
    /// The public constructor uses the real opener; the internal one accepts any client factory.
    /// </summary>
    public LicenseWindow() : this(Shared.Licensing.LicenseClient.Open) { }

    internal LicenseWindow(Func<Shared.Licensing.LicenseClient> open)
    {
        InitializeComponent();
        // Rendering null first keeps the view consistent even if opening the client fails.
        Render(null);
        try
        {
            _license = open();
            Render(_license.CachedMembership);
            Network.Text = "Henüz kontrol edilmedi";
        }
        catch (Exception ex)
        {
            Network.Text = ex.Message;
            LoginButton.IsEnabled = Refresh.IsEnabled = false;
        }
        Closed += delegate { _closed.Cancel(); };
    }

    public static void Display(Window owner)
    {
        // Only one license window exists per owner, and a second request activates the existing
        // one.
        if (owner.OwnedWindows.OfType<LicenseWindow>().FirstOrDefault() is { } existing) { existing.Activate(); return; }
        new LicenseWindow { Owner = owner }.Show();
    }

    private void Render(Shared.Licensing.MembershipStatus? membership)
    {
        var lic = membership?.License;
        var now = DateTimeOffset.UtcNow;
        Account.Text = membership is null ? "—" : membership.Username + " · " + membership.Email;
        // The checks run in order: no membership, then no license, then expiry against UTC now.
        State.Text = membership is null ? "Üyelik oturumu açılmadı" :
            lic is null ? "Hesap doğrulandı · aktif lisans yok" :
            lic.LicenseExpiresAt <= now ? "Süresi doldu" : "Son doğrulamada etkin";
        Plan.Text = lic?.Plan ?? "—";
        Start.Text = lic?.LicenseStartsAt.ToLocalTime().ToString("g") ?? "—";
        End.Text = lic?.LicenseExpiresAt.ToLocalTime().ToString("g") ?? "—";
        // Whole days are truncated and clamped, so 2.9 days left shows 2 and an expired license
        // shows 0.
        Remaining.Text = lic is null ? "—" : $"{Math.Max(0, (int)(lic.LicenseExpiresAt - now).TotalDays)} gün";
        // A license that is not unlimited is shown as an invalid model.
        Characters.Text = lic is null ? "—" : lic.UnlimitedCharacters ? "Sınırsız" : "Geçersiz lisans modeli";
        Devices.Text = lic is null ? "—" : $"{lic.ActiveDevices} / {lic.MaxDevices}";
        LastValidation.Text = lic?.LastValidatedAt.ToLocalTime().ToString("g") ?? "—";
    }

    private async void OnLogin(object sender, RoutedEventArgs e) => await QueryAsync(login: true);
    private async void OnRefresh(object sender, RoutedEventArgs e) => await QueryAsync(login: false);

    internal async Task QueryAsync(bool login)
    {
        if (_license is null) return;
        LoginButton.IsEnabled = Refresh.IsEnabled = false;
        Network.Text = "Bağlanılıyor…";
        try
        {
            var membership = login
                ? await _license.LoginAsync(LoginEntry.Text, PasswordEntry.Password, _closed.Token)
                : await _license.GetMembershipStatusAsync(forceRefresh: true, _closed.Token);
            Render(membership);
            Network.Text = $"Bağlı · {DateTime.Now:t}";
            // The password is cleared only after a successful login.
            if (login) PasswordEntry.Clear();
        }
        catch (Shared.Licensing.LicenseRejectedException ex)
        {
            // A rejection still means the server replied, so only the state and network lines
            // change.
            State.Text = ex.Message;
            Network.Text = $"Sunucu yanıt verdi · {DateTime.Now:t}";
        }
        catch (Exception ex) { Network.Text = ex.Message; }
        finally { LoginButton.IsEnabled = Refresh.IsEnabled = true; }
    }
}
