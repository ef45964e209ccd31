/*
 * Shows an account profile in a dialog and turns the edited form back into a profile record. The
 * constructor fills the controls from an existing record, or from a blank one for a new profile.
 * The proxy choice box decides which proxy fields can be edited and how the proxy is saved: index
 * 0 is the account's own proxy, 1 is no proxy, and 2 keeps the stored proxy. TryBuildResult checks
 * the form through AccountFormLogic, adds its own proxy checks, and sets Result only when there
 * are no errors.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TallaRa.ViewModels;
using Alrorex.Shared;

namespace TallaRa.Views;

/// <summary>Masaüstü hesap profili düzenleyici: sunucu/karakter, hesap, bilgisayar ve
/// hesabın kendi SOCKS proxy'si.</summary>
public partial class AccountEditorWindow : Window
{
    /// <summary>
    /// Null means a new profile. When set, it supplies the starting form values and the stored
    /// password and proxy password used when boxes are left empty.
    /// </summary>
    private readonly Data.ProfileRecord? _existing;

    public AccountEditorWindow(
        IReadOnlyList<ComputerItemViewModel> computers,
        Data.ProfileRecord? existing,
        IReadOnlyList<string> groups)
    {
        InitializeComponent();
        _existing = existing;
        ComputerBox.ItemsSource = computers;
        // Blank group names are removed so the group list shows no empty entries.
        GroupBox_.ItemsSource = groups.Where(g => !string.IsNullOrWhiteSpace(g)).ToList();
        var p = existing ?? new Data.ProfileRecord();
        Title = existing == null ? "Yeni hesap profili" : $"Hesap profili — {existing.Name}";
        NameBox.Text = p.Name;
        // Picks the computer whose Id matches the profile's ComputerId. Otherwise it picks the
        // local computer, and the selection stays empty if neither is found.
        ComputerBox.SelectedItem = computers.FirstOrDefault(c => p.ComputerId is { } id && c.Id == id)
            ?? computers.FirstOrDefault(c => c.IsLocal);
        GroupBox_.Text = p.Group;
        UserBox.Text = p.Username;
        ServerBox.Text = p.ServerName;
        CharacterBox.Text = p.CharacterName;
        DirectoryBox.Text = p.SilkroadDirectory;
        // Loading maps HttpConnect to index 2, the "keep stored" choice. Socks5 and any other kind
        // show as index 0, the own proxy.
        ProxyKindBox.SelectedIndex = p.ProxyKind switch
        {
            ProxyKind.None => 1,
            ProxyKind.HttpConnect => 2,
            _ => 0
        };
        ProxyHostBox.Text = p.ProxyHost;
        // A port of zero or less is shown as an empty box rather than "0".
        ProxyPortBox.Text = p.ProxyPort > 0 ? p.ProxyPort.ToString(CultureInfo.InvariantCulture) : string.Empty;
        ProxyUserBox.Text = p.ProxyUser ?? string.Empty;
        ReloginBox.IsChecked = p.ReloginEnabled;
        ReloginBaseBox.Text = p.ReloginBaseSeconds.ToString(CultureInfo.InvariantCulture);
        ReloginMaxBox.Text = p.ReloginMaxDelaySeconds.ToString(CultureInfo.InvariantCulture);
        ReloginAttemptsBox.Text = p.ReloginMaxAttempts.ToString(CultureInfo.InvariantCulture);
        KeepAliveBox.Text = p.KeepAliveSeconds.ToString(CultureInfo.InvariantCulture);
        // Password boxes always start empty. When editing, an empty box means the stored secret is
        // kept.
        if (existing != null)
        {
            PasswordBox_.ToolTip = "Değiştirmek için yazın; boş bırakılırsa kayıtlı parola korunur.";
            ProxyPasswordBox.ToolTip = "Değiştirmek için yazın; boş bırakılırsa kayıtlı parola korunur.";
        }

        // Sets the fields' enabled state to match the starting selection, because setting
        // SelectedIndex above may run before the fields are connected.
        UpdateProxyFields();
    }

    /// <summary>Form Kaydet ile onaylandıysa dönen profil (düzenlemede mevcut kaydın
    /// güncellenmiş hâlidir).</summary>
    public Data.ProfileRecord? Result { get; private set; }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Oyun klasörünü seçin (Media.pk2 bulunan klasör)" };
        if (dialog.ShowDialog(this) == true)
        {
            DirectoryBox.Text = dialog.FolderName;
        }
    }

    private void OnProxyKindChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateProxyFields();
    }

    private void UpdateProxyFields()
    {
        // XAML yüklenirken SelectionChanged alanlar bağlanmadan tetiklenebilir.
        if (ProxyHostBox == null)
        {
            return;
        }

        // The address and credential fields can be edited only for the own proxy, index 0.
        var isOwn = ProxyKindBox.SelectedIndex == 0;
        foreach (var control in new Control[] { ProxyLineBox, ProxyHostBox, ProxyPortBox, ProxyUserBox, ProxyPasswordBox })
        {
            control.IsEnabled = isOwn;
        }
    }

    private void OnParseProxy(object sender, RoutedEventArgs e)
    {
        // Parses the pasted line as SOCKS5 by default. The parsed kind is not kept, because index
        // 0 always saves as Socks5.
        var result = ProxyLineParser.ParseLine(ProxyLineBox.Text, index: 1, ProxyKind.Socks5);
        if (!result.Success)
        {
            ErrorText.Text = "Proxy satırı hatalı: " + result.Error;
            return;
        }

        ProxyKindBox.SelectedIndex = 0;
        ProxyHostBox.Text = result.Proxy!.Host;
        ProxyPortBox.Text = result.Proxy.Port.ToString(CultureInfo.InvariantCulture);
        ProxyUserBox.Text = result.Proxy.Username ?? string.Empty;
        ProxyPasswordBox.Password = result.Proxy.Password ?? string.Empty;
        // Replaces the typed line with the parser's masked form, so the password typed in the line
        // is not left on screen.
        ProxyLineBox.Text = result.MaskedInput;
        ErrorText.Text = string.Empty;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // In WPF, setting DialogResult closes a window opened with ShowDialog, so the window
        // closes only after a successful build.
        if (TryBuildResult())
        {
            DialogResult = true;
        }
    }

    internal bool TryBuildResult()
    {
        // When editing, the form starts from the stored record's values, and the `with` block then
        // overwrites every field taken from the controls.
        var form = (_existing == null ? new AccountFormValues() : AccountFormValues.From(_existing)) with
        {
            Name = NameBox.Text,
            ComputerId = (ComputerBox.SelectedItem as ComputerItemViewModel)?.Id,
            Group = GroupBox_.Text ?? string.Empty,
            Username = UserBox.Text,
            ServerName = ServerBox.Text,
            CharacterName = CharacterBox.Text,
            SilkroadDirectory = DirectoryBox.Text,
            ReloginEnabled = ReloginBox.IsChecked == true,
            ReloginBase = ReloginBaseBox.Text,
            ReloginMax = ReloginMaxBox.Text,
            ReloginAttempts = ReloginAttemptsBox.Text,
            KeepAlive = KeepAliveBox.Text,
        };
        var values = form;
        var hasStoredPassword = _existing?.PasswordProtected is { Length: > 0 };
        // Validation is told whether a stored password exists, so an empty password box is
        // accepted when editing. It also returns the parsed relogin and keep-alive numbers.
        var errors = AccountFormLogic.Validate(
            values,
            hasStoredPassword,
            PasswordBox_.Password.Length > 0,
            out var numbers);

        // Index 2 keeps the proxy already stored on the account (kind, address and password).
        var keepStored = ProxyKindBox.SelectedIndex == 2 && _existing != null;
        // Any index other than 1 counts as Socks5. Without an existing record, index 2 is
        // therefore checked and saved like an own proxy.
        var proxyKind = ProxyKindBox.SelectedIndex == 1 ? ProxyKind.None : ProxyKind.Socks5;
        var proxyPort = 0;
        // Host, port and credential checks apply only to the own proxy; the port must be 1 to 65535.
        if (proxyKind == ProxyKind.Socks5 && !keepStored)
        {
            if (ProxyHostBox.Text.Trim().Length == 0)
            {
                errors.Add("Proxy adresi boş (proxysiz çalışmak için türü 'Proxy yok' seçin).");
            }

            // A port outside 1 to 65535, such as "70000", adds an error to the list.
            proxyPort = AccountFormLogic.Int(ProxyPortBox.Text, "Proxy portu", 1, 65535, errors);
            // A proxy user without a password is an error only when no proxy password is already
            // stored.
            if (ProxyUserBox.Text.Trim().Length > 0 && ProxyPasswordBox.Password.Length == 0
                && _existing?.ProxyPasswordProtected == null)
            {
                errors.Add("Proxy kullanıcı adı var ama parola yok.");
            }
        }

        if (errors.Count > 0)
        {
            ErrorText.Text = string.Join(" ", errors);
            return false;
        }

        var record = _existing ?? new Data.ProfileRecord();
        // Compares the trimmed user in the box with the stored user. If they differ, the stored
        // proxy password is not carried over to the new user.
        var proxyUserChanged = _existing != null && _existing.ProxyUser != NullIfEmpty(ProxyUserBox.Text);
        // The proxy password is none without a proxy or with an empty user, the newly typed one protected
        // if given, otherwise the stored one. A kept account proxy stays as stored.
        var applied = AccountFormLogic.Apply(record, values, numbers, PasswordBox_.Password, SecondaryBox.Password);
        // Example: stored user "a" changed to "b" with an empty password box gives null. The user
        // left as "a" keeps the stored protected password. Typing a new password always protects
        // and stores the new one.
        Result = keepStored ? applied : applied with
        {
            ProxyKind = proxyKind,
            ProxyHost = proxyKind == ProxyKind.None ? string.Empty : ProxyHostBox.Text.Trim(),
            ProxyPort = proxyPort,
            ProxyUser = proxyKind == ProxyKind.None ? null : NullIfEmpty(ProxyUserBox.Text),
            ProxyPasswordProtected = proxyKind == ProxyKind.None || NullIfEmpty(ProxyUserBox.Text) == null
                ? null
                : ProxyPasswordBox.Password.Length > 0
                    ? SecretProtector.Protect(ProxyPasswordBox.Password)
                    : proxyUserChanged ? null : record.ProxyPasswordProtected
        };
        ErrorText.Text = string.Empty;
        // The secret boxes are cleared after a successful build, so the typed passwords do not
        // stay in the controls.
        PasswordBox_.Clear();
        SecondaryBox.Clear();
        ProxyPasswordBox.Clear();
        return true;
    }

    /// <summary>Boş kullanıcı adı bayatlayan eski parolayı temizlemek için null'a döner.</summary>
    private static string? NullIfEmpty(string text)
    {
        // Whitespace-only input also counts as empty, and any other value is trimmed.
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }
}
