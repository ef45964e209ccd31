/*
 * Builds the teleport context menu from live world state and reference data. When either is
 * missing, it builds a placeholder menu whose entries are all disabled. Otherwise the menu is tied
 * to a real teleporter entity. ForMap picks the catalogued NPC or portal nearest the character,
 * while ForEntity accepts only the clicked entity and returns null when that entity is not a
 * catalogued teleporter. Build runs TeleportRules.Check once for general reasons, once per
 * destination and once for recall designation. Each verdict becomes an entry that carries a
 * command only when it is allowed. Clicked map coordinates never feed in; positions come from the
 * character and the entity.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Alrorex.GameData;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

public static class TeleportMenuLogic
{
    public const string TeleportTitle = "Teleport — Gidilebilecek Konumlar";
    public const string DesignateTitle = "Ana Şehir Ayarla";

    /// <summary>
    /// Sorts destination names by Turkish culture rules and is case-sensitive (see Build).
    /// </summary>
    static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public static TeleportMenu ForMap(WorldSnapshot world, RefData? refs, TeleportGate gate)
    {
        var unavailable = Unavailable(world, refs);
        // Unwraps the nullable tuple. A non-null result means the menu cannot be built, so both
        // top entries come back disabled.
        if (unavailable is { } missing) return Empty(missing.shortWhy, missing.why);

        // The null-forgiving operators hold because Unavailable returned null, which only happens
        // when refs and world.Character are both non-null.
        var catalog = TeleportCatalog.For(refs!);
        var character = world.Character!;
        var npc = NearestTeleporter(world, catalog);
        if (npc is null)
            return Empty("Yakında teleport NPC'si yok",
                $"{"Yakında teleport NPC'si yok"}: anlık görüntüdeki {world.Entities.Count} varlığın hiçbiri Media.pk2 teleportdata'da teleportçu (NPC/geçit) değil.");
        return Build(character, npc, catalog, gate);
    }

    public static TeleportMenu? ForEntity(WorldSnapshot world, RefData? refs, TeleportGate gate, EntityView entity)
    {
        // Returns null, meaning no teleport menu at all, for entities that are not teleporters.
        // This check runs before Unavailable, so the missing-character placeholder only appears
        // for real teleporters.
        if (refs is null || !IsTeleporterKind(entity.Kind) || TeleportCatalog.For(refs).ForObject(entity.RefId) is null) return null;
        var unavailable = Unavailable(world, refs);
        if (unavailable is { } missing) return Empty(missing.shortWhy, missing.why);
        return Build(world.Character!, entity, TeleportCatalog.For(refs), gate);
    }

    /// <summary>
    /// Returns null when a menu can be built. Otherwise it returns a short suffix for entry headers
    /// and a full explanation. The null-conditional on world also covers a null snapshot.
    /// </summary>
    static (string shortWhy, string why)? Unavailable(WorldSnapshot world, RefData? refs)
    {
        if (refs is null)
            return ("Referans verisi yükleniyor",
                "Referans verisi (Media.pk2) yükleniyor; teleport menüsü kurulamadı — birazdan yeniden sağ tıklayın.");
        if (world?.Character is null)
            return ("Canlı konum yok",
                "Canlı konum yok (oturum dünyada değil): teleport menüsü kurulamadı.");
        return null;
    }

    static bool IsTeleporterKind(string kind) => kind is "Npc" or "Portal";

    /// <summary>Karaktere en yakın, Media.pk2 teleportdata'da kaydı olan NPC ya da geçit.</summary>
    public static EntityView? NearestTeleporter(WorldSnapshot world, TeleportCatalog catalog)
    {
        var character = world.Character;
        if (character is null) return null;
        // Entities whose distance is null sort as double.MaxValue, so they come last. OrderBy is
        // stable, so equal distances keep snapshot order. No match gives null.
        return world.Entities.Where(e => IsTeleporterKind(e.Kind) && catalog.ForObject(e.RefId) is not null)
            .OrderBy(e => SituationOf(character, e).Distance ?? double.MaxValue).FirstOrDefault();
    }

    /// <summary>Karakterin o NPC'ye göre durumu.</summary>
    public static TeleportSituation SituationOf(CharacterView c, EntityView npc) => new(
        CharacterKnown: true,
        Alive: c.Alive, Teleporting: c.Teleporting, Level: c.Level, Gold: c.Gold,
        Region: c.Region, X: c.X, Y: c.Y,
        NpcPresent: true,
        NpcUid: npc.UniqueId, NpcRefId: npc.RefId, NpcKind: npc.Kind,
        NpcRegion: npc.Region, NpcX: npc.X, NpcY: npc.Y);

    /// <summary>
    /// The placeholder has both top entries disabled with no command, an empty destination list and
    /// no NPC. The same why text is the context and the only global reason.
    /// </summary>
    static TeleportMenu Empty(string shortWhy, string why) => new(
        why, new[] { why },
        new TeleportMenuEntry($"{TeleportTitle} · {shortWhy}", false, why, null, TeleportTitle),
        Array.Empty<TeleportMenuEntry>(),
        new TeleportMenuEntry($"{DesignateTitle} · {shortWhy}", false, why, null, DesignateTitle),
        "Haritada tıklanan X/Y hiçbir zaman ana şehir ya da hedef sayılmaz; menü karakterin yanındaki gerçek NPC'ye göre kurulur.",
        null);

    /// <summary>Karakterin yanında, gerçek koordinatlı bir teleport NPC'si için menü.</summary>
    public static TeleportMenu Build(CharacterView c, EntityView npc, TeleportCatalog catalog, TeleportGate gate)
    {
        var situation = SituationOf(c, npc);
        // The null-forgiving operator relies on every caller having already confirmed that
        // ForObject finds this RefId.
        var teleporter = catalog.ForObject(npc.RefId)!;
        var source = teleporter.Point;
        // Rounds to whole units with invariant formatting, so a distance of 12.6 gives "13 birim".
        string distanceText = situation.Distance is { } dist
            ? $"{dist.ToString("0", CultureInfo.InvariantCulture)} birim"
            : "mesafe ölçülemedi";
        string context = $"Teleport NPC'si: {npc.Name} ({npc.Code}) · {source.Name} noktası · {distanceText}";

        // Checks against the first destination, or a null id when there is none, only to collect
        // reasons not scoped to a single destination. Distinct drops repeated texts.
        var globalReasons = TeleportRules
            .Check(catalog, gate, situation, TeleportCommandKind.Teleport,
                teleporter.Destinations.FirstOrDefault()?.Point.Id)
            .Items.Where(i => i.Scope != TeleportReasonScope.Destination)
            .Select(i => i.Text).Distinct().ToList();

        var destinations = new List<TeleportMenuEntry>();
        foreach (var d in teleporter.Destinations.OrderBy(x => x.Point.Name, StringComparer.Create(Tr, ignoreCase: false)))
        {
            var verdict = TeleportRules.Check(catalog, gate, situation, TeleportCommandKind.Teleport, d.Point.Id);
            // Only destination-scoped reasons go into the header, each shortened by Short. The
            // full reason list goes into the why text.
            var reasons = verdict.Of(TeleportReasonScope.Destination).ToList();
            // The level text is appended only when at least one level bound is set.
            string extra = d.MinLevel is not null || d.MaxLevel is not null ? $", {d.LevelText}" : string.Empty;
            string header =
                $"{DisplayName(d.Point)} — {d.FeeText}{extra}" +
                (reasons.Count > 0 ? " · " + string.Join(" · ", reasons.Select(Short)) : string.Empty);
            string data =
                $"Media.pk2 bağı: {source.Code} ({source.Id}) → {d.Point.Code} ({d.Point.Id}), ücret {d.FeeText}, {d.LevelText}" +
                (d.Link.Extra22 is { } extra22 ? $", [22]={extra22} (koşul sayılmaz)" : string.Empty);
            // Lines of the tooltip in order: the allowed or closed status, one bullet per reason,
            // the link's data line, and the source line.
            string why = string.Join(Environment.NewLine, new[]
            {
                verdict.Allowed
                    ? "Gönderilebilir: Worker göndermeden hemen önce aynı kuralı yeniden denetler."
                    : "Kapalı:",
            }.Concat(verdict.Reasons.Select(r => "• " + r))
             .Append(data)
             .Append($"Media.pk2 teleportdata.txt + teleportlink.txt (sütunlar OasisBot RefTeleport.cs / RefTeleportLink.cs)"));
            // Math.Max clamps a negative fee to 0 before the ulong cast, so a fee of -1 gives an
            // ExpectedFee of 0 instead of wrapping.
            var command = new TeleportCommand(TeleportCommandKind.Teleport)
            {
                NpcUid = npc.UniqueId, NpcRefId = npc.RefId, NpcName = npc.Name,
                DestinationId = d.Point.Id,
                DestinationName = DisplayName(d.Point),
                ExpectedFee = (ulong)Math.Max(0, d.Fee),
            };
            // A disabled entry keeps its why text but has a null command, so nothing can be sent
            // from it.
            destinations.Add(new TeleportMenuEntry(header, verdict.Allowed, why,
                verdict.Allowed ? command : null,
                $"Teleport: {npc.Name} → {DisplayName(d.Point)} ({d.FeeText})"));
        }
        TeleportMenuEntry teleport;
        // With unknown destinations, the per-destination entries built above are discarded and the
        // top teleport entry is disabled.
        if (!teleporter.DestinationsKnown)
        {
            string teleportWhy = teleporter.Problems.Count > 0
                ? "Bu NPC'nin hedefleri bilinmiyor: " + string.Join("; ", teleporter.Problems)
                : "Bu NPC'nin hedefleri bilinmiyor";
            teleport = new TeleportMenuEntry($"{TeleportTitle} · Bu NPC'nin hedefleri bilinmiyor", false, teleportWhy, null, TeleportTitle);
            destinations.Clear();
        }
        else
        {
            // destinations holds every listed destination; enabledCount counts only the allowed ones,
            // e.g. "5 hedef … 3 hedef gönderilebilir".
            int enabledCount = destinations.Count(x => x.Enabled);
            teleport = new TeleportMenuEntry(
                $"{TeleportTitle} ({destinations.Count})",
                true,
                string.Join(Environment.NewLine, new[] { $"{destinations.Count} hedef yalnız bu NPC'nin Media.pk2 bağlarından (teleportlink, kaynak {source.Code}); {enabledCount} hedef gönderilebilir." }.Concat(globalReasons.Select(r => "• " + r))),
                null, TeleportTitle);
        }

        // Recall designation is checked without a destination id.
        var recall = TeleportRules.Check(catalog, gate, situation, TeleportCommandKind.DesignateRecall);
        string designateHeader = teleporter.CanDesignateRecall ? $"{DesignateTitle}: {source.Name}" : DesignateTitle;
        // A refused verdict shows its first reason plus a count of the rest: three reasons give "·
        // first (+2)". This relies on a refused verdict carrying at least one reason.
        if (!recall.Allowed) designateHeader += $" · {Short(recall.Reasons[0])}" +
            (recall.Reasons.Count > 1 ? $" (+{recall.Reasons.Count - 1})" : string.Empty);
        string designateWhy = string.Join(Environment.NewLine, new[]
        {
            teleporter.CanDesignateRecall
                ? $"Dönüş noktası yalnız bu NPC'nin teleportdata noktası olabilir: {source.Name} ({source.Code}, CanBeResurrectPos = 1). Haritadaki nokta kullanılmaz."
                : source.Code + " dönüş noktası olamaz (CanBeResurrectPos = 0).",
            recall.Allowed ? "Gönderilebilir." : "Kapalı:",
        }.Concat(recall.Reasons.Select(r => "• " + r)));
        var designate = new TeleportMenuEntry(designateHeader, recall.Allowed, designateWhy,
            recall.Allowed
                ? new TeleportCommand(TeleportCommandKind.DesignateRecall)
                {
                    NpcUid = npc.UniqueId, NpcRefId = npc.RefId, NpcName = npc.Name,
                }
                : null,
            $"Ana Şehir Ayarla: {npc.Name} ({source.Name})");

        return new TeleportMenu(context, globalReasons, teleport, destinations,
            designate,
            "Haritada tıklanan X/Y hiçbir zaman ana şehir ya da hedef sayılmaz; menü karakterin yanındaki gerçek NPC'ye göre kurulur.",
            npc);
    }

    /// <summary>
    /// Falls back to Code when Name is empty or starts with "SN_".
    /// </summary>
    public static string DisplayName(TeleportDataRow p) =>
        p.Name.Length > 0 && !p.Name.StartsWith("SN_", StringComparison.Ordinal) ? p.Name : p.Code;

    /// <summary>
    /// Only reasons starting with "Koşul bilinmiyor" are changed, by deleting every parenthesised
    /// part along with the whitespace before it. For example, "Koşul bilinmiyor (sütun 5) x"
    /// becomes "Koşul bilinmiyor x".
    /// </summary>
    internal static string Short(string reason)
    {
        if (!reason.StartsWith("Koşul bilinmiyor", StringComparison.Ordinal)) return reason;
        return Regex.Replace(reason, @"\s*\([^)]*\)", string.Empty);
    }
}
