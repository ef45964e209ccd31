/*
 * Turns the live world snapshot's guild, academy, inventory and character parts into Turkish
 * status lines for a read-only screen. Every method is a text builder that takes nullable inputs
 * and returns a message for each missing-data case instead of failing. Membership and Academy
 * share the InfoGrace window, measured from the character's world-load time against a
 * caller-supplied UTC clock, to tell "still arriving" apart from "never arrived". Header and
 * Notice return an empty string unless the guild is the character's own and has members, so
 * callers can hide those lines.
 */
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>Guild / Academy screen — read-only, and the boundary stated on the screen:
/// invitations are seen, never accepted/declined;
/// storage open/put/take is a city NPC action, not part of this surface.</summary>
internal static class GuildTexts
{
    /// <summary>How long after login guild data may still be in flight.</summary>
    public static readonly TimeSpan InfoGrace = TimeSpan.FromSeconds(15);

    public static string Membership(WorldSnapshot? w, DateTime nowUtc)
    {
        var ch = w?.Character;
        if (ch == null) return "Canlı veri yok: oturum dünyada değil.";
        var g = w.Guild;
        // No guild view at all, while the Worker is current, means the decoder is
        // missing. That is a code gap to say plainly, never dressed up as a server fact.
        if (g == null) return "Guild verisi bu Worker'dan gelmiyor (eski sürüm ya da motor yaması uygulanmadı) — üyelik bilinmiyor; bu bir kod eksikliğidir.";
        // Arm order matters: Own and OwnSnapshotUnavailable are matched before the grace guard, so
        // only other memberships reach the waiting or "probably no guild" text. Example: loaded
        // 12:00:00, now 12:00:10 gives 10s under 15s, so waiting; at 12:00:20 the last arm
        // answers.
        return g.Membership switch
        {
            GuildMembership.Own => g.Members.Count > 0
                ? $"Guild üyesi: {g.Name} · Sv {g.Level} · {g.Members.Count} üye · kaynak {g.Source}"
                : $"Guild üyesi: {g.Name} (kimlik {g.GuildId}) · üye listesi bu oturumda gelmedi · kaynak {g.Source}",
            GuildMembership.OwnSnapshotUnavailable => $"Guild üyesi, ama guild verisi ayrıştırılamadı ({g.InfoBytes} bayt): {g.ParseError} İçerik gösterilmiyor (biçim tutmadı).",
            _ when ch.WorldLoadedUtc is { } loaded && nowUtc - loaded < InfoGrace => "Guild verisi bekleniyor (giriş yeni)…",
            _ => "Bu oturumda guild verisi gelmedi: karakter büyük olasılıkla bir guildde değil (guild üyesi karakterde sunucu her girişte 0x34B3–0x34B4 gönderdi; kayıtlarda 39/39 giriş). Kesin değil: guildsiz karakterin kaydı yok. Bu durum kod eksikliği değildir.",
        };
    }

    public static string Header(GuildView? g)
    {
        if (g == null || g.Membership != GuildMembership.Own || g.Members.Count == 0) return string.Empty;
        // Counts members not marked offline, leaving out the character itself. Example: five
        // members, two offline, self online gives 2.
        var online = g.Members.Count(m => !m.Offline && !m.IsSelf);
        // A null InfoUtc leaves the time slot empty; the send-count suffix appears only from the
        // second arrival on.
        return $"Toplanan SP {g.GatheredSp:N0} · çevrimiçi görünen üye {online} (verinin geldiği an) · liste {g.InfoUtc?.ToLocalTime():HH:mm:ss}" +
               (g.InfoCount > 1 ? $" ({g.InfoCount}. gönderim)" : string.Empty);
    }

    public static string Notice(GuildView? g)
    {
        if (g == null || g.Membership != GuildMembership.Own || g.Members.Count == 0) return string.Empty;
        // Both parts empty still yields a line, because an empty string here would mean "hide the
        // notice".
        if (g.NoticeTitle.Length == 0 && g.Notice.Length == 0) return "Duyuru: yok (boş geldi).";
        // Line breaks become spaces so the notice stays on a single display line.
        return "Duyuru: " + (g.NoticeTitle.Length > 0 ? g.NoticeTitle + " — " : string.Empty) +
               g.Notice.Replace('\n', ' ').Replace('\r', ' ');
    }

    public static string Self(GuildView? g)
    {
        // EntityUtc records whether the character's own guild view arrived; without it nothing
        // else here is shown.
        if (g?.EntityUtc == null) return "Kendi guild görünümünüz (0x30FF) bu oturumda gelmedi.";
        var me = g.Members.FirstOrDefault(m => m.IsSelf);
        // A null or zero union id both read as none; the permissions part needs a member flagged
        // as self, and the unknown-update note appears only when the counter is positive.
        return $"Sizin görünümünüz (0x30FF, {g.EntityUtc.Value.ToLocalTime():HH:mm:ss}): lakap {(string.IsNullOrEmpty(g.Nickname) ? "yok" : g.Nickname)} · " +
               $"guild birliği {(g.UnionId is { } u && u != 0 ? $"kimlik {u}" : "yok")}" +
               (me == null ? string.Empty : " · yetkileriniz: " + me.PermissionText + " · kale yetkisi: " + GuildText.Siege(me.SiegeAuthority)) +
               (g.UnknownUpdates > 0 ? $" · çözülmeyen guild güncellemesi {g.UnknownUpdates} (son: {g.LastUnknownUpdate})" : string.Empty);
    }

    public static string Storage(GuildView? g)
    {
        if (g == null) return "Guild deposu: veri yok.";
        var s = g.Storage;
        // A null Storage means it was not opened this session; otherwise the counts come from the
        // last opening and may be out of date.
        return s == null
            ? "Guild deposu bu oturumda açılmadı (açma/koyma/alma NPC işlemi Şehir akışındadır; bu bölüm istek göndermez)."
            : $"Guild deposu (son açılış): {s.Items.Count}/{s.Capacity} eşya · altın {s.Gold:N0}";
    }

    public static string Invites(IReadOnlyList<SocialInviteView>? invites, bool show, string kind)
    {
        // The show flag is checked first, so a hidden display wins even when data is absent; a
        // null list means no data source, an empty list means none arrived.
        if (!show) return "Gelen " + kind + " davetlerinin gösterimi kapalı.";
        if (invites == null) return "Davet verisi bu Worker'dan gelmiyor (eski sürüm ya da motor yaması uygulanmadı).";
        // Only the count is shown; no invitation is answered from here.
        return invites.Count == 0
            ? "Bu oturumda " + kind + " daveti gelmedi. Gelirse yanıt gönderilmez (kabul/ret biçimi doğrulanmadı)."
            : $"{invites.Count} davet · yanıt: gönderilmedi (kanıt yok); davet süresi dolunca düşer.";
    }

    public static string Academy(WorldSnapshot? w, DateTime nowUtc)
    {
        var ch = w?.Character;
        if (ch == null) return "Canlı veri yok: oturum dünyada değil.";
        var a = w.Academy;
        // InfoCount zero is read with the same grace window before reporting that nothing arrived.
        if (a == null) return "Akademi verisi bu Worker'dan gelmiyor (eski sürüm ya da motor yaması uygulanmadı) — bu bir kod eksikliğidir.";
        // Academy data (0x3C81) uses the same grace window as the guild block
        // before concluding that nothing arrived.
        if (a.InfoCount == 0)
            return ch.WorldLoadedUtc is { } loaded && nowUtc - loaded < InfoGrace
                ? "Akademi verisi bekleniyor (giriş yeni)…"
                : "Bu oturumda akademi bilgi paketi (0x3C81) gelmedi. Akademi üyeliği bilinmiyor (akademisiz karakterin kaydı yok).";
        // Only size, time and arrival count are reported; the content itself is never parsed.
        return $"Akademi bilgisi geldi (0x3C81, {a.InfoBytes} bayt, {a.InfoUtc?.ToLocalTime():HH:mm:ss}; bu oturumda {a.InfoCount} kez). " +
               "Biçimi kaynakta yok: üyeler, rol ve seviye okunamadı — kanıt eksikliği, üyelik yokluğu değil.";
    }

    /// <summary>Graduation is not packet-proven (phBot guide gives asistan 60 / çırak 40):
    /// the level condition is shown as a fact about the character, the request stays off.</summary>
    public static string AcademyLevel(CharacterView? c) =>
        c == null ? string.Empty
            : $"Karakter seviyesi {c.Level}. Mezuniyet seviye koşulları (phBot rehberi: çırak 40, asistan 60) ALROREX'da doğrulanmadı; mezuniyet isteği kapalı.";

    /// <summary>
    /// Ordinal substring match on the item code, so every code containing the marker counts; a null
    /// world gives an empty list.
    /// </summary>
    public static IReadOnlyList<ItemView> TicketItems(WorldSnapshot? w) =>
        w?.Inventory.Where(i => i.Code.Contains("UNION_PARTY_TICKET", StringComparison.Ordinal)).ToList()
        ?? new List<ItemView>();

    public static string Tickets(WorldSnapshot? w)
    {
        if (w?.Character == null) return "Canlı veri yok: oturum dünyada değil.";
        var tickets = TicketItems(w);
        // Totals Amount across stacks, then per display name. Example: stacks of 3 and 2 under one
        // name give "5 adet — name ×5".
        return tickets.Count == 0
            ? "Birlik partisi bileti: çantada yok (Union Party Ticket / Union Party Ticket (GP))."
            : $"Birlik partisi bileti: {tickets.Sum(i => i.Amount)} adet — " +
              string.Join(", ", tickets.GroupBy(i => i.Name).Select(g => $"{g.Key} ×{g.Sum(i => i.Amount)}"));
    }

    /// <summary>
    /// A missing own view means unknown, while id 0 means no union; the two cases stay distinct.
    /// </summary>
    public static string GuildUnion(GuildView? g) =>
        g?.EntityUtc is null ? "Guild birliği (union): bilinmiyor — kendi 0x30FF görünümünüz gelmedi."
        : g.UnionId is { } u and not 0
            ? $"Guild birliği (union): kimlik {u} (0x30FF). Birlik partisinden ayrı bir kavramdır."
            : "Guild birliği (union): yok (0x30FF birlik kimliği 0). Birlik partisinden ayrı bir kavramdır.";
}
