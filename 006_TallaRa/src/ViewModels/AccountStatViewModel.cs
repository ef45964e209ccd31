/*
 * Builds the Stat tab for one account row and keeps it current. Inputs snapshots the row's
 * matching live status into a StatInputs record; it adds the recorder's stored summary and problem
 * only when that status has no summary. Refresh turns the snapshot into a tuple key and re-runs
 * the static Compose only when the key changes. The bot runtime and "updated" texts are recomputed
 * on every visible refresh from the injected clock. Compose picks one data source in a fixed order
 * (live, stored, another character, none) and assembles fields, counters, progress and notes.
 * Refreshes that arrive while the tab is hidden only set a pending flag, which SetVisible later
 * consumes.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using TallaRa.Data;
using Alrorex.Shared;
using Alrorex.Shared.Game;
using Alrorex.Shared.Ipc;

namespace TallaRa.ViewModels;

/// <summary>Seçili karakterin oturum ve toplam istatistiklerini gösteren Stat sekmesi. Veri canlı oturum özetinden ya da kayıtlı son özetten gelir.</summary>
public sealed partial class AccountStatViewModel : ObservableObject, IAccountPanelTab
{
    /// <summary>
    /// Used as the tooltip of the SOX counter row and also appended to every composed view's notes.
    /// </summary>
    public const string SoxNote = "SOX eşya: yerden toplanan nadir (SOX) donanım sayısı; Worker 0.4.32'den itibaren sayar. "
        + "Eski Worker'da ya da sayımdan önceki kayıtlı toplamda '—' (uydurulmaz); 'Toplam' sütunu sayımın başladığı sürümden beridir.";

    /// <summary>
    /// Used as the tooltip of all four rate rows; Rate shows a dash until the counters cover at
    /// least 60 seconds.
    /// </summary>
    public const string RateNote = "Hızlar oturum süresi en az 1 dakika olunca hesaplanır (StatsView.PerHour); 'Toplam' sütunu kayıtlı bütün oturumların ortalamasıdır.";

    /// <summary>
    /// Also the fallback tooltip of the spent-gold row when neither session nor total counters
    /// exist to build a breakdown from.
    /// </summary>
    public const string SpentNote = "Harcanan altın = alışveriş + onarım + depo ücreti (Worker'ın altın sayaçları: başarılı işlem yanıtına göre ayrılır; nedeni bilinmeyen değişim dahil değil).";

    /// <summary>Oyun süresi ile bot çalışma süresini ayırır: ilki oyuna girişten bu yana geçen süre, ikincisi Worker'ın bot döngüsünde geçirdiği süredir.</summary>
    public const string RunTimeNote = "Oyun oturumu: Worker'ın dünyaya girişinden bu yana geçen süre. Bot çalışma süresi ayrı satırda gerçek BotStartedUtc alanından gösterilir.";

    public const string BotRunTimeNote = "Bot çalışma süresi yalnız bot döngüsü gerçekten çalışırken Worker'ın bildirdiği başlangıç anından hesaplanır; eski Worker'da '—' gösterilir.";

    /// <summary>
    /// Used as the tooltip of the DC row, whose total column is always a dash.
    /// </summary>
    public const string DisconnectNote = "DC: Agent açıldığından beri bu profilde oyundayken beklenmedik bağlantı kopması (durdurma, çıkış ve bot kuralıyla kesme sayılmaz).";

    private const string Dash = "—";

    /// <summary>
    /// Production path: uses the recorder obtained for the services hub and the real UTC clock.
    /// </summary>
    public AccountStatViewModel(AccountPanelServices services)
        : this(services, CharacterSummaryRecorder.For(services.Hub), null)
    {
    }

    /// <summary>
    /// Starts true so that the first SetVisible(true) always refreshes, even if no refresh was
    /// requested while the tab was hidden.
    /// </summary>
    private bool _pending = true;

    /// <summary>
    /// Lets the caller inject the recorder and clock; a null clock falls back to DateTime.UtcNow.
    /// </summary>
    internal AccountStatViewModel(AccountPanelServices services, CharacterSummaryRecorder recorder, Func<DateTime>? clock)
    {
        Services = services;
        _recorder = recorder;
        _clock = clock ?? (() => DateTime.UtcNow);
        // Composing from empty inputs gives View a non-null None-source value before any Load.
        // This is not counted in Rebuilds.
        _view = Compose(new StatInputs(string.Empty, string.Empty, string.Empty, null, false, false, false, null, null));
    }

    public AccountPanelServices Services { get; }

    public string Header => "Stat";

    /// <summary>
    /// The tab is read-only, so it never reports unsaved changes and Discard has nothing to undo.
    /// </summary>
    public bool IsDirty => false;

    public bool IsShown => _shown;

    internal int Rebuilds { get; private set; }

    internal CharacterSummaryRecorder Recorder => _recorder;

    private readonly CharacterSummaryRecorder _recorder;
    private readonly Func<DateTime> _clock;
    private bool _shown;
    /// <summary>
    /// Last key passed to Compose; null forces the next visible Refresh to rebuild.
    /// </summary>
    private object? _key;

    private StatInputs Inputs()
    {
        var account = Account;
        if (account is null)
        {
            return new StatInputs(string.Empty, string.Empty, string.Empty, null, false, false, false, null, null);
        }

        // A status whose ProfileId differs from the row's Id is dropped, so figures of another
        // profile never leak into this row.
        var status = account.Status is { } current && current.ProfileId == account.Id ? current : null;
        CharacterSummaryRecord? stored = null;
        string? problem = null;
        // The recorder is consulted only when no live summary exists. With a live summary present,
        // Stored stays null even if that summary later fails the character match.
        if (status?.Summary is null)
        {
            stored = _recorder.Latest(account.Id);
            problem = _recorder.ProblemFor(account.Id);
        }

        // InGameVerified needs a status as well as the row flag, and ReportedDisconnects is null
        // without a status. This lets Compose tell "no session" from "zero disconnects".
        return new StatInputs(
            account.ProfileName,
            account.Profile.CharacterName,
            account.Profile.ServerName,
            status,
            account.ComputerReachable,
            status is not null && account.IsInGameVerified,
            account.IsStale,
            stored,
            problem)
        {
            ReportedDisconnects = status is not null ? account.Disconnects : null,
        };
    }

    private static object KeyOf(StatInputs i)
    {
        // A value tuple compared by Equals element by element. It lists each input Compose reads,
        // so an unchanged tuple means an unchanged view. The trailing Status-is-null flag
        // separates a missing status from one whose listed members are all null.
        return (i.ProfileName, i.ProfileCharacter, i.ProfileServer, i.Status?.Summary, i.Status?.State, i.ReportedDisconnects, i.Status?.LastDisconnectUtc,
            i.Status?.LastActivityUtc, i.Status?.LastActivityText, i.Reachable, i.InGameVerified, i.Stale, i.Stored?.Summary, i.Stored?.Disconnects,
            i.Stored?.LastDisconnectUtc, i.StoredProblem, i.Status is null);
    }

    /// <summary>
    /// Pure function of its inputs, so it is public and callable without an instance.
    /// </summary>
    public static StatView Compose(StatInputs i)
    {
        var s = i.Status;
        CharacterSummary? c = null;
        StatSourceKind source;
        string summary;
        var notes = new List<string>();
        var liveSummary = s?.Summary;
        // A verified in-game summary is taken even if it names a different character. An
        // unverified one must pass MatchesCharacter on both name and server.
        if (liveSummary is not null && (i.InGameVerified || MatchesCharacter(i, liveSummary)))
        {
            c = liveSummary;
            // Only verified data counts as Live. Otherwise the reason text checks reachability
            // first, then staleness, and only then quotes the session state.
            if (i.InGameVerified)
            {
                source = StatSourceKind.Live;
                summary = "Canlı · gerçek oyun motoru (Worker özeti, Agent üzerinden)";
            }
            else
            {
                source = StatSourceKind.LastKnown;
                summary = !i.Reachable
                    ? "Son bilinen · Worker özeti — Agent'a şu an erişilemiyor"
                    : i.Stale
                        ? "Son bilinen · Worker özeti — oturum bilgisi güncel değil"
                        : "Son bilinen · Worker'ın son özeti — karakter şu an oyunda değil (" + SessionStateText.ToTurkish(s!.State) + ")";
            }

            // This mismatch can only arise on the verified path, because unverified summaries
            // already passed the name check. Example: profile "Ali" and in-game "Veli" give a Live
            // view plus this note.
            if (c.Name.Length > 0 && i.ProfileCharacter.Length > 0 && !SameName(c.Name, i.ProfileCharacter))
            {
                notes.Add($"Oyundaki karakter '{c.Name}', profilde yazan '{i.ProfileCharacter}'.");
            }
        }
        else if (i.Stored is { } s2 && MatchesCharacter(i, s2.Summary))
        {
            // A stored record is shown only if it matches the profile's character; otherwise
            // control falls to the other-character branch.
            c = s2.Summary;
            source = StatSourceKind.Stored;
            summary = "Kayıtlı istatistik · son bilinen özet (Manager kaydı)";
            // A session reporting InGame without a summary means stored values stand in for live
            // ones, so the user is told why.
            if (s is not null && s.State == SessionState.InGame)
            {
                notes.Add("Bu oturumun Worker'ı özet göndermiyor (eski Worker sürümü olabilir): kayıtlı son değerler gösteriliyor.");
            }
        }
        else
        {
            // The live summary is preferred over the stored one when naming which other character
            // the data belongs to.
            var other = s?.Summary ?? i.Stored?.Summary;
            if (other is not null)
            {
                source = StatSourceKind.OtherCharacter;
                summary = "Veri yok · son özet seçili karakterle eşleşmiyor";
                notes.Add($"Son özet '{other.Name}' karakterine ait ({other.Server}). Seçili karakter '{i.ProfileCharacter}' ({i.ProfileServer}).");
            }
            else
            {
                source = StatSourceKind.None;
                summary = "Veri yok · bu karakter için canlı ya da kayıtlı özet yok";
                if (s is not null && s.State == SessionState.InGame)
                {
                    notes.Add("Karakter oyunda ama Worker bu oturumda özet göndermedi (eski Worker sürümü olabilir).");
                }
            }
        }

        // The recorder's problem text is shown only when no summary was chosen, so it never
        // contradicts displayed figures.
        if (i.StoredProblem is not null && c is null)
        {
            notes.Add("Kayıtlı özet: " + i.StoredProblem + ".");
        }

        // Stored disconnect figures are used only when there is no status at all. Example: a
        // status without a summary plus a matching stored record gives source Stored, yet dc comes
        // from ReportedDisconnects.
        var fromStored = s is null && source == StatSourceKind.Stored;
        var dc = fromStored ? i.Stored?.Disconnects : i.ReportedDisconnects;
        var lastDc = fromStored ? i.Stored?.LastDisconnectUtc : s?.LastDisconnectUtc;

        // Activity is hidden for another character's data, and when the timestamp is missing or
        // default.
        var activity = source == StatSourceKind.OtherCharacter || s?.LastActivityUtc is not { } lastActivity || lastActivity == default
            ? new StatField("Son etkinlik", Dash)
            : new StatField("Son etkinlik", lastActivity.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", Tr), s!.LastActivityText ?? string.Empty);

        // Title falls back from the summary name, to the profile's character name, to the profile
        // name.
        var characterName = c?.Name is { Length: > 0 } knownName ? knownName : (i.ProfileCharacter.Length > 0 ? i.ProfileCharacter : i.ProfileName);
        var server = c?.Server is { Length: > 0 } knownServer ? knownServer : i.ProfileServer;
        // With no profile name the subtitle is empty, even if a server is known.
        var title = i.ProfileName.Length == 0 ? string.Empty : "Profil: " + i.ProfileName + (server.Length > 0 ? " · Sunucu: " + server : string.Empty);

        // The six fixed explanations always follow any source-specific notes, in this order.
        notes.Add(SpentNote);
        notes.Add(RateNote);
        notes.Add(SoxNote);
        notes.Add(RunTimeNote);
        notes.Add(BotRunTimeNote);
        notes.Add(DisconnectNote);
        // DataUtc becomes null for a default timestamp, which UpdatedLine renders as a dash.
        return new StatView(
            Kind: source,
            Title: characterName,
            Subtitle: title,
            SourceText: summary,
            UpdatedPrefix: source == StatSourceKind.Live ? "Güncellendi" : "Son güncelleme",
            DataUtc: c?.Utc is { } utc && utc != default ? utc : null,
            Fields: Fields(c).Append(activity).ToArray(),
            Counters: Counters(c, dc, lastDc),
            ExpProgress: Progress(c),
            Notes: notes);
    }

    /// <summary>
    /// Accepts null, which detaches from the old row and leaves Inputs returning empty values.
    /// </summary>
    public void Load(AccountRowViewModel account)
    {
        var old = Account;
        if (old is not null)
        {
            // Unsubscribing stops a previously loaded row from refreshing this tab after it is
            // replaced.
            old.PropertyChanged -= OnRowChanged;
        }

        Account = account;
        if (account is not null)
        {
            account.PropertyChanged += OnRowChanged;
        }

        // Clearing the key forces a rebuild even when the new row yields a key equal to the old
        // one.
        _key = null;
        Refresh();
    }

    public void Discard()
    {
    }

    public void SetVisible(bool visible)
    {
        _shown = visible;
        // Showing the tab refreshes only if a change was deferred while it was hidden; hiding only
        // records the flag.
        if (visible && _pending)
        {
            Refresh();
        }
    }

    /// <summary>
    /// Every property change on the row triggers Refresh; the key check then skips Compose when
    /// nothing it reads has changed.
    /// </summary>
    private void OnRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        Refresh();
    }

    public void Refresh()
    {
        // While hidden, work is deferred: the pending flag makes the next SetVisible(true) catch
        // up.
        if (!_shown)
        {
            _pending = true;
            return;
        }

        _pending = false;

        var input = Inputs();
        var key = KeyOf(input);
        // Rebuilds counts only these key-driven Compose calls.
        if (!Equals(key, _key))
        {
            _key = key;
            View = Compose(input);
            Rebuilds++;
        }

        // These texts depend on the current time rather than the key, so they are recomputed on
        // every visible refresh.
        var now = _clock();
        BotRuntimeText = BotRuntime(input, now);
        UpdatedText = UpdatedLine(View, now);
    }

    /// <summary>
    /// The toolkit generates public properties from these fields that raise PropertyChanged when
    /// set.
    /// </summary>
    [ObservableProperty]
    private AccountRowViewModel? _account;

    [ObservableProperty]
    private StatView _view;

    [ObservableProperty]
    private string _updatedText = "Son güncelleme: —";

    [ObservableProperty]
    private string _botRuntimeText = "—";

    /// <summary>
    /// Shared Turkish culture for number and date formatting across the tab.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Bir tamsayıyı Türkçe binlik ayraçla ('N0', tr-TR) yazar.</summary>
    private static string N(long value)
    {
        return value.ToString("N0", Tr);
    }

    private static IReadOnlyList<StatField> Fields(CharacterSummary? c)
    {
        // Eleven dash fields with the same labels and order as the filled list, so the layout does
        // not shift when data arrives.
        if (c is null)
        {
            return new[]
            {
                new StatField("Sunucu", Dash), new StatField("Guild", Dash), new StatField("Seviye", Dash), new StatField("HP", Dash), new StatField("MP", Dash),
                new StatField("STR / INT", Dash), new StatField("EXP", Dash), new StatField("Sonraki seviye", Dash), new StatField("SP", Dash),
                new StatField("Altın", Dash), new StatField("Durum", Dash),
            };
        }

        // Only the first space-separated token of this text is shown in the next-level field; a
        // dash is kept as is.
        var expDetail = c.ExpText();
        string attrs;
        var attributesKnown = c.AttributesKnown;
        // ?? binds tighter than ?:, so an explicit AttributesKnown value decides, and only null
        // falls back to "either value positive". Example: AttributesKnown false with Str 20 shows
        // a dash.
        attrs = attributesKnown ?? (c.Str > 0 || c.Int > 0) ? $"{c.Str} / {c.Int}" : Dash;
        return new[]
        {
            new StatField("Sunucu", c.Server.Length > 0 ? c.Server : Dash),
            new StatField("Guild", c.Guild is { Length: > 0 } guild ? guild : Dash,
                "Worker özetindeki guild adı. Boşsa bilinmiyor (guild verisi gelmedi ya da guild yok; yokluk kanıtlanmadığı için 'yok' yazılmaz)."),
            new StatField("Seviye", c.Level <= 0 ? Dash : c.Level.ToString(CultureInfo.InvariantCulture)),
            new StatField("HP", N(c.Hp) + " / " + (c.MaxHp is { } maxHp ? N(maxHp) : "?"), "Anlık / azami HP (azami 0x303D gelmeden '?')."),
            new StatField("MP", N(c.Mp) + " / " + (c.MaxMp is { } maxMp ? N(maxMp) : "?"), "Anlık / azami MP (azami 0x303D gelmeden '?')."),
            new StatField("STR / INT", attrs + (c.StatPoints > 0 ? $" · boş puan {c.StatPoints}" : string.Empty)),
            new StatField("EXP", N(c.Exp) + " / " + (c.ExpToNext is { } expToNext ? N(expToNext) : "?"),
                "Seviye içindeki EXP / bu seviyeden sonrakine gereken EXP (Media.pk2 LevelData). Toplam birikmiş EXP değildir."),
            new StatField("Sonraki seviye", expDetail == Dash ? Dash : expDetail.Split(' ')[0],
                "Seviye içi EXP / gereken EXP; iki basamakta aşağı kesilir (seviye dolmadan %100,00 görünmez)."),
            new StatField("SP", N(c.SkillPoints)),
            new StatField("Altın", c.Gold.ToString("N0", Tr)),
            new StatField("Durum", c.Alive ? "Yaşıyor" : "Ölü"),
        };
    }

    /// <summary>Seviye yüzdesini iki basamakta aşağı keser.</summary>
    private static double? Progress(CharacterSummary? c)
    {
        if (c?.ExpPercent is not double v)
        {
            return null;
        }

        // Floors to two decimals; the 1e-7 absorbs binary error. Example: 12.34 may multiply to
        // 1233.9999…, which floors to 1234 with the epsilon and 1233 without. 99.999 gives 99.99,
        // so 100 appears only for a full level.
        return Math.Floor(v * 100d + 1e-7) / 100d;
    }

    /// <summary>Sayaç tablosu: bu oturum ve toplam sütunları.</summary>
    private static IReadOnlyList<StatCounterRow> Counters(CharacterSummary? c, int? dc, DateTime? lastDc)
    {
        var session = c?.Session;
        var total = c?.Total;
        // The last disconnect time is appended only when both a count and a time exist.
        var dcCell = dc is { } d
            ? N(d) + (lastDc is { } last ? $" (son {last.ToLocalTime():dd.MM HH:mm})" : string.Empty)
            : Dash;

        // A missing counter set yields an empty string, which the tooltip join filters out.
        string breakdown(string name, StatsCounters? x) => x is null
            ? string.Empty
            : $"{name}: alışveriş {N(x.GoldShop)} + onarım {N(x.GoldRepair)} + depo ücreti {N(x.GoldStorage)}";

        static string Count(StatsCounters? x, Func<StatsCounters, long> value) => x is null ? Dash : N(value(x));

        // per scales the hourly rate: 60 gives per minute and 1 gives per hour. Under 60 seconds
        // of counted time the cell is a dash.
        static string Rate(StatsCounters? x, Func<StatsCounters, long> value, double per) => x is null || x.Seconds < 60d
            ? Dash
            : (StatsView.PerHour(value(x), x.Seconds) / per).ToString("N0", Tr);

        static long SpentGold(StatsCounters x) => x.GoldShop + x.GoldRepair + x.GoldStorage;

        // Lists session and total breakdowns on separate lines; it is empty when both sets are
        // null.
        var tooltip = string.Join(Environment.NewLine, new[] { breakdown("Bu oturum", session), breakdown("Toplam", total) }.Where(x => x.Length > 0));

        return new[]
        {
            new StatCounterRow("Öldürme", Count(session, x => x.Kills), Count(total, x => x.Kills),
                "Bu oturumda saldırdığımız ve ölen canavar (0xB070 → 0x30BF)."),
            new StatCounterRow("Ölüm", Count(session, x => x.Deaths), Count(total, x => x.Deaths)),
            new StatCounterRow("DC (kopma)", dcCell, Dash, DisconnectNote),
            new StatCounterRow("Toplanan eşya", Count(session, x => x.ItemsPicked), Count(total, x => x.ItemsPicked)),
            new StatCounterRow("SOX eşya", session?.SoxPicked is { } sox ? N(sox) : Dash, total?.SoxPicked is { } all ? N(all) : Dash, SoxNote),
            new StatCounterRow("EXP / dakika", Rate(session, x => x.ExpGained, 60), Rate(total, x => x.ExpGained, 60), RateNote),
            new StatCounterRow("EXP / saat", Rate(session, x => x.ExpGained, 1), Rate(total, x => x.ExpGained, 1), RateNote),
            new StatCounterRow("SP / dakika", Rate(session, x => x.SpGained, 60), Rate(total, x => x.SpGained, 60), RateNote),
            new StatCounterRow("SP / saat", Rate(session, x => x.SpGained, 1), Rate(total, x => x.SpGained, 1), RateNote),
            new StatCounterRow(
                "Harcanan altın",
                session is null ? Dash : N(SpentGold(session)),
                total is null ? Dash : N(SpentGold(total)),
                tooltip.Length > 0 ? tooltip : SpentNote),
            new StatCounterRow("Oyun oturumu", session is null ? Dash : Duration(session.Seconds), total is null ? Dash : Duration(total.Seconds), RunTimeNote),
        };
    }

    private static string BotRuntime(StatInputs input, DateTime nowUtc)
    {
        var status = input.Status;
        // Without a trustworthy current status the runtime is unknown, not zero.
        if (status is null || !input.Reachable || input.Stale)
        {
            return Dash;
        }

        // A known-stopped bot is stated explicitly rather than shown as a dash.
        if (!status.BotRunning)
        {
            return "Çalışmıyor";
        }

        // A duration is shown only with verified in-game state, a running worker, and a set start
        // time not after now. Example: start 10:00:00 and now 11:30:15 give 5415 seconds, shown as
        // "1 sa 30 dk".
        return input.InGameVerified && status.WorkerRunning && status.BotStartedUtc is { } botStarted && botStarted != default && botStarted <= nowUtc
            ? Duration((nowUtc - botStarted).TotalSeconds)
            : Dash;
    }

    public static string Duration(double seconds)
    {
        // Negative inputs clamp to zero, so clock skew never yields a negative duration.
        var span = TimeSpan.FromSeconds(Math.Max(0, seconds));
        // Under an hour shows minutes and padded seconds (59.5 s gives "0 dk 59 sn"); from one
        // hour on shows whole hours and minutes.
        return span.TotalHours < 1
            ? string.Create(Tr, $"{span.Minutes} dk {span.Seconds:00} sn")
            : string.Create(Tr, $"{(long)span.TotalHours} sa {span.Minutes:00} dk");
    }

    /// <summary>Alt satır: son verinin zamanı ve üzerinden geçen süre.</summary>
    public static string UpdatedLine(StatView view, DateTime nowUtc)
    {
        // The prefix is kept even without data, so Live and stored views stay distinguishable.
        if (view.DataUtc is not { } when)
        {
            return view.UpdatedPrefix + ": —";
        }

        var local = when.ToLocalTime();
        // The date is omitted when the data falls on the same local day as now.
        var stamp = local.Date == nowUtc.ToLocalTime().Date ? local.ToString("HH:mm:ss", Tr) : local.ToString("dd.MM.yyyy HH:mm:ss", Tr);
        return $"{view.UpdatedPrefix}: {stamp} ({Ago(nowUtc - when)})";
    }

    /// <summary>
    /// Thresholds rise from seconds to days, each value truncated. Example: 90 minutes gives "1 sa
    /// önce", 47 h 59 m still counts in hours, and 50 h gives "2 gün önce".
    /// </summary>
    public static string Ago(TimeSpan elapsed)
    {
        if (elapsed < TimeSpan.FromSeconds(1))
        {
            return "şimdi";
        }

        if (elapsed < TimeSpan.FromMinutes(1))
        {
            return $"{(int)elapsed.TotalSeconds} sn önce";
        }

        if (elapsed < TimeSpan.FromHours(1))
        {
            return $"{(int)elapsed.TotalMinutes} dk önce";
        }

        if (elapsed < TimeSpan.FromHours(48))
        {
            return $"{(int)elapsed.TotalHours} sa önce";
        }

        return $"{(int)elapsed.TotalDays} gün önce";
    }

    /// <summary>
    /// Trims both sides and ignores case, so " ali " matches "ALI".
    /// </summary>
    private static bool SameName(string a, string b)
    {
        return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Name and server must both pass, and an empty value on either side counts as a match.
    /// Example: a profile with no server accepts a summary from any server.
    /// </summary>
    private static bool MatchesCharacter(StatInputs input, CharacterSummary summary)
    {
        return (input.ProfileCharacter.Length == 0 || summary.Name.Length == 0 || SameName(summary.Name, input.ProfileCharacter))
            && (input.ProfileServer.Length == 0 || summary.Server.Length == 0 || SameName(summary.Server, input.ProfileServer));
    }
}
