/*
 * Runs one parsed script line of a town route and reports how the route should go on. ExecuteAsync
 * first rejects town-only commands outside town scope, then rejects route steps, which the town
 * runner handles. It then dispatches by name to waiting, casting a skill, using a return scroll,
 * stopping, disconnecting, switching profile or unsummoning pets. Host-side actions come through
 * optional ScriptHost delegates; where a needed delegate is missing, the line is mostly skipped
 * with Continue. Every result passes through Result, which logs it before returning it.
 */
namespace Alrorex.Engine.Bot.Script;

using System.Globalization;
using Alrorex.Engine.Game;
using Alrorex.GameData;
using Alrorex.Shared;

/// <summary>
/// Flow tells the caller what to do next, and Success is independent of it. A skipped line is
/// Continue with Success false, while a failed return scroll is Failed.
/// </summary>
public sealed record ScriptStepResult(ScriptFlow Flow, bool Success, string Message);

/// <summary>Bir komut satırından sonra rotanın gidişi.</summary>
public enum ScriptFlow { Continue, StopBot, Disconnect, EndScript, Failed }

/// <summary>Kılavuz 'ScriptCommand' satırlarının uygulayıcısı. Rota hareketleri
/// (walk/teleport) bu katmanda yürütülmez.</summary>
public sealed class ScriptCommandExecutor
{
    private readonly GameSession _s;
    private readonly Action<LogLevel, string> _log;
    /// <summary>
    /// When null, every host-dependent command (stop aside) takes its skip path.
    /// </summary>
    private readonly ScriptHost? _host;

    public ScriptCommandExecutor(GameSession session, Action<LogLevel, string> log, ScriptHost? host = null)
    {
        _s = session;
        _log = log;
        _host = host;
    }

    /// <summary>Rota adımı mı: teleport, 4 argümanlı olmayan walk ya da
    /// DoScript dışındaki Do… komutları.</summary>
    public static bool IsRouteCommand(ScriptLine line)
        => line.Name == "teleport"
            || (line.Name == "walk" && line.Args.Count != 4)
            || line.Name.StartsWith("Do", StringComparison.Ordinal) && line.Name != "DoScript";

    public async Task<ScriptStepResult> ExecuteAsync(ScriptLine line, ScriptScope scope, CancellationToken ct)
    {
        // Cancellation is checked before any scope test or command work.
        ct.ThrowIfCancellationRequested();
        ScriptCommandInfo info = line.Info;
        string where = $"{line.Line}. satır ({line.Raw})";
        // The scope test runs before the route-step test, so a town-only command outside town
        // scope always reports the scope message.
        if (info.Scope == ScriptScope.TownOnly && scope != ScriptScope.TownOnly)
            return Result(ScriptFlow.Failed, false, $"{where}: '{line.Name}' yalnız şehir rotasında geçerli (kılavuz); yürüme rotasında yürütülmez.");
        // A walk with exactly four arguments is not a route step, so it passes here and reaches
        // the "walk" case below.
        if (IsRouteCommand(line)) return Result(ScriptFlow.Failed, false, $"{where}: '{line.Name}' rota adımıdır; şehir turu yürütücüsü (TownRunner) işler, komut yürütücüsü değil.");
        switch (line.Name)
        {
            case "DoScript":
                return Result(ScriptFlow.EndScript, true, $"{where}: şehir rotasının sonu (DoScript).");
            case "walk":
                // Only four-argument walks arrive here, and they always fail.
                return Result(ScriptFlow.Failed, false, $"{where}: mağara koordinatı (bölge {line.Arg(0)}) şehir rotasında yürünmez.");
            case "wait":
                // Missing or unparseable text gives 0, and parsed values are clamped to 0..600000
                // ms. For example, "900000" becomes 600000 and "-5" becomes 0.
                int ms = int.TryParse(line.Arg(0), NumberStyles.Integer, CultureInfo.InvariantCulture, out int w) ? Math.Clamp(w, 0, 600_000) : 0;
                // Süre dolana ya da iptal edilene dek bekler.
                await Task.Delay(ms, ct).ConfigureAwait(false);
                return Result(ScriptFlow.Continue, true, $"{where}: {ms} ms beklendi.");
            case "cast":
                return await CastAsync(line, where, ct).ConfigureAwait(false);
            case "use":
                return await UseAsync(line, where, ct).ConfigureAwait(false);
            case "stop":
                // The route ends with StopBot even without a host stop action; only the message
                // differs.
                _host?.StopBot?.Invoke($"komut 'stop' ({where})");
                return Result(ScriptFlow.StopBot, true, _host?.StopBot is null ? $"{where}: 'stop' — rota burada bitti (bu turda bot çalışmıyor ya da durdurma bağlantısı yok)." : $"{where}: 'stop' — rota burada bitti, bot durdurma isteği verildi.");
            case "disconnect":
                // Unlike stop, a missing disconnect action lets the route carry on.
                if (_host?.Disconnect is not { } hostD) return Result(ScriptFlow.Continue, false, $"{where}: 'disconnect' bu turda bağlantı kesme yoluna bağlı değil; satır atlandı.");
                hostD.Invoke($"komut 'disconnect' ({where})");
                return Result(ScriptFlow.Disconnect, true, $"{where}: 'disconnect' — rota burada bitti, bağlantıyı kes isteği verildi.");
            case "profile":
                return Profile(line, where);
            case "terminate":
            case "killhorse":
                // killhorse and terminate share one handler; killhorse is forced to the horse
                // kind.
                return await TerminateAsync(line, where, ct).ConfigureAwait(false);
            default:
                // Unhandled names are skipped, with the text taken from the command's info.
                return Result(ScriptFlow.Continue, false, $"{where}: '{line.Name}' {info.SupportText} — {info.Implementation} Satır atlandı.");
        }
    }

    private ScriptStepResult Result(ScriptFlow flow, bool ok, string message)
    {
        // The log level follows the success flag: Info when true, Warning when false.
        _log(ok ? LogLevel.Info : LogLevel.Warning, "Komut: " + message);
        return new ScriptStepResult(flow, ok, message);
    }

    /// <summary>Öğrenilmiş, pasif olmayan beceriyi adıyla bulup kullanır.</summary>
    private async Task<ScriptStepResult> CastAsync(ScriptLine line, string where, CancellationToken ct)
    {
        string name = line.Arg(0);
        var target = FindSkill(_s.World, name);
        if (target is null) return Result(ScriptFlow.Continue, false, $"{where}: '{name}' adlı öğrenilmiş etkin beceri yok; satır atlandı.");
        // Flow stays Continue whether or not the cast succeeds; only Success carries the outcome.
        ActionOutcome outcome = await _s.Actions.CastSkillAsync(target.Value.Id, null, ct).ConfigureAwait(false);
        return Result(ScriptFlow.Continue, outcome.Success, $"{where}: {target.Value.Name} kullanıldı — {outcome.Message}");
    }

    /// <summary>Saf seçim kuralı: ÖNCE tam ad (ordinal), sonra Türkçe kültüründe
    /// büyük/küçük harf duyarsız tam eşleşme; tam eşleşme yoksa adında aranan
    /// metni içerenler. Çoklu adayda en yüksek seviyedeki seçilir. Boş ad ⇒
    /// eşleşme yok.</summary>
    internal static (uint Id, string Name)? FindSkill(GameWorld world, string wanted)
    {
        if (string.IsNullOrWhiteSpace(wanted)) return null;
        // The skill list is copied inside world.Read. A null player yields an empty list, and only
        // skills whose Ref is set and not passive are kept.
        var skills = world.Read(static (pl, _) => pl is null
            ? new List<(uint Id, string Name, byte Level)>()
            : pl.Skills.Where(s => s.Ref is { IsPassive: false }).Select(s => (s.Id, s.Ref.Name, s.Ref.Level)).ToList());
        // Turkish culture makes case folding follow Turkish rules, so "i" upper-cases to "İ"
        // rather than "I".
        CultureInfo turkish = CultureInfo.GetCultureInfo("tr-TR");
        var exact = skills.Where(s => string.Equals(s.Name, wanted, StringComparison.Ordinal)).ToList();
        // The case-insensitive pass runs only when no ordinal match exists.
        if (exact.Count == 0)
            exact = skills.Where(s => string.Compare(s.Name, wanted, turkish, CompareOptions.IgnoreCase) == 0).ToList();
        // Substring matching is used only when both exact passes found nothing.
        var candidates = exact.Count > 0 ? exact : skills.Where(s => turkish.CompareInfo.IndexOf(s.Name, wanted, CompareOptions.IgnoreCase) >= 0).ToList();
        // The highest Level wins. If "kalkan" matches levels 10 and 20 by substring, the level-20
        // skill is chosen. Ties keep list order, because OrderByDescending is stable.
        return candidates.Count == 0 ? null : candidates.OrderByDescending(s => s.Level).Select(s => ((uint Id, string Name)?)(s.Id, s.Name)).First();
    }

    /// <summary>Yalnız returnscroll desteklenir (kılavuz: use,returnscroll);
    /// başarılı ⇒ konum değişir, rota burada biter.</summary>
    private async Task<ScriptStepResult> UseAsync(ScriptLine line, string where, CancellationToken ct)
    {
        // Any argument other than returnscroll, in any letter case, is skipped.
        if (!string.Equals(line.Arg(0), "returnscroll", StringComparison.OrdinalIgnoreCase))
            return Result(ScriptFlow.Continue, false, $"{where}: 'use,{line.Arg(0)}' — kılavuza göre yalnız 'use,returnscroll' desteklenir; satır atlandı.");
        if (_host?.ReturnScroll is not { } fn) return Result(ScriptFlow.Continue, false, $"{where}: dönüş parşömeni bu turda bağlı değil; satır atlandı.");
        ActionOutcome outcome = await fn(ct).ConfigureAwait(false);
        // Success ends the route with EndScript because the position has changed. Failure is
        // Failed, not Continue.
        return outcome.Success
            ? Result(ScriptFlow.EndScript, true, $"{where}: dönüş parşömeni kullanıldı ({outcome.Message}); konum değişti, rota burada bitti.")
            : Result(ScriptFlow.Failed, false, $"{where}: dönüş parşömeni kullanılamadı ({outcome.Message}).");
    }

    /// <summary>profile,&lt;ad&gt; ('profile String – Starts bot again with the
    /// selected profile'). Boş ad ya da "Default" desteklenmez. Başarı ⇒ rota
    /// burada biter.</summary>
    private ScriptStepResult Profile(ScriptLine line, string where)
    {
        string name = line.Arg(0);
        // An empty name, or "Default" in any case, is skipped without calling the host.
        if (name.Length == 0 || string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase))
            return Result(ScriptFlow.Continue, false, $"{where}: varsayılan profile dönüş için kaynak yok (bu botta 'varsayılan profil' kaydı yok); satır atlandı.");
        if (_host?.SwitchProfile is not { } fn)
            return Result(ScriptFlow.Continue, false, $"{where}: profil değiştirme bu turda bağlı değil (Worker bağlantısı yok); satır atlandı.");
        ActionOutcome profile = fn(name);
        if (!profile.Success) return Result(ScriptFlow.Continue, false, $"{where}: {profile.Message}");
        // EndScript stops this route so it resumes under the switched profile.
        return Result(ScriptFlow.EndScript, true, $"{where}: {profile.Message} Rota burada bitti (yeni profil ayarlarıyla sürer).");
    }

    // terminate,horse (ya da killhorse) atı; türsüz terminate kervan dışındaki
    // tüm petleri geri çağırır. Kervan sonlandırılmaz.
    private async Task<ScriptStepResult> TerminateAsync(ScriptLine line, string where, CancellationToken ct)
    {
        // The argument is lowercased invariantly, so "Horse" matches. killhorse ignores its
        // arguments.
        string kind = line.Name == "killhorse" ? "horse" : line.Arg(0).ToLowerInvariant();
        if (kind == "transport") return Result(ScriptFlow.Continue, false, $"{where}: kervan sonlandırılmaz (ticaret bu botta yok; yük kaybolabilir); satır atlandı.");
        // Only an empty kind or "horse" gets past this point.
        if (kind is not ("" or "horse")) return Result(ScriptFlow.Continue, false, $"{where}: '{line.Arg(0)}' tanınmayan pet türü (kılavuz: horse, transport); satır atlandı.");
        // Dead pets are skipped. The horse kind keeps pets whose T4 is 1; no kind keeps every pet
        // whose T4 is not 2.
        List<CosData> pets = _s.World.Pets().Where(p => !p.Dead && (kind == "horse" ? p.T4 == 1 : p.T4 != 2)).ToList();
        // Having nothing to unsummon counts as success.
        if (pets.Count == 0) return Result(ScriptFlow.Continue, true, $"{where}: sonlandırılacak {(kind == "horse" ? "at" : "pet")} yok.");
        var done = new List<string>();
        bool ok = true;
        // Pets are unsummoned one at a time in list order, and a failure does not stop the rest.
        foreach (CosData pet in pets)
        {
            ActionOutcome o = await _s.Actions.UnsummonPetAsync(pet.UniqueId, ct).ConfigureAwait(false);
            // The result is true only if every unsummon succeeded.
            ok &= o.Success;
            done.Add($"{pet.Name}: {o.Message}");
        }
        // Flow is always Continue; each pet's message is joined with "; ".
        return Result(ScriptFlow.Continue, ok, $"{where}: {string.Join("; ", done)}");
    }
}
