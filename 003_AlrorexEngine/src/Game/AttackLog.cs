using Alrorex.GameData;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

/// <summary>
/// Saldırı kayıt defteri: "kim kime ne vurdu, ne dereceyle, kim öldü" gözlemi.
/// Tamamı <b>gözlemdir</b>. Bu defter hiçbir şey değiştirmez, yalnız olup biteni yazar.
/// Sunucunun rapor ettiği olaylar (<c>SKILLATTACK</c>, <c>ACT_DAMAGE</c>, <c>LIFESTATE</c>) ve
/// gönderilen saldırı istekleri burada toplanır.
///
/// Bağdaştırma sunucu eylem kimliğiyle yapılır. Tek anahtar odur.
/// </summary>
public sealed class AttackLog
{
    /// <summary>
    /// Once a new row pushes the list past this many entries, Add drops the oldest rows together
    /// with their side-table entries.
    /// </summary>
    public const int Capacity = 400;
    /// <summary>
    /// Every public method takes this lock; the private helpers Add, Update and IsRecentTarget
    /// expect the caller to already hold it.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Kept in insertion order, so the oldest rows sit at the front, where Add trims them.
    /// </summary>
    private readonly List<AttackLogView> _entries = [];
    /// <summary>Sunucu eylem kimliği → satırın kimliği (son aynı kimli varsa o).</summary>
    private readonly Dictionary<uint, long> _byServerAction = [];
    /// <summary>Satır kimliği → o satırın etkilediği hedef uid'ler (çok hedefli özetin sayısı).</summary>
    private readonly Dictionary<long, HashSet<uint>> _affected = [];
    /// <summary>Uid → son öldüğü an ve satırı (çift ölüm yinelemesini birleştirme).</summary>
    private readonly Dictionary<uint, (long Id, DateTime At)> _deaths = [];
    /// <summary>Uid → saldırım ya da isteğimle o hedefe en son dokunduğum an.</summary>
    private readonly Dictionary<uint, DateTime> _myTargets = [];
    /// <summary>
    /// Row id counter, incremented before use so the first id is 1; Clear does not reset it, so ids
    /// are not reused after a clear.
    /// </summary>
    private long _seq;
    /// <summary>
    /// A second death of the same uid strictly within this span is merged into the earlier row.
    /// </summary>
    public static readonly TimeSpan DeathMergeWindow = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan OtherPlayerWindow = TimeSpan.FromSeconds(30);

    public const string NoRequestNote = "bu eylem için ayrı istek görülmedi";
    public const string RowGoneNote = "sunucu eylem satırı temizlenmiş/düşmüştü; sonuç bu satıra yazıldı";
    public const string LateStartNote = "istek süresi dolduktan sonra başladı (geç başlangıç)";

    public int Count { get { lock (_lock) return _entries.Count; } }

    /// <summary>
    /// Returns a copy of the rows taken under the lock, so callers can enumerate it while new
    /// events keep arriving.
    /// </summary>
    public IReadOnlyList<AttackLogView> Snapshot()
    { lock (_lock) return _entries.ToList(); }

    /// <summary>
    /// Empties the rows and every side table together, so no mapping points at a removed row; the
    /// id counter keeps counting.
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            _entries.Clear();
            _byServerAction.Clear();
            _affected.Clear();
            _deaths.Clear();
            _myTargets.Clear();
        }
    }

    /// <summary>
    /// Sunucunun başlattığı bir eylem (SKILLATTACK). Benim eylemim ve bana yönelen eylem her zaman
    /// yazılır. Başka bir oyuncunun eylemi yalnız seçili hedefe ya da yakın zamanda dokunduğum
    /// hedefe (<see cref="IsRecentTarget"/>) yönelikse yazılır.
    /// </summary>
    public void OnCast(DateTime utc, uint serverActionId, uint skillId, RefSkill? skill,
        uint executor, string executorName, bool executorIsMe, bool executorIsPlayer,
        uint target, string targetName, bool targetIsMe, uint? selectedTarget)
    {
        AttackLogView view;
        lock (_lock)
        {
            // Only three kinds of cast are kept; anything else returns without writing a row.
            AttackLogKind kind;
            if (executorIsMe)
            {
                kind = AttackLogKind.MyAction;
                // My cast on someone other than me refreshes that target's timestamp, which later
                // lets other players' casts on it through.
                if (target != 0 && !targetIsMe) _myTargets[target] = utc;
            }
            else if (targetIsMe)
            {
                kind = AttackLogKind.Received;
            }
            else if (executorIsPlayer && target != 0 &&
                     (target == selectedTarget || IsRecentTarget(target, utc)))
            {
                kind = AttackLogKind.OtherPlayer;
            }
            else
            {
                return;
            }

            view = new AttackLogView(++_seq, utc, kind)
            {
                Mine = executorIsMe,
                Actor = executorIsMe ? "Ben" : executorName,
                TargetId = target == 0 ? null : target,
                Target = target == 0 ? "hedefsiz" : targetIsMe ? "Ben" : targetName,
                SkillId = skillId,
                Skill = SkillName(skillId, skill),
                SkillIcon = skill?.Icon ?? string.Empty,
                Server = "başlattı",
                Correlation = executorIsMe ? ActionCorrelation.Unmatched : ActionCorrelation.Accepted,
                ServerActionId = serverActionId == 0 ? null : serverActionId,
                Note = executorIsMe ? NoRequestNote : string.Empty,
            };
            Add(view);
            // Id 0 is never mapped, so hits or requests carrying 0 cannot attach to this row.
            if (serverActionId != 0)
            {
                _byServerAction[serverActionId] = view.Id;
                // The affected set is seeded with the cast target so OnHits can count distinct
                // targets.
                if (target != 0) _affected[view.Id] = [target];
            }
        }
    }

    /// <summary>Bu eyleme ait bir vuruş: hasar, vuruş sayısı, kritik/blok/öldürme bayrakları ve
    /// etkilenen hedef eylemin satırına eklenir.</summary>
    public void OnHits(uint serverActionId, uint target, long? damage, int hits, bool critical, bool blocked, bool kill)
    {
        lock (_lock)
        {
            // Hits for a zero or unknown action id are dropped; only casts or requests that
            // registered an id collect hits.
            if (serverActionId == 0 || !_byServerAction.TryGetValue(serverActionId, out var id)) return;
            Update(id, e =>
            {
                // Created here when the row had no target at cast time.
                if (!_affected.TryGetValue(id, out var ids)) ids = _affected[id] = [];
                ids.Add(target);
                return e with
                {
                    Damage = damage is { } d ? (e.Damage ?? 0) + d : e.Damage,
                    Hits = e.Hits + hits,
                    Critical = e.Critical || critical,
                    Blocked = e.Blocked || blocked,
                    Killed = e.Killed || kill,
                    Note = ids.Count > 1 ? $"{ids.Count} hedef" : e.Note,
                };
            });
        }
    }

    /// <summary>Sunucu eylem kimliğinin satırındaki eylemi başlatan: benim mi ve adı.
    /// Satır yoksa null.</summary>
    public (bool Mine, string Name)? ExecutorOf(uint serverActionId)
    {
        lock (_lock)
        {
            // Returns null for id 0, for an unmapped id, or when the mapped row has already been
            // removed.
            if (serverActionId == 0 || !_byServerAction.TryGetValue(serverActionId, out var id)) return null;
            var view = _entries.FirstOrDefault(x => x.Id == id);
            return view is null ? null : (view.Mine, view.Actor);
        }
    }

    /// <summary>
    /// Ölüm (LIFESTATE alive=0). Aynı uid kısa süre içinde yeniden ölürse mevcut satıra kanıt eklenir
    /// ve false döner. Yeni satır açılınca true döner.
    /// </summary>
    public bool OnDeath(DateTime utc, uint uid, string name, bool isMe, string evidence, bool? killerIsMe = null, string? killerName = null)
    {
        lock (_lock)
        {
            // Aynı ölüm kısa sürede iki kez gelebilir: birleştir.
            if (_deaths.TryGetValue(uid, out var prev) && utc - prev.At < DeathMergeWindow &&
                _entries.Any(e => e.Id == prev.Id))
            {
                // Evidence is appended only if the note does not already contain it, so repeated
                // identical reports leave the row unchanged.
                Update(prev.Id, e => e.Note.Contains(evidence, StringComparison.Ordinal)
                    ? e : e with { Note = e.Note + " + " + evidence });
                return false;       // yeni satır değil
            }

            var view = new AttackLogView(++_seq, utc, AttackLogKind.Death)
            {
                Mine = isMe || killerIsMe == true,
                Actor = killerIsMe == true ? "Ben" : killerName ?? string.Empty,
                TargetId = uid,
                Target = isMe ? "Ben (karakterim)" : name,
                Server = "gözlendi",
                Correlation = ActionCorrelation.Accepted,
                Killed = true,
                Note = evidence,
            };
            Add(view);
            // Overwrites the older entry for this uid, so later merges compare against the newest
            // death.
            _deaths[uid] = (view.Id, utc);
            return true;
        }
    }
    /// <summary>
    /// Records an outgoing attack request: it either merges into the row its server cast already
    /// opened, or opens a new MyAction row and maps it by server action id.
    /// </summary>
    public void OnRequest(ActionView action, AttackRequestInfo info, RefSkill? skill, string targetName)
    {
        lock (_lock)
        {
            var request = action.Correlation == ActionCorrelation.NotSent
                ? "gönderilmedi"
                : info.SkillId is not null ? "beceri isteği gönderildi" : "normal saldırı isteği gönderildi";
            // The request target counts as recently touched at the request time, just like the
            // target of my own cast.
            if (info.TargetId is { } touched && touched != 0) _myTargets[touched] = action.Utc;

            // The cast arrived first: fill in the request side of its row and mark it Accepted
            // instead of opening a second row.
            if (info.ServerActionId is { } sid
                && _byServerAction.TryGetValue(sid, out var eid)
                && _entries.Any(e => e.Id == eid))
            {
                Update(eid, e => e with
                {
                    Request = request,
                    Origin = action.Origin,
                    ActionRecordId = action.Id,
                    Correlation = ActionCorrelation.Accepted,
                    Server = "başlattı",
                    Note = e.Note == NoRequestNote ? string.Empty : e.Note,
                });
                return;
            }
            // With no existing row, the server column is derived from how the request was
            // correlated.
            var server = action.Correlation switch
            {
                ActionCorrelation.Rejected => "reddetti",
                ActionCorrelation.NoResponse => "yanıt yok",
                ActionCorrelation.NotSent => "—",
                ActionCorrelation.Accepted => action.Success ? "başlattı" : "kabul etti (başlamadı)",
                _ => "ilişkilendirilemedi",
            };
            // An accepted, successful request that has an id but no row means the row was already
            // gone; without an id, the match itself failed.
            var note = action.Correlation switch
            {
                ActionCorrelation.Accepted when action.Success => info.ServerActionId is null
                    ? "sunucu kabul etti; eylem kimliği eşlenemedi" : RowGoneNote,
                ActionCorrelation.NotSent or ActionCorrelation.Rejected => string.Empty,
                _ => action.CorrelationNote,
            };
            var view = new AttackLogView(++_seq, action.Utc, AttackLogKind.MyAction)
            {
                Mine = true,
                Actor = "Ben",
                TargetId = info.TargetId,
                Target = info.TargetId is null ? "hedefsiz" : targetName,
                SkillId = info.SkillId,
                Skill = info.SkillId is { } skillId ? SkillName(skillId, skill) : "Normal saldırı",
                SkillIcon = skill?.Icon ?? string.Empty,
                Request = request,
                Server = server,
                Correlation = action.Correlation,
                ErrorCode = action.ErrorCode,
                Reason = action.Correlation is ActionCorrelation.NotSent or ActionCorrelation.Rejected
                    ? info.Reason : string.Empty,
                Origin = action.Origin,
                ActionRecordId = action.Id,
                ServerActionId = info.ServerActionId,
                Note = note,
            };
            Add(view);
            // Mapped so that OnHits and OnLateStart find this row by the server action id.
            if (info.ServerActionId is { } serverAction && serverAction != 0)
            {
                _byServerAction[serverAction] = view.Id;
                if (info.TargetId is { } target && target != 0)
                    _affected[view.Id] = [target];
            }
        }
    }

    /// <summary>
    /// Sunucu eylemi, isteğin süresi dolduktan sonra başlattı. İstek satırı ile sunucunun açtığı satır
    /// tek satırda birleştirilir ve istek satırının kimliği korunur.
    /// </summary>
    public void OnLateStart(long actionRecordId, uint serverActionId)
    {
        lock (_lock)
        {
            // Eşleşme eylem kaydının kimliğiyle yapılır, en son "Ben" satırıyla değil. Böylece üst üste
            // gelen geç başlangıçlar da doğru satıra yazılır.
            var requestAt = _entries.FindLastIndex(e => e.ActionRecordId == actionRecordId
                && e.Kind == AttackLogKind.MyAction);
            var existing = _byServerAction.TryGetValue(serverActionId, out var eid)
                ? eid : (long?)null;
            // requestAt is the newest MyAction row for the record id and serverAt the row mapped
            // to the server action id; each is -1 when absent.
            var serverAt = existing is { } sid ? _entries.FindLastIndex(e => e.Id == sid) : -1;
            // Both rows exist and differ: the request row takes over the server row's combat
            // results and keeps its own id, and the server row is removed.
            if (requestAt >= 0 && serverAt >= 0 && requestAt != serverAt)
            {
                var server = _entries[serverAt];
                var requestId = _entries[requestAt].Id;
                _entries[requestAt] = _entries[requestAt] with
                {
                    ServerActionId = serverActionId,
                    Server = "başlattı (geç)",
                    Damage = server.Damage,
                    Hits = server.Hits,
                    Critical = server.Critical,
                    Blocked = server.Blocked,
                    Killed = server.Killed,
                    Note = LateStartNote,
                };
                // Writing at requestAt does not shift any indexes, so serverAt still points at the
                // server row when it is removed.
                _entries.RemoveAt(serverAt);
                _byServerAction[serverActionId] = requestId;
                // Moves the affected set so later target counts in OnHits continue on the
                // surviving row.
                if (_affected.Remove(server.Id, out var ids)) _affected[requestId] = ids;
            }
            else if (requestAt >= 0)
            {
                var requestId = _entries[requestAt].Id;
                _entries[requestAt] = _entries[requestAt] with
                {
                    ServerActionId = serverActionId,
                    Server = "başlattı (geç)",
                    Note = LateStartNote,
                };
                _byServerAction[serverActionId] = requestId;
            }
            else if (serverAt >= 0)
            {
                _entries[serverAt] = _entries[serverAt] with
                {
                    ActionRecordId = actionRecordId,
                    Note = _entries[serverAt].Note == NoRequestNote
                        ? "istek süresi dolduktan sonra başladı (geç başlangıç); istek satırı temizlenmişti"
                        : _entries[serverAt].Note,
                };
            }
        }
    }

    /// <summary>
    /// Logs a bot engine decision as its own row with no server correlation, and returns the row id
    /// to the caller.
    /// </summary>
    public long OnDecision(
        DateTime utc, uint? targetId, string targetName, string decision, string result,
        string rule, string note = "", string? origin = null)
    {
        AttackLogView view;
        lock (_lock)
        {
            view = new AttackLogView(++_seq, utc, AttackLogKind.Decision)
            {
                Mine = true,
                Actor = "Bot motoru",
                TargetId = targetId,
                Target = targetId is null ? "—" : targetName,
                Request = decision,
                Server = result,
                Correlation = ActionCorrelation.None,
                Reason = rule,
                Origin = origin ?? "Bot motoru › Canavar tercihi",
                Note = note,
            };
            Add(view);
        }
        return view.Id;
    }

    /// <summary>
    /// Falls back to "beceri" plus the id when the skill is unknown or its name is empty.
    /// </summary>
    private static string SkillName(uint skillId, RefSkill? skill)
        => skill is { Name.Length: > 0 } ? skill.Name : $"beceri {skillId}";

    /// <summary>
    /// Strictly less than the window: a touch exactly 30 seconds earlier no longer counts.
    /// </summary>
    private bool IsRecentTarget(uint target, DateTime utc)
        => _myTargets.TryGetValue(target, out var at) && utc - at < OtherPlayerWindow;

    /// <summary>
    /// Each call adds one row, so overflow is normally 1: at 401 rows, only the single oldest row
    /// goes.
    /// </summary>
    private void Add(AttackLogView view)
    {
        _entries.Add(view);
        if (_entries.Count <= Capacity) return;
        var overflow = _entries.Count - Capacity;
        var removed = _entries.Take(overflow).Select(e => e.Id).ToHashSet();
        _entries.RemoveRange(0, overflow);
        // Mappings, affected sets and death entries of dropped rows are removed, so no lookup
        // returns a vanished id.
        foreach (var key in _byServerAction.Where(kv => removed.Contains(kv.Value)).Select(kv => kv.Key).ToList())
            _byServerAction.Remove(key);
        foreach (var id in removed) _affected.Remove(id);
        // Touched targets are pruned against wall-clock time at 10 minutes, and only when trimming
        // happens.
        var oldest = DateTime.UtcNow - TimeSpan.FromMinutes(10);
        foreach (var key in _myTargets.Where(kv => kv.Value < oldest).Select(kv => kv.Key).ToList())
            _myTargets.Remove(key);
        foreach (var key in _deaths.Where(kv => removed.Contains(kv.Value.Id)).Select(kv => kv.Key).ToList())
            _deaths.Remove(key);
    }

    /// <summary>
    /// Replaces the newest row with this id. If that row is gone, the change function is not
    /// called, so work inside it, such as OnHits creating an affected set, is skipped too.
    /// </summary>
    private void Update(long id, Func<AttackLogView, AttackLogView> change)
    {
        var i = _entries.FindLastIndex(e => e.Id == id);
        if (i >= 0) _entries[i] = change(_entries[i]);
    }
}
