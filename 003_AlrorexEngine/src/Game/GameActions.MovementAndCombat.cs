using System.Buffers.Binary;
using System.Diagnostics;
using Alrorex.GameData;
using Alrorex.Protocol;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

/// <summary>
/// Oyun içi eylemleri paket olarak gönderir. Her komut, eyleme özel bir yanıt eşleştirmesiyle
/// beklenir; yanıt gelmezse ya da reddedilirse <b>başarısız sayılır</b>.
/// </summary>
public sealed partial class GameActions
{
    /// <summary>
    /// Oyun aktarımı kapanıyor (sunucu bağlantıyı düşürdü, ağ hatası, arayüzden kopuş).
    /// O ana kadar verilmiş komutlar <b>anlamlı bir sonuçla biter</b>: bekleyen her kayda kapanış
    /// nedeni not düşülür ve kapanış sonucuyla tamamlanır.
    /// </summary>
    public void Close(string reason)
    {
        // Results are collected under the lock and completed only after it is released, so code
        // resuming from TrySetResult never runs while _gate is held.
        var fail = new List<(TaskCompletionSource<Resolution> done, Resolution res)>();
        lock (_gate)
        {
            // Close is idempotent. A second call returns at once, and only the first reason is
            // noted on the pending entries.
            if (_closed) return;
            _closed = true;
            var nowTs = _time.GetTimestamp();
            foreach (var e in _entries)
            {
                // Only live entries with an unfinished Done get a Closed result.
                // Entries already settled keep the outcome they have.
                if (e.State != EntryState.Live) continue;
                var done = e.Done;
                if (done is null || done.Task.IsCompleted) continue;
                AddNote(e, reason);
                fail.Add((done, new Resolution(
                    ResolutionKind.Closed, e.Id, Ms(e.SentAt, nowTs), null, null, null,
                    e.Ack, e.AckOpcode, e.AmbiguousFinal ? NotesOf(e) : null, e.AmbiguousFinal)));
            }

            // All matching state is dropped here, so replies arriving after the close find no
            // entry to match.
            _entries.Clear();
            _settled.Clear();
            _own.Clear();
            _pendingNotes.Clear();
        }

        // TrySetResult leaves an entry alone if it was completed elsewhere between unlocking and
        // this loop.
        foreach (var (done, res) in fail) done.TrySetResult(res);
    }

    private static ReplyRule AckRule() =>
        new(0xB074, static r => AttackAckMatch(r), true);

    /// <summary>
    /// 0xB074: [1] the server took the request and the action starts; [2] with an error code refuses it.
    /// [2][0] (the action ended) carries no request identity and answers nothing.
    /// </summary>
    private static ReplyMatch? AttackAckMatch(Packet r)
    {
        var status = r.ReadByte();
        if (status == 1) return ReplyMatch.Acked();
        return status == 2 && r.Remaining >= 2 ? ReplyMatch.Rejected(1, r.ReadUShort()) : null;
    }

    /// <summary>
    /// Reads a u16 when two or more bytes remain, a single byte when one remains, and otherwise
    /// null.
    /// </summary>
    private static int? Code(Packet r) => r.Remaining >= 2 ? r.ReadUShort() : r.Remaining == 1 ? r.ReadByte() : null;

    /// <summary>Bir eylemin izi — ledger kaydına ve arayüz paketine damgalanır.</summary>
    private static ActionTraceInfo TraceOf(ushort request, Resolution r, AttackRequestInfo? attack = null)
    {
        // TimedOut stays as the correlation for closed or expired requests that had no certain ack
        // and no ambiguity.
        var correlation = ActionCorrelation.NoResponse;
        ushort? response = null;
        int? error = null;
        string note;
        // NotSent returns early, so its trace carries no request opcode and no ledger id.
        if (r.Kind == ResolutionKind.NotSent)
            return new ActionTraceInfo
            {
                Correlation = ActionCorrelation.NotSent,
                CorrelationNote = "oyun oturumu kapalı; istek gönderilmedi",
                Attack = attack,
            };

        if (r.Kind == ResolutionKind.Reply && r.Reply is { } reply)
        {
            response = r.ResponseOpcode;
            if (reply.Certain)
            {
                correlation = reply.Kind == ReplyKind.Reject ? ActionCorrelation.Rejected : ActionCorrelation.Accepted;
                error = reply.Kind == ReplyKind.Reject ? reply.ErrorCode : null;
                note = r.Ambiguity is null ? string.Empty : $"tekil yanıt; öncesinde belirsiz yanıt: {r.Ambiguity}";
            }
            else
            {
                correlation = ActionCorrelation.Unmatched;
                note = reply.Why ?? "yanıt bu isteğe tekil bağlanamadı";
            }
        }
        else if (r.AmbiguousFinal)
        {
            correlation = ActionCorrelation.Unmatched;
            note = $"süresinde tekil yanıt yok; {r.Ambiguity}";
        }
        // İstek sunucuya gitti ve onaylandı, sonuç ise gelmedi.
        else if (r.Ack is { Certain: true })
        {
            correlation = ActionCorrelation.Accepted;
            response = r.AckOpcode;
            note = r.Kind == ResolutionKind.Closed
                ? "sunucu isteği onayladı; sonuç gelmeden oyun oturumu kapandı"
                : "sunucu isteği onayladı; sonuç süresinde gelmedi";
        }
        else if (r.Ambiguity is { } ambiguity)
        {
            correlation = ActionCorrelation.Unmatched;
            note = $"süresinde tekil yanıt yok; {ambiguity}";
        }
        else
        {
            note = r.Kind == ResolutionKind.Closed
                ? "yanıt gelmeden oyun oturumu kapandı"
                : "süresinde yanıt yok";
        }

        return new ActionTraceInfo
        {
            RequestOpcode = request,
            ResponseOpcode = response,
            Correlation = correlation,
            ErrorCode = error,
            CorrelationNote = note,
            Attack = attack,
            LedgerId = r.LedgerId,
        };
    }

    /// <summary>Yanıt-yok nedeninin metni — belirsiz gidiş/gidişsiz ayrımıyla.</summary>
    private static string NoReply(Resolution r, string timeoutText)
    {
        switch (r.Kind)
        {
            case ResolutionKind.Closed: return "Oyun oturumu kapandı, yanıt alınamadı: " + timeoutText;
            case ResolutionKind.NotSent: return "Oyun oturumu kapalı; istek gönderilmedi.";
        }
        // Closed and NotSent are handled first, so their texts win over any ambiguity note.
        if (r.AmbiguousFinal || r.Ambiguity is not null)
            return timeoutText + " — bu isteğe tekil bağlanan yanıt yok (gelen yanıt başka bir isteğe de ait olabilir: ilişkilendirilemedi)";
        return timeoutText;
    }

    /// <summary>Eylemi deftere ve günlüğe yazar. "Bot motoru" kapsamında çağrıldıysa eylem
    /// türüyle bir alt kapsam açılır.</summary>
    private ActionOutcome Done(string kind, string detail, ActionOutcome outcome)
    {
        // The sub-scope is opened only when the current origin is exactly "Bot motoru". It stays
        // active until the method returns, so the origin read below is the nested one.
        using var attributed = ActionScope.Current?.Origin == "Bot motoru"
            ? ActionScope.Push("Bot motoru › " + kind)
            : null;
        var ledgerId = _world.RecordAction(kind, detail, outcome.Message, outcome.Success,
            outcome.ResponseMs, outcome.Before, outcome.After, outcome.Trace);
        // The trace's ledger id is bound to the new record only when it is positive.
        if (outcome.Trace is { LedgerId: > 0 } o) BindRecord(o.LedgerId, ledgerId);
        var scope = ActionScope.Current;
        var origin = scope?.Origin ?? "kaynak belirtilmedi";
        var command = scope?.CommandId is { } c ? $", komut {c.ToString()[..8]}" : string.Empty;
        var correlation = outcome.Trace is { } tr ? $"; ilişki: {ActionTraceText.Correlation(tr.Correlation)}" : string.Empty;
        _log?.Invoke($"Eylem [{kind}] {detail}: {(outcome.Success ? "BAŞARILI" : "BAŞARISIZ")} — {outcome.Message} ({outcome.ResponseMs} ms)" +
                     (outcome.Before is null ? "" : $"; önce: {outcome.Before}") +
                     (outcome.After is null ? "" : $"; sonra: {outcome.After}") +
                     $"{correlation}; kaynak: {origin}{command}, kayıt #{ledgerId}");
        return outcome;
    }

    /// <summary>İstek sunucuya hiç gitmedi.</summary>
    private static ActionTraceInfo NotSent(AttackRequestInfo? attack = null) =>
        new() { Correlation = ActionCorrelation.NotSent, Attack = attack };

    /// <summary>İstek sunucuya çıktı ama yanıt beklenmiyor.</summary>
    private static ActionTraceInfo SentOnly(ushort request, string why) =>
        new()
        {
            RequestOpcode = request,
            Correlation = ActionCorrelation.Unmatched,
            CorrelationNote = why,
        };

    /// <summary>
    /// Returns null when there is no player. Position is the motion estimate at the current tick,
    /// so a moving character gives an interpolated point.
    /// </summary>
    private (uint UniqueId, GamePosition Pos, int Hp, int Mp, bool Alive)? Me()
    {
        return _world.Read(static (p, _) => p is null
            ? ((uint, GamePosition, int, int, bool)?)null
            : (p.UniqueId, p.Motion.CurrentEstimate(Environment.TickCount64), p.Hp, p.Mp, p.State.Alive));
    }

    /// <summary>
    /// Karakteri hedefe yürütür; tek hareket paketi basılır. 3 sn içinde yankı gelmezse
    /// başarısız döner.
    /// </summary>
    public async Task<ActionOutcome> MoveToAsync(float x, float y, CancellationToken ct, float? z = null,
                                                 bool quiet = false)
    {
        var me = Me();
        var detail = $"→ X:{x:0.0} Y:{y:0.0}";
        if (me is null)
            return Done("Yürü", detail,
                new ActionOutcome(false, "Karakter verisi yok (dünyaya giriş doğrulanmadı).", 0)
                { Trace = NotSent() });
        if (!me.Value.Alive)
            return Done("Yürü", detail,
                new ActionOutcome(false, "Karakter ölü; hareket gönderilmedi.", 0)
                { Trace = NotSent() });

        var from = me.Value.Pos;
        // Hedef, karakterle aynı bölgede kabul edilir.
        var target = from.IsDungeon
            ? new GamePosition(from.Region, x * 10f, z ?? from.ZOffset, y * 10f)
            : GamePosition.FromWorld(x, y, z ?? from.ZOffset);
        var dist = from.DistanceTo(target);
        // The distance limit is checked before any packet is built, so an over-long step is
        // recorded as NotSent with no server traffic.
        if (dist > MaxStepDistance)
            return Done("Yürü", detail,
                new ActionOutcome(false,
                    $"Hedef {dist:0} birim uzakta; tek adım sınırı {MaxStepDistance:0}. " +
                    $"Daha yakın bir noktaya tıklayın veya rota kullanın.", 0, from.ToString())
                { Trace = NotSent() });

        var p = new Packet(0x7021);
        p.WriteByte(1);
        p.WriteUShort(target.Region);
        // Zindan dışında ofsetler short, zindanda int olarak yazılır.
        int ex, ez, ey;
        if (!from.IsDungeon)
        {
            // The offset is rounded and then cast to short, and ex/ez/ey keep that cast value. The
            // echo check therefore compares against exactly what was written, even if the cast
            // wrapped.
            ex = (short)Math.Round(target.XOffset);
            ez = (short)Math.Round(target.ZOffset);
            ey = (short)Math.Round(target.YOffset);
            p.WriteShort((short)ex);
            p.WriteShort((short)ez);
            p.WriteShort((short)ey);
        }
        else
        {
            ex = (int)Math.Round(target.XOffset);
            ez = (int)Math.Round(target.ZOffset);
            ey = (int)Math.Round(target.YOffset);
            p.WriteInt(ex); p.WriteInt(ez); p.WriteInt(ey);
        }

        // Yanıt: uid u32, varış var mı u8, [varsa] bölge u16 + koordinatlar (bölgenin üst biti
        // zindanı, yani int koordinatı gösterir).
        var uid = me.Value.UniqueId;
        ushort region = target.Region;
        var rule = new ReplyRule(0xB021, r =>
        {
            // A reply for another unique id returns null, meaning it does not belong to this
            // request.
            if (r.ReadUInt() != uid) return null;
            if (!r.ReadBool())
                return ReplyMatch.Accepted(1, certain: false,
                    why: "hareket yanıtında varış noktası yok (yön hareketi)");
            var replyRegion = r.ReadUShort();
            // The reply's own region high bit decides between short and int coordinates. An exact
            // echo counts as certain with weight 3. A different region or point is still accepted,
            // but only as uncertain with weight 1.
            return replyRegion == region && ((replyRegion & 0x8000) == 0
                    ? r.ReadShort() == ex && r.ReadShort() == ez && r.ReadShort() == ey
                    : r.ReadInt() == ex && r.ReadInt() == ez && r.ReadInt() == ey)
                ? ReplyMatch.Accepted(3, certain: true)
                : ReplyMatch.Accepted(1, certain: false,
                    why: "yankıdaki varış noktası istekteki noktadan farklı (sunucu yolu kısaltmış ya da başka bir hareket olabilir)");
        }, false);
        var res = await TrackAsync(p, "Yürü", detail, TimeSpan.FromSeconds(3), ct, rule).ConfigureAwait(false);
        GamePosition? after = Me()?.Pos;
        var ok = res.Accepted;
        string msg;
        if (ok)
        {
            msg = res.Reply!.Value.Certain
                ? $"Sunucu hareketi kabul etti (0xB021), mesafe {dist:0.0} birim"
                : $"Hareket yanıtı geldi (0xB021) ama {res.Reply!.Value.Why}: ilişkilendirilemedi; mesafe {dist:0.0} birim";
        }
        else msg = NoReply(res, "Sunucu 3 sn içinde hareket yanıtı (0xB021) göndermedi.");
        var outcome = new ActionOutcome(ok, msg, res.Ms, from.ToString(), after?.ToString())
        { Trace = TraceOf(0x7021, res) };
        // quiet suppresses recording only for successes. A failed move is always written to the
        // ledger and log.
        return quiet && ok ? outcome : Done("Yürü", detail, outcome);
    }

    /// <summary>
    /// Karakter hedefe <paramref name="tolerance"/> kadar yaklaşana dek bekler; süre dolarsa
    /// ya da karakter verisi yoksa <c>false</c> döner.
    /// </summary>
    public async Task<bool> WaitArrivalAsync(float x, float y, double tolerance, TimeSpan timeout,
                                             CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed < timeout)
        {
            ct.ThrowIfCancellationRequested();
            var me = _world.Read(static (p, _) => p is null
                ? ((GamePosition, bool)?)null : (p.Motion.CurrentEstimate(Environment.TickCount64), p.Motion.IsMovingAt(Environment.TickCount64)));
            // Losing character data ends the wait at once with false, not at the timeout.
            if (me is null) return false;
            // Planar distance only; Z is ignored.
            var d = Math.Sqrt(Math.Pow(me.Value.Item1.X - x, 2) + Math.Pow(me.Value.Item1.Y - y, 2));
            // Durmamış olsa da hedefe gerçekten ulaşmışsak erken bit.
            if (d <= tolerance && (!me.Value.Item2 || d <= 1.0)) return true;
            await Task.Delay(100, ct).ConfigureAwait(false);
        }
        return false;
    }

    /// <summary>
    /// İksir/eşya kullanır. Yanıt 0xB04C: tür 1 kabul (aynı yer, uzun biçimde ardından eşya
    /// referansı), diğer türler red (kod u16).
    /// </summary>
    public async Task<ActionOutcome> UseItemAsync(byte slot, CancellationToken ct,
        string kind = "Eşya kullan", byte? destination = null, uint? target = null)
    {
        // Referans, isim ve anlık HP/MP tek okumada alınır.
        var info = _world.Read((p, _) => p is { } pl && pl.Inventory.TryGetValue(slot, out var it)
            ? ((RefItem? Ref, int Amount, int Hp, int Mp, uint BadEffects))(it.Ref, it.Amount, pl.Hp, pl.Mp, pl.BadEffects)
            : (null, 0, 0, 0, 0u));
        // An empty slot or unknown reference is recorded as NotSent without sending anything.
        if (info.Ref is null)
            return Done(kind, $"yer {slot}",
                new ActionOutcome(false, $"Yer {slot} boş veya eşya referansı bilinmiyor.", 0) { Trace = NotSent() });
        var item = info.Ref;
        var detail = $"{item.Name} (yer {slot}, miktar {info.Amount}{(destination is { } d ? $", hedef {d}" : string.Empty)}{(target is { } u ? $", birim {u}" : string.Empty)})";
        var p = new Packet(0x704C);
        p.WriteByte(slot);
        p.WriteInt(item.Tid);
        // The destination byte is appended only when one is given.
        if (destination is { } dest)
        {
            p.WriteByte(dest);
        }
        // A unit target (a pet) follows as its unique id.
        if (target is { } unit) p.WriteUInt(unit);

        var tid = item.Tid;
        var rule = new ReplyRule(0xB04C, r =>
        {
            // Any type other than 1 is a rejection. The u16 code is read only if at least two
            // bytes remain.
            if (r.ReadByte() != 1) return ReplyMatch.Rejected(1, r.Remaining >= 2 ? r.ReadUShort() : (int?)null);
            // A different slot means the reply belongs to another use request.
            if (r.ReadByte() != slot) return null;
            // The long form (6 or more bytes left) skips a u16 and must carry the same item
            // reference. The short form is accepted on slot alone.
            if (r.Remaining >= 6) { r.ReadUShort(); if (r.ReadInt() != tid) return null; }
            return ReplyMatch.Accepted(3, certain: true);
        }, false);

        var hpBefore = info.Hp;
        var mpBefore = info.Mp;
        var res = await TrackAsync(p, kind, detail, TimeSpan.FromSeconds(3), ct, rule).ConfigureAwait(false);
        var before = $"HP {hpBefore}, MP {mpBefore}, miktar {info.Amount}, durum {BadEffectNames.Describe(info.BadEffects)}";
        if (!res.Accepted)
        {
            // A rejection without a code is shown as 0x0000.
            var msg = res.Rejected ? $"Sunucu reddetti (0xB04C hata 0x{res.Reply!.Value.ErrorCode.GetValueOrDefault():X4})."
                      : NoReply(res, "Sunucu 3 sn içinde 0xB04C göndermedi.");
            return Done(kind, detail, new ActionOutcome(false, msg, res.Ms, before, null)
            { Trace = TraceOf(0x704C, res) });
        }
        // İksirde HP/MP değişimi kabulden sonra gelebilir; kısa süre beklenir.
        if (item.IsHpPotion || item.IsMpPotion || item.IsVigorPotion)
            await WaitForAsync(() => _world.Read((pl, _) => pl is not null && (pl.Hp != hpBefore || pl.Mp != mpBefore)), TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
        var after = _world.Read((pl, _) => pl is not null
            ? $"HP {pl.Hp}, MP {pl.Mp}, miktar {(pl.Inventory.TryGetValue(slot, out var i) ? i.Amount : 0)}, durum {BadEffectNames.Describe(pl.BadEffects)}" : "?");
        return Done(kind, detail, new ActionOutcome(true, "Sunucu kabul etti (0xB04C)", res.Ms, before, after)
        { Trace = TraceOf(0x704C, res) });
    }

    /// <summary>Koşul her 50 ms'de bir okunur; koşul sağlanınca ya da süre dolunca bekleme biter
    /// (zaman aşımı sonuç değildir).</summary>
    private static async Task WaitForAsync(Func<bool> condition, TimeSpan timeout, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        // The condition is tested before the first delay, so an already-true condition returns
        // immediately. Cancellation surfaces from Task.Delay.
        while (sw.Elapsed < timeout && !condition())
            await Task.Delay(50, ct).ConfigureAwait(false);
    }

    /// <summary>Bir varlığı seçer: 0x7045. Yanıt 0xB045: tür 1 ve uid kabul, diğer türler red.</summary>
    public async Task<ActionOutcome> SelectAsync(uint uid, CancellationToken ct)
    {
        var p = new Packet(0x7045);
        p.WriteUInt(uid);
        var rule = new ReplyRule(0xB045, r =>
        {
            // Any type other than 1 is a rejection. A different uid in an accepted reply is
            // ignored as not ours.
            if (r.ReadByte() != 1) return ReplyMatch.Rejected(1, Code(r));
            if (r.ReadUInt() != uid) return null;
            return ReplyMatch.Accepted(3, certain: true);
        }, false);
        var res = await TrackAsync(p, "Seç", NameOf(uid), TimeSpan.FromSeconds(3), ct, rule).ConfigureAwait(false);
        return Done("Seç", NameOf(uid),
            new ActionOutcome(res.Accepted,
                res.Accepted ? "Sunucu seçimi onayladı (0xB045)" : res.Rejected ? "Seçim reddedildi (0xB045)" : NoReply(res, "0xB045 gelmedi"), res.Ms)
            { Trace = TraceOf(0x7045, res) });
    }

    /// <summary>Varlığı seçimden çıkarır: 0x704B, uid u32. Yanıt 0xB04B: tür 2 red, diğerleri kabul.</summary>
    public async Task<ActionOutcome> DeselectAsync(uint uid, CancellationToken ct)
    {
        var p = new Packet(0x704B);
        p.WriteUInt(uid);
        var rule = new ReplyRule(0xB04B,
            r => r.ReadByte() == 2 ? ReplyMatch.Rejected(1, Code(r)) : ReplyMatch.Accepted(1, certain: true), false);
        var res = await TrackAsync(p, "Seçimi bırak", NameOf(uid), TimeSpan.FromSeconds(3), ct, rule).ConfigureAwait(false);
        return Done("Seçimi bırak", NameOf(uid), new ActionOutcome(res.Accepted,
            res.Accepted ? "Seçim bırakıldı (0xB04B)" : res.Rejected ? "0xB04B hatası" : NoReply(res, "0xB04B gelmedi (yanıtsız)"), res.Ms) { Trace = TraceOf(0x704B, res) });
    }

    private string NameOf(uint uid) => _world.Read(
        (_, ents) => ents.TryGetValue(uid, out var e) ? $"{e.Name} [{uid}]" : uid.ToString());

    // ------------------------------------------------------------------
    // Saldırı, beceri, topla
    // ------------------------------------------------------------------

    /// <summary>
    /// Saldırı: 0x7074 <c>(01 01 01 uid u32)</c>.
    /// </summary>
    public Task<ActionOutcome> AttackAsync(uint target, CancellationToken ct)
    {
        var p = new Packet(0x7074);
        p.WriteByte(1); p.WriteByte(1); p.WriteByte(1); p.WriteUInt(target);
        // A null skill id marks a plain attack.
        return ActionAsync("Saldırı", NameOf(target), p, null, ct, target);
    }

    /// <summary>
    /// Beceri kullanır: 0x7074 <c>(01 04 beceri u32)</c>, ardından hedefliyse <c>01 uid u32</c>,
    /// hedefsizse <c>00</c>.
    /// </summary>
    public Task<ActionOutcome> CastSkillAsync(uint skillId, uint? target = null, CancellationToken ct = default)
    {
        var skill = _world.Refs.Skill(skillId);
        var p = new Packet(0x7074);
        p.WriteByte(1).WriteByte(4).WriteUInt(skillId);
        if (target is { } t) { p.WriteByte(1); p.WriteUInt(t); }
        else p.WriteByte(0);
        // Falls back to the numeric id when the skill reference is unknown.
        return ActionAsync("Beceri", (skill?.Name ?? skillId.ToString()) + " → " + (target is { } tt ? NameOf(tt) : "hedefsiz"), p, skillId, ct, target);
    }

    /// <summary>
    /// Yerdeki eşyayı toplar: 0x7074 <c>(01 02 01 uid u32)</c>. Sunucu onayı 0xB074, toplama
    /// bildirimi 0xB034.
    /// </summary>
    public async Task<ActionOutcome> PickupAsync(uint itemUid, CancellationToken ct)
    {
        var before = _world.Read((pl, _) => pl?.Inventory.Count ?? 0);
        var p = new Packet(0x7074);
        p.WriteByte(1).WriteByte(2).WriteByte(1).WriteUInt(itemUid);

        var name = NameOf(itemUid);
        var refs = _world.Refs;
        // expectGold is null when the ground item is not in view or its reference is not
        // in the tables.
        var expectRef = _world.Read((_, ents) => ents.TryGetValue(itemUid, out var ground) ? ground.RefId : (uint?)null);
        var item = expectRef is { } rid ? refs.Item(rid) : null;
        bool? expectGold = item is null ? null : item.IsGold;
        var echo = new ReplyRule(0xB034, r =>
        {
            // 0xB034: [1][işlem] başarı, [2][u16 kod] ret (GameWorld.OnInventoryOperation ile aynı).
            var kind = r.ReadByte();
            if (kind > 2) return null;
            if (kind == 2)
                return ReplyMatch.Rejected(1, r.Remaining >= 2 ? r.ReadUShort() : (int?)null);
            // Only operation 6 (picked off the ground) answers a pickup.
            if (r.ReadByte() != 6) return null;
            if (r.Remaining >= 9)
            {
                var bytes = Bytes(r);
                // [1][6][yer][u32 kira türü][u32 referans]: the reference follows a rent type 0.
                var areaTid = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(7));
                bool sameArea = false;
                // Referans iki konumdan birinde olabiliyor; tanınırsa isteğin eşyasıyla aynı olmalı.
                if (refs is not null && expectRef is { } want)
                    sameArea = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(3)) == want || areaTid == want;
                // Without a known expected item, the echo is accepted only as uncertain with
                // weight 1.
                if (refs is not null && expectGold is null)
                    return ReplyMatch.Accepted(1, certain: false,
                        why: $"eşya referansı bilinmiyor — sayfa referansı {areaTid}");
                // Only a sameArea echo is certain with weight 3. Otherwise it is weight 1 and
                // uncertain.
                return ReplyMatch.Accepted(sameArea ? 3 : 1, certain: sameArea, why:
                    refs is null
                        ? null
                    : !sameArea
                        ? $"yankıdaki referans ({areaTid}) isteğe ait eşyanınkiyle aynı değil"
                    : null);
            }
            // Shorter echoes (gold: [254][u32 miktar]) stay uncertain.
            return ReplyMatch.Accepted(1, certain: false,
                 why: "yankı çok kısa (kayıt sahiplenme bildirimi olabilir)");
        }, false);
        var ackRule = AckRule();
        // Two rules are tracked together: the 0xB074 ack and the 0xB034 echo, with an 8 s limit.
        var res = await TrackAsync(p, "Topla", name, TimeSpan.FromSeconds(8), ct, ackRule, echo).ConfigureAwait(false);
        // Inventory counts only feed the before/after text. Success comes from the tracked result,
        // not from the count changing.
        var after = _world.Read((pl, _) => pl?.Inventory.Count ?? 0);
        return Done("Topla", name, new ActionOutcome(res.Accepted,
            res.Accepted ? "Eşya envantere geldi (0xB034 tür 6)" : res.Rejected ? "Toplama reddedildi (0xB074 hata)" : NoReply(res, "8 sn içinde envanter değişimi gelmedi"),
            res.Ms, $"envanter {before} eşya", $"envanter {after} eşya") { Trace = TraceOf(0x7074, res) });
    }
}
