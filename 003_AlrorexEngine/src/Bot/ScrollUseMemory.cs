using Alrorex.GameData;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Bot;

/// <summary>
/// Per listed scroll outcome memory for the item usage manager.
///
/// <para>States follow the evidence tree: <c>Request attempted</c> →
/// <c>Response evaluated</c> → <c>Observed state changed?</c> (buff token + amount) →
/// <c>Confirmed used</c>. We never retry just because a packet left. The memory lives only within
/// this game session, so a restart resets it and candidates re-evaluate.</para>
///
/// <para>Time outside this class is always a caller-supplied UTC instant.</para>
/// </summary>
public sealed class ScrollUseMemory
{
    /// <summary>How long we wait for buff/amount evidence after sending a use request.</summary>
    public static readonly TimeSpan SettleWindow = TimeSpan.FromSeconds(60);

    /// <summary>Cool-off before re-testing a product whose effect we never observed.</summary>
    public static readonly TimeSpan RetryAfterNoEffect = TimeSpan.FromMinutes(5);

    /// <summary>Cool-off when the packet never left the client (connection down etc.).</summary>
    public static readonly TimeSpan RetryAfterNotSent = TimeSpan.FromMinutes(1);

    /// <summary>Maximum number of remembered products; blocked entries are evicted last.</summary>
    public const int Capacity = 64;

    /// <summary>Consecutive observation-only failures before the product is blocked this session.</summary>
    public const int MaxAmbiguous = 2;

    /// <summary>Consecutive server-confirmed refusals before the product is blocked this session.
    /// Refusal texts vary (filter/level/map/race, locale-dependent) and are never interpreted.</summary>
    public const int MaxRejections = 3;

    private sealed class Entry
    {
        /// <summary>
        /// This class replaces View and never edits a stored one, so reference equality identifies
        /// the attempt.
        /// </summary>
        public required ScrollUseView View;
        public HashSet<uint> TokensBefore = new();
        public TimeSpan Interval;
        /// <summary>
        /// A logical sequence from _clock, not a time, used only to order eviction.
        /// </summary>
        public long Touched;
    }

    /// <summary>
    /// _gate guards both _items and _clock.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<uint, Entry> _items = new();
    private long _clock;

    public IReadOnlyList<ScrollUseView> Views()
    {
        lock (_gate)
        {
            // The values are copied into a new list under the lock, so callers can enumerate it
            // while other threads write.
            return _items.Values.Select(e => e.View).OrderBy(v => v.ItemId).ToList();
        }
    }

    public ScrollUseView? Get(uint itemId)
    {
        lock (_gate)
        {
            return _items.TryGetValue(itemId, out var e) ? e.View : null;
        }
    }

    public int Count
    {
        get { lock (_gate) { return _items.Count; } }
    }

    public void Reset()
    {
        lock (_gate)
        {
            _items.Clear();
        }
    }

    /// <summary>The use request left the client: record the before-state for later evaluation.</summary>
    public ScrollUseView Begin(
        ScrollItem item,
        int amountBefore,
        IEnumerable<uint> tokensBefore,
        TimeSpan interval,
        DateTime nowUtc)
    {
        lock (_gate)
        {
            // Counters carry over from the previous attempt of the same item. Only a confirmation
            // or the lost-buff block resets them, so consecutive failures accumulate across Begin
            // calls.
            var prior = _items.TryGetValue(item.ItemId, out var p) ? p.View : null;
            var view = new ScrollUseView(item.ItemId)
            {
                Name = item.Name,
                SkillId = item.SkillId,
                SkillGroup = item.SkillGroup,
                Overlap = item.Overlap,
                State = ScrollUseState.RequestAttempted,
                AttemptUtc = nowUtc,
                AmountBefore = amountBefore,
                Attempts = (prior?.Attempts ?? 0) + 1,
                Ambiguous = prior?.Ambiguous ?? 0,
                Rejections = prior?.Rejections ?? 0,
                Reason = "istek gönderildi",
                Detail = $"Kullanım isteği {nowUtc:HH:mm:ss} UTC; çantada {amountBefore}.",
            };
            // A new Entry replaces the old TokensBefore and gives a fresh view reference, which
            // Settle uses to ignore results for the superseded attempt.
            _items[item.ItemId] = new Entry
            {
                View = view,
                TokensBefore = tokensBefore.ToHashSet(),
                Interval = interval,
                Touched = ++_clock,
            };
            // Trimming runs after the insert so the new entry is counted, and that entry is
            // excluded from eviction.
            Trim(item.ItemId);
            return view;
        }
    }

    /// <summary>Close out the request: correlate the exact response packet against the before-state.</summary>
    public ScrollUseView Complete(uint itemId, ScrollUseResult r, DateTime nowUtc)
    {
        lock (_gate)
        {
            // Reset ran between Begin and Complete. Setting AmountBefore to AmountAfter means no
            // drop is ever seen, so the result cannot come out Confirmed. It is returned but never
            // stored.
            if (!_items.TryGetValue(itemId, out var e))
            {
                // Engine session changed while the packet was in flight; never forge an outcome.
                var gone = Classify(new ScrollUseView(itemId)
                {
                    State = ScrollUseState.RequestAttempted,
                    AttemptUtc = nowUtc,
                    AmountBefore = r.AmountAfter,
                }, r, TimeSpan.Zero, nowUtc) with { Detail = "Bellek kullanım sürerken sıfırlandı (yeni oyun oturumu); sonuç kaydedilmedi." };
                return gone;
            }

            e.View = Classify(e.View, r, e.Interval, nowUtc);
            e.Touched = ++_clock;
            return e.View;
        }
    }

    /// <summary>
    /// Confirm or refute pending settles using observer-verified state (caller supplies
    /// <paramref name="check"/> derived from the current after-evidence; it returns null while evidence is anchored).
    /// </summary>
    public IReadOnlyList<ScrollUseView> Settle(Func<ScrollUseView, IReadOnlySet<uint>, ScrollUseCheck?> check, DateTime nowUtc)
    {
        List<(ScrollUseView View, IReadOnlySet<uint> TokensBefore, TimeSpan Interval)> pending;
        lock (_gate)
        {
            // Snapshot under the lock, then call check outside it, so a slow or re-entrant
            // callback never holds _gate. Rejected entries stay in play only for SettleWindow
            // after the attempt, so a refusal later followed by consumption can still be
            // reclassified.
            pending = _items.Values
                .Where(e => e.View.State is ScrollUseState.RequestAttempted or ScrollUseState.ResponseObserved
                    || (e.View.State == ScrollUseState.Rejected && nowUtc - e.View.AttemptUtc < SettleWindow))
                .Select(e => (e.View, (IReadOnlySet<uint>)e.TokensBefore, e.Interval))
                .ToList();
        }

        var changed = new List<ScrollUseView>();
        foreach (var (view, tokensBefore, interval) in pending)
        {
            var result = check(view, tokensBefore);
            if (result is null) continue; // anchor/glitch — classify nothing

            var next = Resolve(view, result.Value, interval, nowUtc);
            if (next is null) continue; // still within the settle window

            lock (_gate)
            {
                // check ran without the lock, and meanwhile Begin may have replaced this Entry's
                // view or Reset may have removed it. A reference mismatch means the result belongs
                // to an older attempt, so it is dropped.
                if (!_items.TryGetValue(view.ItemId, out var e) || !ReferenceEquals(e.View, view))
                    continue; // a fresh use began in between; do not clobber it

                e.View = next;
                e.Touched = ++_clock;
            }

            changed.Add(next);
        }

        return changed;
    }

    /// <summary>Map a response/evidence pair onto the evidence tree for one use attempt.</summary>
    public static ScrollUseView Classify(ScrollUseView v, ScrollUseResult r, TimeSpan interval, DateTime nowUtc)
    {
        var text = r.ServerText.TrimEnd('.', ' ');
        var reason = r.ErrorCode is { } code ? $"{text} (ham kod 0x{code:X})" : text;
        var detail = $"sunucu: {reason}; buff görüldü: {(r.OwnBuffSeen ? "evet" : "hayır")}; çantada {v.AmountBefore} → {r.AmountAfter}";
        // Only a strictly lower count counts as consumption; an equal or higher count does not.
        var amountDropped = r.AmountAfter < v.AmountBefore;

        // Confirmed use requires compound evidence: a fresh own buff token AND consumption.
        if (r.OwnBuffSeen && amountDropped)
        {
            // If an already-open buff disappeared in the same observation, an unexpected overlap may
            // be involved (or the old buff simply expired). Never report it as confirmed; block it
            // this session instead.
            if (r.LostBuffs.Count > 0)
            {
                // A null RetryAfterUtc with state Ambiguous is the session block, here and in
                // every other blocking result.
                return v with
                {
                    State = ScrollUseState.Ambiguous,
                    RetryAfterUtc = null,
                    Ambiguous = 0,
                    Rejections = 0,
                    Reason = "kullanımdan sonra açık buff kalktı: " + string.Join(", ", r.LostBuffs),
                    Detail = detail + ". Kullanımdan sonra önceden açık buff kalktı (" + string.Join(", ", r.LostBuffs)
                        + "); beklenmeyen çakışma olabilir (süresi dolmuş da olabilir). " +
                        "Bu oyun oturumunda yeniden otomatik kullanılmaz.",
                };
            }

            return v with
            {
                State = ScrollUseState.Confirmed,
                RetryAfterUtc = nowUtc + interval,
                Ambiguous = 0,
                Rejections = 0,
                Reason = "kullanıldı",
                Detail = detail + ". Doğrulandı (sunucu yanıtı + yeni buff jetonu + adet azaldı).",
            };
        }

        // The packet never reached the game: re-evaluate after a short cool-off.
        if (r.Server == ActionCorrelation.NotSent)
        {
            // This is checked after the buff-and-drop branch, so a visible buff plus a drop still
            // counts as used. The Rejections counter is left unchanged here.
            return v with
            {
                State = ScrollUseState.Rejected,
                RetryAfterUtc = nowUtc + RetryAfterNotSent,
                Reason = "istek gönderilmedi",
                Detail = detail + $". Oyuna paket gönderilmedi; {RetryAfterNotSent.TotalMinutes:0} dk sonra yeniden değerlendirilir.",
            };
        }

        // Server refused and we saw no change. One refusal = one failed attempt; three consecutive
        // refusals block the product for this session. The server refusal is recorded as server
        // evidence WITHOUT guessing its cause.
        if (r.Server == ActionCorrelation.Rejected && !r.OwnBuffSeen && !amountDropped)
        {
            // Example: the count going 0 to 1 and then 1 to 2 gives Rejected with a 5-minute
            // retry. The third consecutive refusal reaches MaxRejections and blocks for the
            // session.
            var rejections = v.Rejections + 1;
            if (rejections < MaxRejections)
            {
                return v with
                {
                    State = ScrollUseState.Rejected,
                    RetryAfterUtc = nowUtc + RetryAfterNoEffect,
                    Rejections = rejections,
                    Reason = "sunucu reddetti",
                    Detail = detail + $". Değişim yok; {RetryAfterNoEffect.TotalMinutes:0} dk sonra yeniden denenir " +
                        $"(art arda {rejections}/{MaxRejections}).",
                };
            }

            return v with
            {
                State = ScrollUseState.Ambiguous,
                RetryAfterUtc = null,
                Rejections = rejections,
                Reason = $"sunucu art arda {rejections} kez reddetti",
                Detail = detail + $". Art arda {rejections} ret: bu oyun oturumunda yeniden otomatik " +
                    $"kullanılmaz (ret nedeni sunucu kodundan çıkarılmaz).",
            };
        }

        // Anything else: response seen but no confirming state change yet; settle later.
        var reason2 = r.Server switch
        {
            ActionCorrelation.NoResponse => "yanıt yok",
            ActionCorrelation.Rejected => "ret yanıtı ama değişim görüldü",
            ActionCorrelation.Unmatched => "yanıt ilişkilendirilemedi",
            _ when !r.OwnBuffSeen && amountDropped => "adet azaldı ama buff görülmedi",
            _ when r.OwnBuffSeen => "buff görüldü ama adet azalmadı",
            _ => "kabul edildi ama değişim görülmedi",
        };
        // Timeout, Confirmed and Ambiguous choose their text first; the buff and amount guards
        // apply only to other Server values. Resolve compares the raised Ambiguous count against
        // MaxAmbiguous once the window closes.
        return v with
        {
            State = ScrollUseState.ResponseObserved,
            RetryAfterUtc = null,
            Ambiguous = v.Ambiguous + 1,
            Reason = "yanıt belirsiz: " + reason2,
            Detail = $"{detail}. Sonuç belirsiz: bu ürün en az {RetryAfterNoEffect.TotalMinutes:0} dk " +
                $"denenmeyecek (aynı buff/grup/çakışma grubundakiler de bekler). " +
                $"Buff görünürse kullanılmış sayılır; adet azalıp buff {SettleWindow.TotalSeconds:0} sn içinde " +
                $"görünmezse bu oturumda engellenir; hiçbir değişim olmazsa uygulanmadı sayılır " +
                $"(art arda {MaxAmbiguous} belirsiz yanıtta oturum engeli).",
        };
    }

    /// <summary>Decide a pending settle; null while the evidence window is still open.</summary>
    public static ScrollUseView? Resolve(ScrollUseView v, ScrollUseCheck c, TimeSpan interval, DateTime nowUtc)
    {
        var age = nowUtc - v.AttemptUtc;

        if (c.OwnBuffSeen)
        {
            // The retry counts from the attempt, not from when the buff appeared. Example: attempt
            // at 10:00:00, buff seen at 10:00:40, interval 30 min gives a retry at 10:30:00.
            return v with
            {
                State = ScrollUseState.Confirmed,
                RetryAfterUtc = v.AttemptUtc + interval,
                Ambiguous = 0,
                Rejections = 0,
                Reason = "geç doğrulandı",
                Detail = $"{v.Detail} Sonra: ürünün buff'ı yeni jetonla göründü ({age.TotalSeconds:0} sn sonra); kullanılmış sayıldı.",
            };
        }

        // This is tested before the window check so a refusal followed by consumption is
        // downgraded at once. Past SettleWindow it becomes a session block.
        if (c.Amount < v.AmountBefore)
        {
            // Consumed, but this product's buff is not seen — never Confirmed without it. Keep
            // watching inside the settle window; a refusal followed by consumption becomes undecided.
            if (age < SettleWindow)
            {
                // A refusal followed by a count drop becomes ResponseObserved without raising
                // Ambiguous and keeps its earlier RetryAfterUtc. Any other state just waits out
                // the window.
                return v.State != ScrollUseState.Rejected ? null : v with
                {
                    State = ScrollUseState.ResponseObserved,
                    Reason = "yanıt belirsiz: ret yanıtı ama adet azaldı",
                    Detail = $"{v.Detail} Sonra: çantada {c.Amount}.",
                };
            }

            return v with
            {
                State = ScrollUseState.Ambiguous,
                RetryAfterUtc = null,
                Reason = "tüketildi ama buff görülmedi",
                Detail = $"{v.Detail} Sonra: çantada {v.AmountBefore} → {c.Amount}, {SettleWindow.TotalSeconds:0} sn içinde ürünün buff'ı görülmedi. " +
                    $"Bu oyun oturumunda yeniden otomatik kullanılmaz.",
            };
        }

        // On no change, a Rejected entry never resolves. It keeps the retry time set when refused,
        // and Settle stops picking it once the window closes.
        if (age < SettleWindow || v.State == ScrollUseState.Rejected)
            return null; // keep waiting for delayed evidence inside a settle window

        if (v.Ambiguous >= MaxAmbiguous)
        {
            return v with
            {
                State = ScrollUseState.Ambiguous,
                RetryAfterUtc = null,
                Reason = $"art arda {v.Ambiguous} belirsiz yanıt",
                Detail = $"{v.Detail} Sonra: {SettleWindow.TotalSeconds:0} sn içinde değişim görülmedi; art arda {v.Ambiguous} belirsiz yanıt: " +
                    $"bu oyun oturumunda yeniden otomatik kullanılmaz.",
            };
        }

        // Example: attempt at 10:00:00, nothing seen by 10:01:00, retry at 10:05:00. Begin carries
        // Ambiguous over and only a seen buff resets it. The first unresolved attempt lands here
        // with 1; the second reaches MaxAmbiguous above and is blocked.
        return v with
        {
            State = ScrollUseState.Rejected,
            RetryAfterUtc = v.AttemptUtc + RetryAfterNoEffect,
            Reason = "değişim görülmedi",
            Detail = $"{v.Detail} Sonra: {SettleWindow.TotalSeconds:0} sn içinde buff ya da adet değişimi görülmedi; " +
                $"uygulanmadı sayıldı, {RetryAfterNoEffect.TotalMinutes:0} dk sonra bir kez daha denenebilir (belirsiz {v.Ambiguous}/{MaxAmbiguous}).",
        };
    }

    private void Trim(uint keep)
    {
        // Each Begin adds at most one entry, and the kept key is skipped, so 65 entries leave 64
        // candidates and First always finds one. Eviction drops an item's counters and block, so a
        // later Begin starts it from zero.
        while (_items.Count > Capacity)
        {
            // Never evict the entry that was just written (the response/evidence for the in-flight
            // request may still arrive); blocked outcomes go last, otherwise least recently touched first.
            var victim = _items
                .Where(kv => kv.Key != keep)
                .OrderBy(kv => kv.Value.View.State == ScrollUseState.Ambiguous ? 1 : 0)
                .ThenBy(kv => kv.Value.Touched)
                .First();
            _items.Remove(victim.Key);
        }
    }
}
