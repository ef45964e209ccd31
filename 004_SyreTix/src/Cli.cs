using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Alrorex.Engine.Session;
using Alrorex.Shared;
using Alrorex.Shared.Licensing;
using SyreTix;

/// <summary>
/// SyreTix komut satırı. Agent her oturum için worker kipinde başlatır
/// (<c>--worker --pipe AD --token HEX --session GUID</c>); elle kullanım için profil şablonu,
/// gizli bilgiler ve raporlu tek oturum komutları vardır.
/// </summary>
internal static class Cli
{
    private const string Usage = """
        Kullanım:
          SyreTix template --profile DOSYA        profil şablonu yazar
          SyreTix secrets --profile DOSYA         parolaları DOSYA.secrets.json'a (DPAPI) yazar
          SyreTix run --profile DOSYA [--minutes N] [--ingame-minutes N]
                                                  bir oturum yürütür, JSON raporu yazar
          SyreTix --worker --pipe AD --token HEX --session GUID   (agent başlatır)
        """;

    public static async Task<int> Main(string[] args)
    {
        string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        int? Number(string name) => Option(name) is { } text ? int.Parse(text, CultureInfo.InvariantCulture) : null;

        if (args.Contains("--worker"))
            return await new ManagedWorker(Option("--pipe")!, Option("--token")!, Guid.Parse(Option("--session")!)).RunAsync().ConfigureAwait(false);

        var profilePath = Option("--profile");
        switch (args.FirstOrDefault())
        {
            case "template" when profilePath is not null:
                CliProfile.WriteTemplate(profilePath);
                Console.WriteLine($"Şablon yazıldı: {profilePath}. Düzenleyin, sonra: SyreTix secrets --profile \"{profilePath}\"");
                return 0;
            case "secrets" when profilePath is not null:
                CliProfile.SaveSecrets(profilePath,
                    CliProfile.ReadMasked("Oyun parolası: "),
                    CliProfile.ReadMasked("İkinci parola (yoksa boş): ", allowEmpty: true),
                    CliProfile.ReadMasked("Proxy parolası (yoksa boş): ", allowEmpty: true));
                Console.WriteLine($"Gizli bilgiler yazıldı: {CliProfile.SecretsPath(profilePath)}");
                return 0;
            case "run" when profilePath is not null:
                SessionProfile profile;
                try { profile = CliProfile.Load(profilePath); }
                catch (Exception e) when (e is FileNotFoundException or InvalidDataException)
                {
                    Console.WriteLine(e.Message);
                    return 2;
                }

                return await RunAsync(profile, Number("--minutes"), Number("--ingame-minutes")).ConfigureAwait(false);
            default:
                Console.WriteLine(Usage);
                return 2;
        }
    }

    /// <summary>
    /// Bir oyun oturumu <see cref="ManagedWorker"/> gibi önce cihaz lisansından geçer; süre dolunca,
    /// Ctrl+C ya da lisans bitince durur. Rapor veri kökündeki reports klasörüne yazılır; oturum
    /// hatayla biter ya da oyun içi süre kapısı geçilmezse çıkış kodu 1'dir.
    /// </summary>
    private static async Task<int> RunAsync(SessionProfile profile, int? minutes, int? inGameMinutes)
    {
        var startedUtc = DateTime.UtcNow;
        var tracker = new StatusTracker(profile);
        tracker.LogAdded += e => Console.WriteLine(e.BriefFormat());
        DeviceLicense license;
        try
        {
            var client = LicenseClient.Open();
            license = new DeviceLicense(client, await client.AuthorizeWorkerAsync(CancellationToken.None).ConfigureAwait(false),
                text => tracker.OnLog(LogLevel.Warning, text));
        }
        catch (Exception licenseFailure)
        {
            var refused = new SessionError(ErrorCode.WorkerStartFailed, $"Lisans denetimi başarısız: {licenseFailure.Message}", Permanent: true);
            tracker.OnError(refused);
            tracker.OnState(SessionState.Error, refused.Message);
            return Report(new SessionOutcome(OutcomeKind.StatusFailure, refused, null, DateTime.UtcNow));
        }

        await using (license.ConfigureAwait(false))
        using (var stop = CancellationTokenSource.CreateLinkedTokenSource(license.Expired))
        {
            if (minutes is { } m) stop.CancelAfter(TimeSpan.FromMinutes(m));
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
            var game = new WorkerGameHost(profile, tracker, _ => { });
            try { return Report(await new SessionSupervisor(profile, tracker, gameHost: game).RunAsync(stop.Token).ConfigureAwait(false)); }
            finally { game.Dispose(); }
        }

        int Report(SessionOutcome outcome)
        {
            var report = SessionReport.Build(profile, tracker, outcome, startedUtc, minutes, inGameMinutes);
            var path = Path.Combine(AppPaths.Ensure(AppPaths.Reports), $"oturum-{profile.ProfileName}-{startedUtc:yyyyMMdd-HHmmss}.json");
            File.WriteAllText(path, JsonSerializer.Serialize(report,
                new JsonSerializerOptions { WriteIndented = true, Converters = { new JsonStringEnumConverter() } }));
            Console.WriteLine($"Rapor: {path}");
            return outcome.Kind is OutcomeKind.Stopped or OutcomeKind.Succeeded && report.DurationTestPassed != false ? 0 : 1;
        }
    }
}
