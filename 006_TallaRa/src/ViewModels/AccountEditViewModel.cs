using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrorex.GameData;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using TallaRa.Data;

namespace TallaRa.ViewModels;

/// <summary>
/// Hesap panelinin "Düzenle" sekmesi: profil adı, kullanıcı, parolalar, gateway bölümü, oyun klasörü,
/// giriş sonrası seçenekler (bot başlat, şehre dön, iz) ve "Tümünü başlat" dışında tutma. Kayıt
/// <see cref="AccountFormLogic"/> ile doğrulanır; giriş sonrası seçenekler profilin bot ayarına yazılır ve
/// açık bot pencerelerine <see cref="LoginAutomationSaved"/> ile duyurulur.
/// </summary>
public sealed partial class AccountEditViewModel : ObservableObject, IAccountPanelTab, IAccountPanelSavable
{
    /// <summary>
    /// Passed to GameClientInfoReader.Read together with the game folder whenever division names
    /// are read.
    /// </summary>
    private const string MediaKey = "169841";

    /// <summary>
    /// The baseline IsDirty compares against. Every Fill replaces it, including the one at the end
    /// of a successful save.
    /// </summary>
    private AccountFormValues _loaded = new();
    private LoginAutomation _loadedLogin = new();
    /// <summary>
    /// Null means the stored password is kept. SetNewPassword turns an empty input into null, so
    /// clearing the box never saves an empty password.
    /// </summary>
    private string? _newPassword;
    private string? _newSecondaryPassword;
    /// <summary>
    /// True only while Fill assigns the fields. This keeps IsDirty false and stops
    /// OnSilkroadDirectoryChanged from reloading divisions once per field.
    /// </summary>
    private bool _loading;

    public AccountEditViewModel(AccountPanelServices services)
    {
        Services = services;
    }

    /// <summary>Bir profilin giriş sonrası seçenekleri hesap panelinden kaydedildi (profil kimliği, yeni seçenekler).</summary>
    public static event Action<Guid, LoginAutomation>? LoginAutomationSaved;

    /// <summary>"Proxy" düğmesi: panel Proxy sekmesine geçer.</summary>
    public event Action? ProxyTabRequested;

    /// <summary>Yazılan parolalar kaydedildi ya da atıldı; görünüm parola kutularını boşaltır.</summary>
    public event Action? SecretsCleared;

    public AccountPanelServices Services { get; }
    public IAccountPanelHost? Host { get; set; }
    public string Header => "Düzenle";

    [ObservableProperty] private AccountRowViewModel? _account;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty))] private string _profileName = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty))] private string _username = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty))] private int _divisionIndex;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty))] private string _silkroadDirectory = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty))] private bool _startBotAfterLogin;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty))] private bool _returnToTownAfterLogin;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty))] private bool _traceAfterLogin;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty))] private bool _excludeFromStartAll;
    [ObservableProperty] private IReadOnlyList<string> _divisions = [];
    [ObservableProperty] private string _passwordStateText = string.Empty;
    [ObservableProperty] private string _secondaryStateText = string.Empty;
    [ObservableProperty] private string _proxyText = string.Empty;
    [ObservableProperty] private string _message = string.Empty;

    /// <summary>
    /// Values() and Login() build new records on each read, so the comparison is by value. Any
    /// typed password counts as a change, even one equal to the stored password.
    /// </summary>
    public bool IsDirty => Account is not null && !_loading
        && (Values() != _loaded || Login() != _loadedLogin || _newPassword is not null || _newSecondaryPassword is not null);

    public void Load(AccountRowViewModel? account)
    {
        Account = account;
        Message = string.Empty;
        // With no account, the form resets to a blank profile and default login options. With an
        // account, the login options come from the stored bot settings, not from the row.
        Fill(account?.Profile ?? new ProfileRecord(), account is null ? new LoginAutomation() : StoredSettings(account.Id).Login);
    }

    /// <summary>Formu bir profilden ve giriş sonrası seçeneklerinden doldurur; yazılmış parolalar atılır.</summary>
    private void Fill(ProfileRecord profile, LoginAutomation login)
    {
        _loading = true;
        try
        {
            // Cleared first so that a password typed for the previously shown account can never be
            // saved onto this one.
            ClearSecrets();
            _loaded = AccountFormValues.From(profile);
            ProfileName = _loaded.Name;
            Username = _loaded.Username;
            SilkroadDirectory = _loaded.SilkroadDirectory;
            DivisionIndex = _loaded.DivisionIndex;
            ExcludeFromStartAll = _loaded.ExcludeFromStartAll;
            _loadedLogin = login;
            StartBotAfterLogin = login.StartBotAfterLogin;
            ReturnToTownAfterLogin = login.ReturnToTownAfterLogin;
            TraceAfterLogin = login.TraceAfterLogin;
            ProxyText = Account is null ? string.Empty : profile.ProxyWithoutPassword.Display;
            PasswordStateText = profile.PasswordProtected is { Length: > 0 } ? "Kayıtlı (değiştirmek için yazın)" : "Parola yok";
            SecondaryStateText = profile.SecondaryProtected is { Length: > 0 } ? "Kayıtlı (değiştirmek için yazın)" : "İkincil parola yok";
            LoadDivisions();
        }
        finally
        {
            _loading = false;
        }
        // Raised after _loading is reset. The notifications raised inside the try saw IsDirty as
        // false, so bindings must read it again here.
        OnPropertyChanged(nameof(IsDirty));
    }

    public void Discard()
    {
        ClearSecrets();
        // With no account, only the typed passwords are dropped. Otherwise Load also rereads the
        // stored bot settings.
        if (Account is { } account) Load(account);
    }

    public void SetNewPassword(string password)
    {
        _newPassword = password.Length == 0 ? null : password;
        PasswordStateText = _newPassword is null ? "Kayıtlı parola korunur" : "Yeni parola kaydedilecek";
        OnPropertyChanged(nameof(IsDirty));
    }

    public void SetNewSecondaryPassword(string password)
    {
        _newSecondaryPassword = password.Length == 0 ? null : password;
        SecondaryStateText = _newSecondaryPassword is null ? "Kayıtlı ikincil parola korunur" : "Yeni ikincil parola kaydedilecek";
        OnPropertyChanged(nameof(IsDirty));
    }

    partial void OnSilkroadDirectoryChanged(string value)
    {
        // Skipped during Fill. Fill calls LoadDivisions itself once DivisionIndex is set, so the
        // fallback list can cover the loaded index.
        if (!_loading) LoadDivisions();
    }

    [RelayCommand]
    private void OpenProxyTab() => ProxyTabRequested?.Invoke();

    [RelayCommand]
    private void Revert()
    {
        Discard();
        Message = "Değişiklikler geri alındı.";
    }

    [RelayCommand]
    private void Save()
    {
        var failure = SaveForSwitch();
        // Only success writes a message here. On failure, SaveForSwitch has already written the
        // reason.
        if (failure is null && Account is not null) Message = $"Kaydedildi ({DateTime.Now:HH:mm:ss}).";
    }

    /// <summary>Taslağı doğrular ve kaydeder; başarısızsa nedeni döner (ve <see cref="Message"/>'a yazar).</summary>
    public string? SaveForSwitch()
    {
        // With no account there is nothing to save, and null reports success, so a tab switch goes
        // ahead.
        if (Account is not { } account) return null;
        // The latest stored copy supplies fields the form does not edit. The row's copy is used
        // only if the database no longer returns the profile.
        var stored = Services.Db.GetProfile(account.Id) ?? account.Profile;
        var values = Values();
        // Validate needs to know whether a password is already stored and whether a new one was
        // typed. Its parsed numbers feed Apply.
        var errors = AccountFormLogic.Validate(values, stored.PasswordProtected is { Length: > 0 }, _newPassword is not null, out var numbers);
        if (errors.Count > 0)
        {
            Message = "Kaydedilmedi: " + string.Join(" ", errors);
            return string.Join(" ", errors);
        }

        var profile = AccountFormLogic.Apply(stored, values, numbers, _newPassword, _newSecondaryPassword);
        // Only constraint failures are caught here. Any other SqliteException propagates to the
        // caller.
        try { Services.Db.UpsertProfile(profile); }
        catch (Microsoft.Data.Sqlite.SqliteException ex) when (ex.SqliteErrorCode == 19) // SQLITE_CONSTRAINT
        {
            Message = "Kaydedilmedi: Bu profil adı zaten kullanılıyor.";
            return "Bu profil adı zaten kullanılıyor.";
        }

        var login = Login();
        // Bot settings are read and written only when the options differ from the loaded ones, so
        // unchanged profiles leave that JSON alone.
        if (login != _loadedLogin)
        {
            // Yalnız giriş sonrası seçenekler değişir; önceki ayar geçmişe yedeklenir.
            var json = Services.Db.GetBotSettingsJson(account.Id);
            // The profile is already saved at this point, but Fill is skipped. The form keeps its
            // edits and stays dirty.
            if (!BotSettings.TryFromJson(json, out var settings, out var error))
            {
                Message = "Profil kaydedildi; giriş sonrası seçenekler yazılmadı: " + error;
                return Message;
            }
            // `with` replaces only Login. Every other section is written back exactly as it was
            // parsed.
            Services.Db.SaveBotSettingsJson(account.Id, (settings with { Login = login }).ToJson());
            // Listeners get a copy, so changing it cannot alter the login options this form uses
            // as its new baseline.
            LoginAutomationSaved?.Invoke(account.Id, login with { });
        }

        // The reread shows what the database actually holds, falling back to the applied profile.
        var saved = Services.Db.GetProfile(account.Id) ?? profile;
        // Fill resets the baselines and typed passwords, so IsDirty becomes false after a full
        // save.
        Fill(saved, login);
        // Kabuk satırları ve ağacı yeniden çizer; kabuk bağlı değilse profil listesi yenilenir.
        if (Host is not null) Host.ProfileSaved(saved);
        else Services.ProfilesChanged?.Invoke();
        return null;
    }

    /// <summary>
    /// Starting from _loaded means fields the form does not edit keep their loaded values and never
    /// count as changes.
    /// </summary>
    private AccountFormValues Values() => _loaded with
    {
        Name = ProfileName,
        Username = Username,
        SilkroadDirectory = SilkroadDirectory,
        DivisionIndex = DivisionIndex,
        ExcludeFromStartAll = ExcludeFromStartAll,
    };

    private LoginAutomation Login() => new()
    {
        StartBotAfterLogin = StartBotAfterLogin,
        ReturnToTownAfterLogin = ReturnToTownAfterLogin,
        TraceAfterLogin = TraceAfterLogin,
    };

    private BotSettings StoredSettings(Guid profileId)
    {
        // The parse error is dropped here. Only the Login section of whatever settings come out is
        // used.
        BotSettings.TryFromJson(Services.Db.GetBotSettingsJson(profileId), out var settings, out _);
        return settings;
    }

    /// <summary>Gateway bölümleri oyun klasöründeki Media.pk2'den okunur; okunamazsa yalnız kayıtlı sıra gösterilir.</summary>
    private void LoadDivisions()
    {
        try
        {
            // Only the four exception types below fall back. Any other exception propagates.
            Divisions = GameClientInfoReader.Read(SilkroadDirectory, MediaKey).Divisions.Select(d => d.Name).ToList();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
        {
            // The fallback keeps the stored index selectable. For example, DivisionIndex 2 gives
            // "Bölüm 1", "Bölüm 2" and "Bölüm 3".
            Divisions = Enumerable.Range(0, DivisionIndex + 1).Select(i => $"Bölüm {i + 1}").ToList();
        }
    }

    private void ClearSecrets()
    {
        _newPassword = null;
        _newSecondaryPassword = null;
        // Raised even when nothing was typed, so the view always empties its boxes.
        SecretsCleared?.Invoke();
    }
}
