/*
 * Builds display rows and read-only status texts for a bot window: route point rows, training
 * condition rows whose toggle writes back to the condition, a record for sharing an area and
 * route, and union-party texts built from a world snapshot. Every UnionTexts method first checks
 * for a live character; without one it returns an empty list or text, or the NoLive message. Union
 * membership is only reported when the union view has a non-blank source; otherwise it is shown as
 * unknown, never as absent. Name status lookups compare names case-insensitively against party
 * members and visible entities of kind "Player".
 */
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using Alrorex.Shared.Ipc;

namespace TallaRa.ViewModels;

public sealed record RoutePointRow(int Index, RoutePoint Point, string Zone)
{
    /// <summary>
    /// Shows a one-based number, so Index 0 displays as "1"; invariant culture keeps the digits the
    /// same in every locale.
    /// </summary>
    public string No => (Index + 1).ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// A wait point shows only its wait, WaitMs / 1000.0 with at most one decimal: 1500 gives "1.5"
    /// and 2000 gives "2". Any other point shows invariant coordinates with one decimal, a dungeon
    /// marker, and an arrival wait only when WaitMs is above zero.
    /// </summary>
    public string Text => Point.Kind == RoutePointKind.Wait
        ? $"bekle {Point.WaitMs / 1000.0:0.#} sn"
        : FormattableString.Invariant($"X:{Point.X:0.0} Y:{Point.Y:0.0}{(Point.IsDungeon ? " (zindan)" : string.Empty)}{(Point.WaitMs > 0 ? $" · varınca {Point.WaitMs / 1000.0:0.#} sn" : string.Empty)}");
    /// <summary>
    /// Wait points have no source, so a dash is shown instead.
    /// </summary>
    public string SourceText => Point.Kind == RoutePointKind.Wait ? "—" : BotWindowViewModel.SourceText(Point.Source);
}

/// <summary>
/// The row does not copy the condition, so toggling Enabled changes the shared TrainingCondition
/// instance itself.
/// </summary>
public sealed class TrainingConditionRow(int index, TrainingCondition condition, Action changed) : ObservableObject
{
    public int Index { get; } = index;
    public TrainingCondition Condition { get; } = condition;
    public string No => (Index + 1).ToString(CultureInfo.InvariantCulture);
    public string Text => Condition.Text;
    public string ToArea => Condition.ToArea;

    public bool Enabled
    {
        get => Condition.Enabled;
        set
        {
            // An unchanged value returns early, so re-setting the same state raises no
            // notification and does not call the callback.
            if (Condition.Enabled == value)
            {
                return;
            }

            Condition.Enabled = value;
            // The UI is notified first, then the callback supplied by the row's creator is called.
            OnPropertyChanged();
            changed();
        }
    }
}

internal sealed record TrainingShare
{
    public const string FormatName = "alrorex-kasilma/1";
    /// <summary>
    /// Format starts as FormatName, so every new instance carries the format tag without it being
    /// set.
    /// </summary>
    public string Format { get; set; } = FormatName;
    public TrainingArea? Area { get; set; }
    public TrainingRoute? Route { get; set; }
}

public sealed record UnionNameRow(string Entry, bool IsRegex, string Status)
{
    /// <summary>
    /// For regex entries, leading whitespace is trimmed and then as many characters as "re:" has
    /// are dropped. Exact-name entries append the status only when it is non-empty.
    /// </summary>
    public string ToolTipText => IsRegex
        ? "Düzenli ifade: " + Entry.TrimStart()["re:".Length..] + " (adın bir parçasıyla eşleşir; tam ad için ^…$)."
        : "Tam ad (büyük/küçük harf duyarsız): " + Entry + (Status.Length > 0 ? " · " + Status : string.Empty);
}

/// <summary>
/// Birlik sekmesinin okuma metinleri: birlik partisi üyeliği, parti durumu ve ön koşullar.
/// "bilinmiyor" bir durumu, durum yokmuş gibi göstermez.
/// </summary>
internal static class UnionTexts
{
    public const string NoLive = "Canlı veri yok: oturum dünyada değil (bağlantı yok ya da giriş sürüyor). Birlik durumu bilinmiyor; son durum gösterilmez.";

    /// <summary>
    /// Seçilen grubun birlik partisi üyeleri. Üyelik doğrulanmamışsa ya da birlik partisinde
    /// değilseniz boş döner.
    /// </summary>
    public static IReadOnlyList<string> Members(WorldSnapshot? world, int group)
    {
        // Only UnionMember and InUnion count as membership, and only with a non-blank source;
        // NoUnion, any other state or a blank source gives an empty list.
        if (world?.Character is null || world.UnionParty is not { Membership: UnionMembershipState.UnionMember or UnionMembershipState.InUnion } union
            || string.IsNullOrWhiteSpace(union.Source))
        {
            return [];
        }

        // The group is matched by Number; if none matches, the result is empty.
        return union.Groups.FirstOrDefault(g => g.Number == group)?.Members ?? [];
    }

    public static string Membership(WorldSnapshot? w)
    {
        if (w?.Character is null)
        {
            return NoLive;
        }

        UnionPartyView? uv = w.UnionParty;
        // A missing view or a blank source means the union packets were not read, which is
        // reported as unknown and not as "no union".
        if (uv is null || string.IsNullOrWhiteSpace(uv.Source))
        {
            return "Birlik partisi üyeliği: bilinmiyor — sunucunun birlik partisi paketleri ALROREX'da çözülmedi. Bu, birlikte olmadığınız anlamına gelmez.";
        }

        return uv.Membership switch
        {
            UnionMembershipState.NoUnion => "Birlik partisinde değilsiniz (" + uv.Source + ").",
            UnionMembershipState.UnionMember => "Birlik partisindesiniz; lider başka bir parti (" + uv.Source + ").",
            UnionMembershipState.InUnion => "Birlik partisinin lideri sizin partiniz (" + uv.Source + ").",
            _ => "Birlik partisi üyeliği: bilinmiyor — sunucunun birlik partisi paketleri ALROREX'da çözülmedi. Bu, birlikte olmadığınız anlamına gelmez.",
        };
    }

    /// <summary>Partinizin üye sayısı, lideri ve paylaşım ayarı.</summary>
    public static string PartyLine(WorldSnapshot? w)
    {
        // Without a live character this returns empty, whereas Membership returns NoLive.
        if (w?.Character is not { } character)
        {
            return string.Empty;
        }

        if (w.Party is not { } party)
        {
            return "Partiniz: yok (birlik partisi için önce parti kurulmalı).";
        }

        // The leader is found by matching LeaderId against members. No match gives "unknown", and
        // a case-insensitive match with your own name gives "you".
        string? leader = party.Members.FirstOrDefault(m => m.MemberId == party.LeaderId)?.Name;
        string leaderText = leader is null
            ? "bilinmiyor"
            : string.Equals(leader, character.Name, StringComparison.OrdinalIgnoreCase) ? "siz" : leader;
        return $"Partiniz: {party.Members.Count} üye · lider: {leaderText} · {party.Setting}";
    }

    /// <summary>Parti ayarından deneyim ve eşya paylaşımını okur; ikisinden biri okunamazsa null.</summary>
    public static (bool, bool)? ShareOf(string setting)
    {
        // The checks are ordinal and case-sensitive, and the shared phrase is tested before the
        // free one. A setting with shared experience and free items gives (true, false); if either
        // part is unrecognised, the result is null.
        bool? experience =
            setting.Contains("Deneyim paylaşımlı", StringComparison.Ordinal) ? true :
            setting.Contains("Deneyim serbest", StringComparison.Ordinal) ? false : null;
        bool? item =
            setting.Contains("eşya paylaşımlı", StringComparison.Ordinal) ? true :
            setting.Contains("eşya serbest", StringComparison.Ordinal) ? false : null;
        return experience is { } e && item is { } i ? (e, i) : null;
    }

    /// <summary>Eyleme dönük ön koşul özeti: parti/lider + bilet + paylaşım ayarı + meslek.
    /// Doğrulanamayan koşullar "?" olarak gösterilir, onay uydurulmaz.</summary>
    public static string Readiness(WorldSnapshot? w)
    {
        if (w?.Character is not { } character)
        {
            return string.Empty;
        }

        // The parts follow a fixed order: party, then leader and share only when a party exists,
        // with tickets and job always added.
        var parts = new List<string>();
        PartyView? party = w.Party;
        parts.Add(party is null ? "parti ✗" : "parti ✔");
        if (party is not null)
        {
            string? leader = party.Members.FirstOrDefault(m => m.MemberId == party.LeaderId)?.Name;
            parts.Add(leader is null
                ? "lider ?"
                : string.Equals(leader, character.Name, StringComparison.OrdinalIgnoreCase) ? "lider ✔" : "lider ✗");
        }

        // Amounts are summed across all ticket items, so no items or a total of zero shows a
        // missing ticket.
        int tickets = GuildTexts.TicketItems(w).Sum(i => i.Amount);
        parts.Add(tickets > 0 ? $"bilet ×{tickets} ✔" : "bilet ✗");
        if (w.Party is { } status)
        {
            parts.Add(ShareOf(status.Setting) switch
            {
                null => "paylaşım ?",
                (true, true) => "paylaşım ✔",
                (false, false) => "paylaşım ✗",
                _ => "paylaşım ? (tek paylaşımın yetip yetmediği doğrulanmadı)",
            });
        }

        parts.Add("meslek: " + (character.Job.Length > 0 ? character.Job : "bilinmiyor"));
        return "Ön koşullar: " + string.Join(" · ", parts);
    }

    /// <summary>
    /// Tanınmayan davet/istekleri (en yeni üç tanesi) olduğu gibi gösterir; üyelik çıkarımı yapılmaz.
    /// </summary>
    public static string Observations(WorldSnapshot? w) =>
        w?.UnionParty?.UnknownInvites is { Count: > 0 } invites
            ? "Tanınmayan davet/istek (birlik partisi daveti olabilir — doğrulanmadı, yanıt verilmedi): " + string.Join(" · ", invites.TakeLast(3).Reverse().Select(i => i.Text))
            : string.Empty;

    /// <summary>
    /// İsim listesinin satırları ve her tam adın o anki durumu (partide ya da yakında).
    /// Durum boşsa ad görülmedi demektir, yok demek değildir.
    /// </summary>
    public static IReadOnlyList<UnionNameRow> Rows(IEnumerable<string> entries, WorldSnapshot? w)
    {
        // Both sets stay null without a live character, so every row then gets an empty status.
        HashSet<string>? visible = null;
        HashSet<string>? party = null;
        if (w?.Character is not null)
        {
            visible = w.Entities.Where(e => e.Kind == "Player").Select(e => e.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Without a party the set is empty, so names can only match visible players.
            party = w.Party?.Members.Select(m => m.Name).ToHashSet(StringComparer.OrdinalIgnoreCase) ?? [];
        }

        return entries.Select(entry =>
        {
            bool isRegex = UnionNameRules.IsRegex(entry);
            string who = entry.Trim();
            // Regex entries never get a status. Party membership is checked before visibility, so
            // a nearby party member shows as in your party. The trimmed name is used for lookup,
            // while the row keeps the raw entry.
            string status = isRegex || visible is null ? string.Empty
                : party!.Contains(who) ? "partinizde" : visible.Contains(who) ? "yakında" : string.Empty;
            return new UnionNameRow(entry, isRegex, status);
        }).ToList();
    }

    /// <summary>Bir adın Davet et ve Kabul listelerinde hangi girdiyle eşleştiğini ve oyunda görünüp görünmediğini gösterir.</summary>
    public static string NameTest(UnionPartySettings s, string name, WorldSnapshot? w)
    {
        // A null name is treated as empty.
        string who = (name ?? string.Empty).Trim();
        if (who.Length == 0)
        {
            return "Bir ad yazın: Davet et ve Kabul listelerinde hangi girdiyle eşleştiği gösterilir.";
        }

        // Reports the first entry in the list that matches, quoted, or "no" when nothing matches.
        string Of(string title, IEnumerable<string> list, string f) =>
            UnionNameRules.FirstMatch(list, f) is { } hit ? title + ": EVET ('" + hit + "')" : title + ": hayır";

        string line = Of("Davet et", s.InviteList, who) + " · " + Of("Kabul", s.AcceptList, who);
        if (w?.Character is not null)
        {
            // The comparison with true turns a missing party (null) into false.
            bool inParty = w.Party?.Members.Any(m => string.Equals(m.Name, who, StringComparison.OrdinalIgnoreCase)) == true;
            bool visible = w.Entities.Any(e => e.Kind == "Player" && string.Equals(e.Name, who, StringComparison.OrdinalIgnoreCase));
            // With live data exactly one presence suffix is added; without it the line only shows
            // the list matches.
            line += inParty ? " · partinizde" : visible ? " · yakında" : " · görünmüyor";
        }

        return line;
    }
}
