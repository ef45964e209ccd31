using System.Globalization;
using TallaRa.Data;
using Alrorex.Shared;

namespace TallaRa.ViewModels;

/// <summary>The editable account panel fields exactly as typed: numbers are strings until validated.</summary>
public sealed record AccountFormValues
{
    public string Name { get; init; } = string.Empty;
    public Guid? ComputerId { get; init; }
    public string Group { get; init; } = string.Empty;
    public string Username { get; init; } = string.Empty;
    public string ServerName { get; init; } = string.Empty;
    public string CharacterName { get; init; } = string.Empty;
    public string SilkroadDirectory { get; init; } = string.Empty;
    public int DivisionIndex { get; init; }
    public bool ReloginEnabled { get; init; } = true;
    public string ReloginBase { get; init; } = "15";
    public string ReloginMax { get; init; } = "600";
    public string ReloginAttempts { get; init; } = "10";
    public string KeepAlive { get; init; } = "10";
    public bool ExcludeFromStartAll { get; init; }

    /// <summary>
    /// Numbers are written in invariant form so that Int, which parses with the invariant culture,
    /// reads them back unchanged.
    /// </summary>
    public static AccountFormValues From(ProfileRecord p) => new()
    {
        Name = p.Name,
        ComputerId = p.ComputerId,
        Group = p.Group,
        Username = p.Username,
        ServerName = p.ServerName,
        CharacterName = p.CharacterName,
        SilkroadDirectory = p.SilkroadDirectory,
        DivisionIndex = p.DivisionIndex,
        ReloginEnabled = p.ReloginEnabled,
        ReloginBase = Text(p.ReloginBaseSeconds),
        ReloginMax = Text(p.ReloginMaxDelaySeconds),
        ReloginAttempts = Text(p.ReloginMaxAttempts),
        KeepAlive = Text(p.KeepAliveSeconds),
        ExcludeFromStartAll = p.ExcludeFromStartAll,
    };

    /// <summary>
    /// Only text fields are trimmed. ComputerId, DivisionIndex and the flags pass through as they
    /// are.
    /// </summary>
    public AccountFormValues Trimmed() => this with
    {
        Name = Name.Trim(),
        Group = Group.Trim(),
        Username = Username.Trim(),
        ServerName = ServerName.Trim(),
        CharacterName = CharacterName.Trim(),
        SilkroadDirectory = SilkroadDirectory.Trim(),
        ReloginBase = ReloginBase.Trim(),
        ReloginMax = ReloginMax.Trim(),
        ReloginAttempts = ReloginAttempts.Trim(),
        KeepAlive = KeepAlive.Trim(),
    };

    private static string Text(int value) => value.ToString(CultureInfo.InvariantCulture);
}

/// <summary>Validated relogin/keepalive numbers.</summary>
public sealed record AccountFormNumbers(
    int ReloginBaseSeconds, int ReloginMaxDelaySeconds, int ReloginMaxAttempts, int KeepAliveSeconds);

/// <summary>Pure account-panel logic: validation and the form-to-profile mapping.</summary>
public static class AccountFormLogic
{
    /// <summary>
    /// All ranges are inclusive. Zero attempts is allowed, and keep-alive cannot go below 2
    /// seconds.
    /// </summary>
    public const int ReloginBaseMin = 1, ReloginBaseMax = 3600;
    public const int ReloginMaxMin = 1, ReloginMaxMax = 86_400;
    public const int AttemptsMin = 0, AttemptsMax = 1000;
    public const int KeepAliveMin = 2, KeepAliveMax = 60;

    /// <summary>Messages for everything a Save needs; an empty list means the form is valid. A profile without
    /// a computer is refused — the panel asks for one.</summary>
    public static List<string> Validate(
        AccountFormValues values, bool hasStoredPassword, bool passwordTyped, out AccountFormNumbers numbers)
    {
        // Trimming first means a field of only spaces counts as empty. Calling Trimmed again on
        // the result changes nothing.
        var v = values.Trimmed();
        var errors = new List<string>();
        if (v.Name.Length == 0) errors.Add("Profil adı boş.");
        if (v.ComputerId is null) errors.Add("Bilgisayar seçin.");
        if (v.Username.Length == 0) errors.Add("Kullanıcı adı boş.");
        // Password may stay unfilled when one is already saved. The secondary password (İK2) is OPTIONAL —
        // blank is normal for accounts without one, so it never blocks a save.
        if (!hasStoredPassword && !passwordTyped) errors.Add("Parola boş.");
        if (v.ServerName.Length == 0) errors.Add("Sunucu boş.");
        if (v.CharacterName.Length == 0) errors.Add("Karakter boş.");
        if (v.SilkroadDirectory.Length == 0) errors.Add("Oyun klasörü boş.");

        // An invalid field adds its message and yields its minimum, so numbers is always assigned.
        // Callers must check the error list before trusting numbers.
        var rb = Int(v.ReloginBase, "İlk bekleme", ReloginBaseMin, ReloginBaseMax, errors);
        var rm = Int(v.ReloginMax, "En uzun bekleme", ReloginMaxMin, ReloginMaxMax, errors);
        var ra = Int(v.ReloginAttempts, "Deneme sınırı", AttemptsMin, AttemptsMax, errors);
        var ka = Int(v.KeepAlive, "Canlı tutma", KeepAliveMin, KeepAliveMax, errors);
        // The longest delay is never saved below the first delay. For example, base 30 with max 10
        // stores max 30.
        numbers = new AccountFormNumbers(rb, Math.Max(rb, rm), ra, ka);
        return errors;
    }

    /// <summary>Folds the form into a saved record: `baseRecord` supplies the fields the form does not edit;
    /// empty password fields keep the protected blob already stored.</summary>
    public static ProfileRecord Apply(
        ProfileRecord baseRecord, AccountFormValues values, AccountFormNumbers numbers,
        string? newPassword, string? newSecondaryPassword)
    {
        // This trims again so that callers passing untrimmed values save the same text that
        // Validate accepted.
        var v = values.Trimmed();
        // A null or empty password keeps the stored blob, so this cannot clear a password. Mode is
        // always forced to WithManagerPage, and a negative DivisionIndex is stored as 0.
        return baseRecord with
        {
            Name = v.Name,
            // A profile always targets a computer; an unset selection cannot arise past validation.
            ComputerId = v.ComputerId ?? baseRecord.ComputerId,
            Group = v.Group,
            Username = v.Username,
            PasswordProtected = string.IsNullOrEmpty(newPassword) ? baseRecord.PasswordProtected : SecretProtector.Protect(newPassword),
            SecondaryProtected = string.IsNullOrEmpty(newSecondaryPassword) ? baseRecord.SecondaryProtected : SecretProtector.Protect(newSecondaryPassword),
            ServerName = v.ServerName,
            CharacterName = v.CharacterName,
            SilkroadDirectory = v.SilkroadDirectory,
            DivisionIndex = Math.Max(0, v.DivisionIndex),
            Mode = ConnectionMode.WithManagerPage,
            ReloginEnabled = v.ReloginEnabled,
            ReloginBaseSeconds = numbers.ReloginBaseSeconds,
            ReloginMaxDelaySeconds = numbers.ReloginMaxDelaySeconds,
            ReloginMaxAttempts = numbers.ReloginMaxAttempts,
            KeepAliveSeconds = numbers.KeepAliveSeconds,
            ExcludeFromStartAll = v.ExcludeFromStartAll,
        };
    }

    /// <summary>
    /// NumberStyles.Integer accepts surrounding spaces and a leading sign. A failure, whether
    /// unparsable or out of range, adds exactly one message naming the field and its range.
    /// </summary>
    internal static int Int(string text, string name, int min, int max, List<string> errors)
    {
        if (int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n >= min && n <= max) return n;
        errors.Add($"{name} {min}-{max} aralığında olmalı.");
        return min;
    }

}
