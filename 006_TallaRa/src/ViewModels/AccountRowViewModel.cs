using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TallaRa.Data;
using TallaRa.Services;
using Alrorex.Shared;
using Alrorex.Shared.Game;
using Alrorex.Shared.Ipc;

namespace TallaRa.ViewModels;

/// <summary>Account grid row: one profile plus its live session snapshot.</summary>
public sealed partial class AccountRowViewModel : ObservableObject
{
    /// <summary>
    /// Staleness applies only to `InGame` snapshots and needs strictly more than this gap. Server
    /// data at 12:00:00 becomes stale just after 12:01:00.
    /// </summary>
    public static readonly System.TimeSpan StaleAfter = System.TimeSpan.FromSeconds(60);

    // ---- Rendered-value cache ------------------------------------------
    // Every row recomputes its display values on both the 1 s time tick
    // and each worker snapshot. Comparing against the last values
    // actually shown lets us decide BEFORE raising PropertyChanged:
    // when nothing changed we raise no notification and the DataGrid cell
    // is not recreated. This is what makes the smooth time-based update possible.
    private MainStatusKind _shownKind = (MainStatusKind)(-1);
    /// <summary>
    /// The shown-value cache starts empty. The invalid kind above differs from every real kind, so
    /// the first `RefreshTime` always takes the full refresh path.
    /// </summary>
    private string _shownStatusText = string.Empty, _shownDetail = string.Empty;
    private string _shownDuration = string.Empty, _shownActivity = string.Empty;
    /// <summary>
    /// Starts as null, so the first `Apply` with any computer counts as a change, whether it
    /// reports true or false.
    /// </summary>
    private bool? _shownConnected;

    /// <summary>
    /// Both references are swapped whole by `Apply` and never changed in place. Change detection
    /// relies on this.
    /// </summary>
    private SessionView? _session;
    private ComputerState? _computer;

    // Turkish digit grouping for the raw EXP figure in the tooltip.
    private static readonly System.Globalization.CultureInfo Tr =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
    // --- Account snapshot -------------------------
    [ObservableProperty] private ProfileRecord profile = null!;
    [ObservableProperty] private string computerName = null!;

    // --- Character compact row -----------------------------------
    /// <summary>Current live character summary, owned by the session manager.</summary>
    public CharacterSummary? Summary => _session?.Status.Summary;

    /// <summary>Character name or profile name when the server has not reported one yet.</summary>
    public string CharacterNick => FirstNonEmpty(
        Summary?.Name, _session?.Status.CharacterName, Profile.CharacterName);

    /// <summary>True once a character has been explicitly reported or selected.</summary>
    public bool HasNick => CharacterNick.Length > 0;

    /// <summary>Primary name of the row: the character when known, otherwise the profile.</summary>
    public string NameText => HasNick ? CharacterNick : DisplayName;

    /// <summary>Secondary account line while the character is the primary field.</summary>
    public string AccountCaption =>
        HasNick && !string.Equals(CharacterNick, DisplayName, System.StringComparison.CurrentCulture)
            ? DisplayName
            : string.Empty;

    /// <summary>Tooltip for the character/account pair.</summary>
    public string NameTooltip
    {
        // The lines are rebuilt on every read, so the tooltip follows the latest session without
        // any cached copy.
        get
        {
            var lines = new System.Collections.Generic.List<string>
            {
                HasNick
                    ? $"Karakter: {CharacterNick}"
                    : "Karakter adı henüz bilinmiyor (oturum açılınca sunucudan okunur).",
                $"Profil: {DisplayName}",
            };
            if (!string.IsNullOrWhiteSpace(ServerName))
                lines.Add($"Sunucu: {ServerName}");
            lines.Add($"Grup: {Group}");
            // A guild is listed only when the summary carries a non-empty name.
            if (Summary?.Guild is { Length: > 0 } guild)
                lines.Add($"Guild: {guild}");
            return string.Join(System.Environment.NewLine, lines);
        }
    }

    // --- Primary status (one ordered, color-coded label) -----------------------
    public MainStatusKind StatusKind => Classify().Kind;
    public string StatusLabel => Classify().Label;
    public string StatusDetail => Classify().Detail;

    /// <summary>Numeric order for the Status sort.</summary>
    public int StatusOrder => (int)StatusKind;

    /// <summary>
    /// The checks run in a fixed order: no computer, unreachable computer, no session, worker gone,
    /// stale, and only then the session state. `StatusText` and `Tone` repeat this order, so a new
    /// branch has to go into all three. Each of Kind, Label and Detail calls this again, so it must
    /// stay free of side effects.
    /// </summary>
    private (MainStatusKind Kind, string Label, string Detail) Classify()
    {
        // Checked before connectivity, because without an assigned computer the `Connected` flag
        // belongs to no real machine.
        if (_computer is null)
            return (MainStatusKind.Error, "Hata", "Bilgisayar atanmamış");

        // An unreachable computer still shows the last snapshot it sent, with its age taken from
        // `ReceivedUtc`.
        if (!_computer.Connected)
            return (MainStatusKind.Unknown, "Erişilemiyor",
                _session is null ? "Agent bağlı değil" : $"son bilinen: {Short(_session.Status)} ({Ago(_session.ReceivedUtc)})");

        // A reachable computer with no snapshot for this account is shown as closed, not as an
        // error.
        if (_session is null)
            return (MainStatusKind.Closed, "Kapalı", string.Empty);

        // A stale row is always `InGame` with `LastServerDataUtc` set. That is why the stale
        // branch can unwrap the timestamp.
        var status = _session.Status;

        // Started but the Worker is already gone: the snapshot's live-looking state
        // is a lie, and an empty Error line must never render.
        if (!status.WorkerRunning && !SessionStateText.IsTerminal(status.State) &&
            status.State is not (SessionState.Queued or SessionState.Starting))
            return (MainStatusKind.Error, "Hata", $"worker çalışmıyor (son durum {SessionStateText.ToTurkish(status.State)})");

        // Time snapshot is old (Worker lost or hung) — degraded, distinct from Hata.
        if (IsStale)
            return (MainStatusKind.Stale, "Güncel değil",
                $"son sunucu verisi {status.LastServerDataUtc!.Value.ToLocalTime():HH:mm:ss}");

        return status.State switch
        {
            SessionState.InGame => (MainStatusKind.InGame, "Oyunda", InGameDetail(status)),
            SessionState.Queued => (MainStatusKind.Queued, "Sırada", "Agent giriş kuyruğu"),
            SessionState.WaitingServerQueue => (MainStatusKind.Queued, "Sırada",
                status.QueueInfo is { } q ? Trim(q.Replace("Sunucu giriş sırası: ", string.Empty)) : "sunucu sırası bekleniyor"),
            SessionState.Starting or SessionState.ConnectingProxy or SessionState.ConnectingGateway or
                SessionState.Authenticating or SessionState.SelectingCharacter or SessionState.EnteringWorld =>
                (MainStatusKind.Connecting, "Bağlanıyor", SessionStateText.ToTurkish(status.State)),
            SessionState.Reconnecting =>
                (MainStatusKind.Connecting, "Bağlanıyor",
                    status.StateDetail is { Length: > 0 } d ? $"yeniden bağlanıyor ({Trim(d)})" : "yeniden bağlanıyor"),
            SessionState.Stopping => (MainStatusKind.Closed, "Kapanıyor", string.Empty),
            SessionState.Stopped => (MainStatusKind.Closed, "Kapalı",
                string.IsNullOrEmpty(status.LastError) ? string.Empty : Trim(status.LastError)),
            SessionState.Error => (MainStatusKind.Error, "Hata", Trim(status.LastError ?? status.StateDetail ?? string.Empty)),
            SessionState.WaitingUserAction => (MainStatusKind.Error, "Hata",
                $"kullanıcı işlemi bekliyor — {Trim(status.LastError ?? status.StateDetail ?? string.Empty)}"),
            SessionState.Stale => (MainStatusKind.Unknown, "Güncel değil", string.Empty),
            _ => (MainStatusKind.Unknown, SessionStateText.ToTurkish(status.State), string.Empty),
        };
    }

    private string InGameDetail(SessionStatus s)
    {
        // With neither flag set the result is empty, so an `InGame` detail may be blank.
        var parts = new System.Collections.Generic.List<string>(2);
        if (s.XigncodeChallengeSeen) parts.Add("⚠ XIGNCODE");
        if (ProfileChangedSinceStart) parts.Add("profil değişti (yeniden başlatınca uygulanır)");
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Live character level. The worker's server summary is authoritative once
    /// present; before that we fall back to the level the Login screen showed, so
    /// the cell has something honest to display. The absence stays an explicit dash
    /// and the tooltip says WHICH source the number came from.
    /// </summary>
    public int? LevelValue
    {
        get
        {
            var s = Summary;
            // A level of zero or below counts as unknown from either source. The live summary wins
            // only with a positive level.
            if (s is { Level: > 0 }) return s.Level;
            var fromAgent = _session?.Status.CharacterLevel;
            return fromAgent is > 0 ? fromAgent : null;
        }
    }

    /// <summary>True when <see cref="LevelValue"/> is the login-screen snapshot, not a live summary.</summary>
    public bool LevelFromLogin => Summary is not { Level: > 0 }
        && _session?.Status.CharacterLevel is > 0;

    /// <summary>
    /// Invariant culture keeps the digits free of grouping whatever culture the desktop uses.
    /// </summary>
    public string LevelText => LevelValue is { } l ? l.ToString(System.Globalization.CultureInfo.InvariantCulture) : "—";

    public string LevelTooltip
    {
        get
        {
            if (Summary is not { Level: > 0 } s)
                return LevelFromLogin
                    ? $"Seviye {LevelValue} — giriş anındaki değer; canlı özet yok (eski Worker ya da özet henüz gelmedi)."
                    : "Bilinmiyor: canlı özet yok.";
            return $"Seviye {s.Level} (canlı özet, {s.Utc.ToLocalTime():dd.MM HH:mm:ss})";
        }
    }

    /// <summary>
    /// -1 sorts unknown levels below every real level, which is always at least 1.
    /// </summary>
    public int LevelSort => LevelValue ?? -1;

    /// <summary>
    /// Raw EXP percentage from the parsed summary (0..100), undefined when unknown.
    /// Same source the EXP text uses, so the bar can never disagree with the "%"
    /// part of the cell.
    /// </summary>
    public double? ExpPercent => Summary?.ExpPercent;

    /// <summary>
    /// 0..100 value the EXP progress strip draws. Unknown reads as 0% — an honestly
    /// empty strip.
    /// </summary>
    public double ExpBarValue => ExpPercent ?? 0;

    /// <summary>
    /// "12.3% (995124/123075980)" from the worker's native WriteExperienceText —
    /// the compact grid form. Unknown before the first summary.
    /// </summary>
    public string ExpText => Summary?.ExpText() ?? "—";

    /// <summary>Percent part of <see cref="ExpText"/>: "12.3%". Own column.</summary>
    public string ExpPercentText => SplitExp().Pct;

    /// <summary>Numeric part of <see cref="ExpText"/>: "(995124/123075980)".</summary>
    public string ExpNumbersText => SplitExp().Nums;

    /// <summary>
    /// <see cref="ExpText"/> always formats as "P% (have/need)" (<c>FormatExpText</c>),
    /// so the split is exact; anything that does not match the shape (the "—" dash)
    /// lands entirely in the percent column.
    /// </summary>
    private (string Pct, string Nums) SplitExp()
    {
        // Derived from `ExpText`, so the two columns always split the same string the combined
        // cell shows.
        var text = ExpText;
        var paren = text.IndexOf(" (", System.StringComparison.Ordinal);
        // For "12.3% (995124/123075980)" the match sits at index 5. That gives Pct "12.3%" and
        // Nums "(995124/123075980)", because the +1 drops the space. Text without " (", such as
        // the dash, goes wholly into Pct.
        return paren < 0 ? (text, string.Empty) : (text[..paren], text[(paren + 1)..]);
    }

    /// <summary>Tooltip: current/need and percentage plus the write time.</summary>
    public string ExpTooltip
    {
        get
        {
            if (Summary is not { } s)
                return "Bilinmiyor: canlı karakter özeti yok (eski Worker ya da oturum oyuna girmedi).";
            if (s.ExpToNext is not { } need)
                return $"Seviye {s.Level}: seviye içi EXP {s.Exp.ToString("N0", Tr)}; sonraki seviyeye gereken EXP bilinmiyor (Media.pk2 LevelData okunamadı).";
            return $"Seviye {s.Level} → {s.Level + 1}: {s.ExpText()}" +
                   $"{System.Environment.NewLine}Seviye içi EXP / sonraki seviyeye gereken EXP (toplam birikmiş EXP değil)." +
                   $"{System.Environment.NewLine}Özet: {s.Utc.ToLocalTime():dd.MM HH:mm:ss}";
        }
    }

    /// <summary>
    /// -1 puts unknown EXP below a real 0%.
    /// </summary>
    public double ExpSort => ExpPercent ?? -1;

    /// <summary>
    /// Confirmed reconnect count since this Agent process start, or <see langword="null"/> when
    /// the Worker is too old to send the counter — same honest-dash convention as error
    /// counts: an old Worker's 0 would be indistinguishable from "fine".
    /// </summary>
    public int? Disconnects => DisconnectsKnown ? _session!.Status.Disconnects : null;

    /// <summary>Kopma sayısı oturum görüntüsüyle gelir; görüntü yoksa bilinmez.</summary>
    public bool DisconnectsKnown => _session is not null;
    public string DcText => Disconnects is { } d ? d.ToString(System.Globalization.CultureInfo.InvariantCulture) : "—";
    public bool HasDisconnects => Disconnects is > 0;

    public string DcTooltip
    {
        get
        {
            if (Disconnects is not { } dcs) return "Bilinmiyor: Agent/Worker bu sürümde kopma sayısı göndermiyor.";
            if (dcs == 0) return "Bu Agent çalıştığından beri oyundayken bağlantı kopması yok.";
            var last = _session?.Status.LastDisconnectUtc is { } l
                ? $"{System.Environment.NewLine}Son kopma: {l.ToLocalTime():dd.MM HH:mm:ss}"
                : string.Empty;
            return $"Bu Agent çalıştığından beri oyundayken {dcs} kez bağlantı koptu (kullanıcının durdurması sayılmaz).{last}";
        }
    }

    /// <summary>
    /// -1 puts "—" below a confirmed zero disconnects.
    /// </summary>
    public int DcSort => Disconnects ?? -1;

    /// <summary>
    /// The last parsed in-game event and when it arrived — the row's Last Seen column
    /// ("last movement/skill/attack").
    /// </summary>
    public System.DateTime? LastActivityUtc => _session?.Status.LastActivityUtc;

    /// <summary>Worker son etkinliği bildirdi mi.</summary>
    public bool HasActivity => LastActivityUtc is not null;

    /// <summary>Relative time for the grid; kept apart from the in-game duration column.</summary>
    public string LastActivityAgo => LastActivityUtc is { } last
        ? MainRelativeTime.Ago(last, System.DateTime.UtcNow)
        : "—";

    /// <summary>The event the relative time belongs to — shown after the dash.</summary>
    public string LastActivityNote => HasActivity ? _session?.Status.LastActivityText ?? string.Empty : string.Empty;

    public string LastActivityTooltip => LastActivityUtc is { } at
        ? $"{at.ToLocalTime():dd.MM.yyyy HH:mm:ss}" +
          (LastActivityNote.Length > 0 ? " — " + LastActivityNote : string.Empty)
        : "Bilinmiyor: Agent/Worker bu sürümde son etkinliği göndermiyor.";

    /// <summary>
    /// Unknown activity sorts as tick 0, older than any real timestamp.
    /// </summary>
    public long LastActivitySort => LastActivityUtc?.Ticks ?? 0;

    /// <summary>
    /// Change is judged by reference identity plus the connected flag. `_shownConnected` only moves
    /// inside `RememberShown`, so after a call with `notify: false` every later call still reports
    /// a connectivity change until a full `Refresh` runs.
    /// </summary>
    internal bool Apply(SessionView? session, ComputerState? computer, bool notify = true)
    {
        // The manager hands over a new object whenever a snapshot changes, so
        // reference comparison is enough; a lost or regained connection counts too.
        var changed = !ReferenceEquals(session, _session) || !ReferenceEquals(computer, _computer)
            || computer?.Connected != _shownConnected;

        _session = session;
        _computer = computer;
        // A null computer leaves the last known name in place instead of clearing it. The
        // generated setter raises its own notification even when `notify` is false.
        if (computer is not null) ComputerName = computer.Name;
        if (changed && notify) Refresh();
        return changed;
    }

    /// <summary>
    /// Re-raises only the display values whose RENDERED text changed — a second or
    /// a minute later, or the same "Oyunda" with a new activity line. A calm running
    /// row therefore raises NOTHING: its cells cannot repaint, let alone flicker.
    /// Returns whether the row produced a new rendered cell model.
    /// </summary>
    internal bool RefreshTime()
    {
        // Rendered strings change at least once every minute even for a stalled
        // session, so the cache never hides a needed Stale/Queued transition.
        // A kind change (Oyunda → Güncel değil) still takes the full refresh:
        // the StatusKind tone drives the row color.
        if (StatusKind != _shownKind)
        {
            Refresh();
            return true;
        }
        // Only these four strings are re-checked between full refreshes. A property that depends
        // on the clock but isn't listed here and in `RememberShown` updates only when `Refresh`
        // runs.
        NotifyIfChanged(ref _shownStatusText, StatusText, nameof(StatusText));
        NotifyIfChanged(ref _shownDetail, StatusDetail, nameof(StatusDetail));
        NotifyIfChanged(ref _shownDuration, DurationText, nameof(DurationText));
        NotifyIfChanged(ref _shownActivity, LastActivityAgo, nameof(LastActivityAgo));
        // Returns true only when the kind changed and a full refresh ran. Notifying single strings
        // still returns false.
        return false;
    }

    private void RememberShown()
    {
        _shownKind = StatusKind;
        _shownConnected = _computer?.Connected;
        _shownStatusText = StatusText;
        _shownDetail = StatusDetail;
        _shownDuration = DurationText;
        _shownActivity = LastActivityAgo;
    }

    private void NotifyIfChanged(ref string shown, string current, string property)
    {
        // Ordinal comparison: any change in characters, including case, raises a notification.
        if (string.Equals(shown, current, System.StringComparison.Ordinal)) return;
        shown = current;
        OnPropertyChanged(property);
    }

    /// <summary>
    /// Entries that are null or only whitespace are skipped, and the winner is trimmed. ("", "  ",
    /// " x ") gives "x". If all are blank the result is empty, which makes `HasNick` false.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        return string.Empty;
    }

    /// <summary>
    /// Both values are read directly by many derived properties, so neither may be null.
    /// </summary>
    public AccountRowViewModel(ProfileRecord profile, string computerName)
    {
        Profile = profile;
        ComputerName = computerName;
    }

    public System.Guid Id => Profile.Id;
    public string ProfileName => Profile.Name;
    public string DisplayName => Profile.IsSimulation
        ? $"{Profile.Name} [Simülasyon]"
        : Profile.Name;

    // ---- derived display ---------------------------------------------------
    public string Group => string.IsNullOrWhiteSpace(Profile.Group) ? "(Grupsuz)" : Profile.Group;

    /// <summary>
    /// `??` falls back only on null. An empty server name from the session therefore wins over the
    /// profile's, while `CharacterNick` skips blanks.
    /// </summary>
    public string ServerName => _session?.Status.ServerName ?? Profile.ServerName;
    public string CharacterName => _session?.Status.CharacterName ?? Profile.CharacterName;
    public string ProxyText => Profile.ProxyWithoutPassword.Display;

    // ---- live snapshot -----------------------------------------------------
    public SessionStatus? Status => _session?.Status;
    public SessionState? State => _session?.Status.State;

    /// <summary>Agent/computer heartbeat reached the manager — NOT automatically the interactive desktop.</summary>
    public bool ComputerReachable => _computer?.Connected == true;

    /// <summary>True while login/game automation is intended or running — drives start vs restart and stop intent.</summary>
    public bool IsRunning => _session is { } view
        && view.Status.WorkerRunning
        && !SessionStateText.IsTerminal(view.Status.State);

    /// <summary>True while login or game automation is attempting or holding a character session.</summary>
    public bool IsActive => _session?.Status.State is { } s
        && (SessionStateText.IsConnecting(s) || s is SessionState.InGame or SessionState.Stopping);

    /// <summary>
    /// `UtcNow` is read on every call, so the result can turn true between two reads without any
    /// new snapshot. `RefreshTime` catches this through the kind check.
    /// </summary>
    public bool IsStale => _session?.Status is { State: SessionState.InGame } status
        && status.LastServerDataUtc is { } last
        && System.DateTime.UtcNow - last > StaleAfter;

    /// <summary>Green InGame on a reachable computer without a stale marker.</summary>
    public bool IsInGameVerified => ComputerReachable
        && State == SessionState.InGame
        && !IsStale;

    /// <summary>The active session was started from an older revision of the profile.</summary>
    public bool ProfileChangedSinceStart => IsActive
        && _session!.Status.ProfileRevision is { } running
        && Profile.UpdatedUtc is { } saved
        && running != saved;

    public string StatusText
    {
        get
        {
            // Without a resolved computer a Connected=false answer would be a LIE about the name:
            // the agent-less path asks a loopback endpoint, so not finding an agent there
            // says nothing about the account's actual computer. Report the missing
            // computer assignment instead.
            if (_computer is null) return "Bilgisayar atanmamış";
            if (!_computer.Connected)
                return _session is null
                    ? "Erişilemiyor"
                    : $"Erişilemiyor — son bilinen: {Short(_session.Status)} ({Ago(_session.ReceivedUtc)})";

            // No snapshot cached for this account: the agent reached, but the
            // worker had nothing to report.
            if (_session is null) return "Kapalı";

            var s = _session.Status;

            // A "successfully started" session whose worker died before publishing a real
            // state is a FAILURE, not a live session. Without this the row can show an
            // indefinite in-progress label while WorkerRunning=false.
            if (!s.WorkerRunning && !SessionStateText.IsTerminal(s.State)
                && s.State is not (SessionState.Queued or SessionState.Starting))
                return $"Hata: worker çalışmıyor (son durum {SessionStateText.ToTurkish(s.State)})";

            // whether the agent's last report is old — the manager does not blind-trust a
            // snapshot that says "Oyunda" long after the agent stopped sending reports.
            if (IsStale)
                return $"{SessionStateText.ToTurkish(SessionState.Stale)} (son sunucu verisi {s.LastServerDataUtc!.Value.ToLocalTime():HH:mm:ss})";

            // Warnings are appended after the short state, so the state itself always comes first.
            var text = Short(s);
            if (s.XigncodeChallengeSeen) text += " ⚠ XIGNCODE";
            if (ProfileChangedSinceStart) text += " · profil değişti (yeniden başlatınca uygulanır)";
            return text;
        }
    }

    // Short: grid short text. Full detail, activity and timing are in the tooltip.
    private static string Short(SessionStatus s) => s.State switch
    {
        SessionState.Stopped => string.IsNullOrEmpty(s.LastError)
            ? "Kapalı"
            : $"Kapalı — {Trim(s.LastError)}",
        SessionState.Queued => "Kuyrukta",
        SessionState.WaitingServerQueue =>
            s.QueueInfo is { } q ? $"Sırada — {Trim(q.Replace("Sunucu giriş sırası: ", string.Empty))}" : "Sunucu/Sıra Bekleniyor",
        SessionState.Error => $"Hata — {Trim(s.LastError ?? s.StateDetail ?? string.Empty)}",
        SessionState.WaitingUserAction => $"Kullanıcı İşlemi Bekliyor — {Trim(s.LastError ?? s.StateDetail ?? string.Empty)}",
        SessionState.Reconnecting => $"Yeniden Bağlanıyor{(s.StateDetail is { } d ? " (" + d + ")" : string.Empty)}",
        _ => SessionStateText.ToTurkish(s.State),
    };

    /// <summary>
    /// Text longer than 90 characters becomes 87 characters plus "…", so 88 in all. A 100-character
    /// error shows as 88, and exactly 90 characters are kept as they are.
    /// </summary>
    private static string Trim(string text) => text.Length > 90 ? text[..87] + "…" : text;

    /// <summary>Short text above plus full failure/activity/timing detail for the grid tooltip.</summary>
    public string StatusTooltip
    {
        get
        {
            var s = _session?.Status;
            // Without a session there is no detail to list, so the tooltip repeats the grid text.
            if (s is null) return StatusText;
            var lines = new System.Collections.Generic.List<string> { $"Durum: {SessionStateText.ToTurkish(s.State)}" };
            if (!string.IsNullOrEmpty(s.StateDetail)) lines.Add($"Ayrıntı: {s.StateDetail}");
            if (!string.IsNullOrEmpty(s.LastError)) lines.Add($"Son hata: {s.LastError}");
            if (s.LastServerDataUtc is { } last)
                lines.Add($"Son doğrulanan sunucu verisi: {last.ToLocalTime():dd.MM HH:mm:ss}");
            if (!string.IsNullOrEmpty(s.Evidence)) lines.Add($"Oyunda kanıtı: {s.Evidence}");
            if (s.Timings is { Count: > 0 } timings)
                lines.Add("Giriş süreleri: " + string.Join(", ", System.Linq.Enumerable.Select(timings, x => x.Display)));
            if (ProfileChangedSinceStart)
                lines.Add("Profil oturum başladıktan sonra değişti; çalışan oturum eski ayarlarla sürüyor.");
            if (!string.IsNullOrEmpty(s.BotState)) lines.Add($"Bot: {s.BotState}");
            return string.Join(System.Environment.NewLine, lines);
        }
    }

    /// <summary>
    /// Follows the same priority as `Classify`. An unreachable or unassigned computer wins over any
    /// session state.
    /// </summary>
    public RowTone Tone
    {
        get
        {
            // Unknown first: an unreachable computer says nothing about its sessions.
            if (_computer is null || !_computer.Connected) return RowTone.Unknown;
            if (_session is null) return RowTone.Closed;
            var s = _session.Status;

            // Snapshot exists but the worker is gone — must NOT render green.
            if (!s.WorkerRunning && !SessionStateText.IsTerminal(s.State)
                && s.State is not (SessionState.Queued or SessionState.Starting))
                return RowTone.Bad;

            // Old "successful" snapshot with no fresh report — degraded, yellow.
            if (IsStale) return RowTone.Warning;

            return s.State switch
            {
                SessionState.InGame => RowTone.Good,
                SessionState.Error => RowTone.Bad,
                SessionState.Reconnecting or SessionState.WaitingUserAction => RowTone.Warning,
                SessionState.Queued or SessionState.WaitingServerQueue => RowTone.Queue,
                SessionState.Stopped => RowTone.Closed,
                // Connecting, closing and the remaining states keep the generic Busy tone.
                _ => RowTone.Busy,
            };
        }
    }

    /// <summary>
    /// Verified from server data by the worker's memory reader; "—" before InGame
    /// and on workers predating the v20 protocol.
    /// </summary>
    public string AliveText => _session?.Status is { State: SessionState.InGame, Alive: { } alive } && !IsStale
        ? alive ? "Yaşıyor" : "Ölü"
        : "—";

    /// <summary>
    /// Looks only at whether `Alive` is present, not at the state or staleness that `AliveText`
    /// checks.
    /// </summary>
    public string AliveTooltip => _session?.Status.Alive is not null
        ? "Sunucu verisinden."
        : "Bilinmiyor: bu sürümde motor karakterin yaşam durumunu sunucu verisinden ayrıştırmıyor.";

    /// <summary>Yerel giriş zamanı.</summary>
    public string LastLoginText => _session?.Status.LastLoginUtc is { } t
        ? t.ToLocalTime().ToString("dd.MM HH:mm:ss")
        : "—";

    public string LastVerifiedText => _session?.Status.LastServerDataUtc is { } t
        ? t.ToLocalTime().ToString("HH:mm:ss")
        : "—";

    public string DurationText
    {
        get
        {
            // Both `InGame` and a start time are required. Any other state shows the dash even if
            // `InGameSinceUtc` is set.
            if (_session?.Status is not { State: SessionState.InGame, InGameSinceUtc: { } since })
                return "—";
            var span = System.DateTime.UtcNow - since;
            // Hours are counted from the total and never wrap. 1 h 5 min 3 s gives "1:05:03", 59
            // min 7 s gives "59:07", and 25 h gives "25:00:00".
            return span.TotalHours >= 1
                ? $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}"
                : $"{span.Minutes:00}:{span.Seconds:00}";
        }
    }

    public string LoginTimeText
    {
        get
        {
            // Only the first `NetworkTotal` timing counts. The decimal separator follows the
            // current culture, so 1234 ms shows as "1.23 sn" or "1,23 sn".
            var t = _session?.Status.Timings?.FirstOrDefault(timing => timing.Stage == LoginStage.NetworkTotal);
            return t is null ? "—" : $"{t.DurationMs / 1000.0:0.00} sn";
        }
    }

    /// <summary>
    /// Shows details once either counter moves. RetryCount 0 with SessionNumber 2 gives "0 (oturum
    /// #2)". The first session with no retries shows "0".
    /// </summary>
    public string RetryText => _session?.Status is { } s && (s.RetryCount > 0 || s.SessionNumber > 1)
        ? $"{s.RetryCount} (oturum #{s.SessionNumber})"
        : "0";

    public string LastError => _session?.Status.LastError ?? string.Empty;

    /// <summary>In-game evidence as reported by the worker.</summary>
    public string Evidence => _session?.Status.Evidence ?? string.Empty;

    // ---- update ------------------------------------------------------------
    public void Update(SessionView? session, ComputerState? computer) => Apply(session, computer);

    /// <summary>
    /// Applies a newly saved profile document (edit form or import). <see cref="Profile"/>
    /// is otherwise a one-time snapshot, so without this every derived column
    /// would keep serving the document as it was when the VM was created.
    /// </summary>
    public void SetProfile(ProfileRecord profile)
    {
        // The whole row is re-raised because almost every column reads `Profile` directly.
        Profile = profile;
        Refresh();
    }

    /// <summary>
    /// Tells the grid every derived cell changed. The rendered-values cache is kept
    /// in step, so an immediate <see cref="RefreshTime"/> finds nothing to redo.
    /// </summary>
    public void Refresh()
    {
        // The cache is written first, so it holds exactly the values the grid re-reads after the
        // all-properties notification. A following `RefreshTime` then finds no difference.
        RememberShown();
        // An empty property name tells `INotifyPropertyChanged` listeners that every property may
        // have changed.
        OnPropertyChanged(string.Empty);
    }

    private static string Ago(System.DateTime utc)
    {
        var d = System.DateTime.UtcNow - utc;
        // Every unit is cut down, never rounded. 59 s gives "59 sn önce", 90 s gives "1 dk önce",
        // and 3 h 59 min gives "3 sa önce".
        return d.TotalMinutes < 1 ? $"{(int)d.TotalSeconds} sn önce"
             : d.TotalHours < 1 ? $"{(int)d.TotalMinutes} dk önce" : $"{(int)d.TotalHours} sa önce";
    }
}
