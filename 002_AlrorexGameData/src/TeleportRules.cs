using System.Globalization;
using System.Runtime.CompilerServices;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace Alrorex.GameData;

/// <summary>The situation a warp decision reads: what is known about the character, where it stands, and the
/// warper it is about to talk to. Plain data; the rules that read it write nothing.</summary>
/// <param name="CharacterKnown">The character is known to be in the world.</param>
/// <param name="Alive">It is alive.</param>
/// <param name="Teleporting">It is teleporting or loading.</param>
/// <param name="Level">Its level — checked against a destination's level band.</param>
/// <param name="Gold">Its gold.</param>
/// <param name="Region">Its region.</param>
/// <param name="X">Position.</param>
/// <param name="Y">Position.</param>
/// <param name="NpcPresent">The warper is still a known sightings entry.</param>
/// <param name="NpcUid">The warper’s uid.</param>
/// <param name="NpcRefId">The warper’s reference id — the key into the catalog.</param>
/// <param name="NpcKind">What the sightings entry says it was: Npc, Portal…</param>
/// <param name="NpcRegion">The warper’s region.</param>
/// <param name="NpcX">The warper’s position.</param>
/// <param name="NpcY">The warper’s position.</param>
public sealed record TeleportSituation(
    bool CharacterKnown, bool Alive, bool Teleporting, int Level, ulong Gold, ushort Region,
    float X, float Y, bool NpcPresent, uint NpcUid, uint NpcRefId, string NpcKind, ushort NpcRegion,
    float NpcX, float NpcY)
{
    /// <summary>Euclidean distance; null when either side is in a dungeon region and the regions differ.</summary>
    public double? Distance =>
        (Region & 0x8000) != 0 || (NpcRegion & 0x8000) != 0 ? Region != NpcRegion
            ? null : Math.Sqrt(Math.Pow(NpcX - X, 2) + Math.Pow(NpcY - Y, 2)) : Math.Sqrt(Math.Pow(NpcX - X, 2) + Math.Pow(NpcY - Y, 2));
}

/// <summary>Why a warp is not offered: the scope it belongs to and its text.</summary>
public readonly record struct TeleportReason(TeleportReasonScope Scope, string Text);

/// <summary>The ruling on a warp.</summary>
/// <param name="Allowed">True when there are no reasons against it.</param>
/// <param name="Items">Why not — each with its scope.</param>
/// <param name="Teleporter">The identified warper, when there is one.</param>
/// <param name="Destination">The chosen destination, when there is one and it resolves.</param>
public sealed record TeleportVerdict(bool Allowed, IReadOnlyList<TeleportReason> Items, Teleporter? Teleporter, TeleportDestination? Destination)
{
    /// <summary>The text of every reason.</summary>
    public IReadOnlyList<string> Reasons => Items.Select(i => i.Text).ToList();

    /// <summary>The first reason, or null when there is none.</summary>
    public string? Primary => Items.Count > 0 ? Items[0].Text : null;

    /// <summary>The texts of the reasons in one scope.</summary>
    public IEnumerable<string> Of(TeleportReasonScope scope) => Items.Where(i => i.Scope == scope).Select(i => i.Text);
}

/// <summary>The rules of a warp. Each rule reads the situation and the reference catalog and writes nothing.</summary>
public static class TeleportRules
{
    /// <summary>
    /// Formats gold and distances in Turkish style, where the group separator is a dot, so 1234567
    /// shows as "1.234.567".
    /// </summary>
    internal static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Whether a warp to the destination is allowed now — every reason is a sentence.
    /// A missing fact blocks: a character not known to be in the world, or a warper that is not seen, never counts as open.
    /// Checked are the gate for <paramref name="kind"/>, the character, the warper's presence, kind, catalog entry, distance
    /// and identity, and then either whether it can designate a return point or the chosen destination: its conditions,
    /// a fee that differs from <paramref name="expectedFee"/>, the gold and the level band.</summary>
    public static TeleportVerdict Check(TeleportCatalog catalog, TeleportGate gate, TeleportSituation s, TeleportCommandKind kind, uint? destinationId = null, ulong? expectedFee = null)
    {
        // No early return: every failing rule adds its reason, so the player sees all of them at
        // once.
        var reasons = new List<TeleportReason>();
        if (!gate.IsOpen(kind)) reasons.Add(new(TeleportReasonScope.Gate, TeleportEvidence.GateClosedText(kind)));
        // The else-if chain reports only the first character problem. A dead character is not also
        // reported as teleporting.
        if (!s.CharacterKnown) reasons.Add(new(TeleportReasonScope.Character, "Karakter verisi yok (dünyaya giriş doğrulanmadı)"));
        else if (!s.Alive) reasons.Add(new(TeleportReasonScope.Character, "Karakter ölü"));
        else if (s.Teleporting) reasons.Add(new(TeleportReasonScope.Character, "Karakter ışınlanıyor/yükleniyor"));

        if (!s.NpcPresent) reasons.Add(new(TeleportReasonScope.Npc, "NPC artık görünmüyor (görüş dışı ya da kayboldu)"));
        else if (s.NpcKind is not ("Npc" or "Portal")) reasons.Add(new(TeleportReasonScope.Npc, $"Varlık NPC ya da geçit değil ({s.NpcKind})"));
        // The catalog lookup runs even when the NPC is gone, so an unknown reference id is still
        // reported next to "not visible".
        var teleporter = catalog.ForObject(s.NpcRefId);
        if (teleporter is null) reasons.Add(new(TeleportReasonScope.Npc, $"Bu varlık ({s.NpcRefId}) Media.pk2 teleportdata'da teleportçu değil"));
        // Distance needs both positions, so it is skipped when either side is unknown. Those cases
        // already carry their own reason.
        if (s.NpcPresent && s.CharacterKnown)
        {
            // Null only when a dungeon bit (0x8000) is set on either region and the regions
            // differ. Two non-dungeon regions are measured even if they differ. The limit is 40
            // units, inclusive.
            if (s.Distance is not double d) reasons.Add(new(TeleportReasonScope.Npc, "NPC başka bir düzlemde (zindan/dünya)"));
            else if (d > TeleportEvidence.MaxNpcDistance) reasons.Add(new(TeleportReasonScope.Npc, TeleportEvidence.FarText(d)));
        }
        // Identity compares the NPC's position with the catalog point, so it needs the NPC to be
        // present.
        if (teleporter is not null && s.NpcPresent) { var identity = IdentityProblem(teleporter, s); if (identity is not null) reasons.Add(new(TeleportReasonScope.Npc, identity)); }
        TeleportDestination? destination = null;
        if (teleporter is not null)
            if (kind == TeleportCommandKind.DesignateRecall)
            {
                // The return-point path never looks at destinationId or expectedFee.
                if (!teleporter.CanDesignateRecall) reasons.Add(new(TeleportReasonScope.Npc, "Bu NPC dönüş noktası belirlemiyor (teleportdata CanBeResurrectPos = 0)"));
            }
            else
            if (!teleporter.DestinationsKnown) reasons.Add(new(TeleportReasonScope.Npc, teleporter.Problems.Count > 0 ? "Bu NPC'nin hedefleri bilinmiyor: " + string.Join("; ", teleporter.Problems) : "Bu NPC'nin hedefleri bilinmiyor"));
            else if (destinationId is not uint id || teleporter.Destination(id) is not { } chosen) reasons.Add(new(TeleportReasonScope.Destination, destinationId is null ? "Hedef seçilmedi" : $"Hedef {destinationId} bu NPC'nin Media.pk2 bağlarında yok"));
            else
            {
                // The destination is returned even when a later rule blocks it, so callers can
                // still show it.
                destination = chosen;
                if (!chosen.ConditionsKnown) reasons.Add(new(TeleportReasonScope.Destination, "Koşul bilinmiyor: " + string.Join("; ", chosen.UnknownConditions)));
                // A negative catalog fee counts as 0. For example, -5 becomes 0 and always passes
                // the gold check.
                var actualFee = (ulong)Math.Max(0, chosen.Fee);
                // The fee is compared only when the caller passes what the screen showed. Null
                // skips this check.
                if (expectedFee is ulong expected && expected != actualFee) reasons.Add(new(TeleportReasonScope.Destination, $"Ücret değişti (ekranda {expected.ToString("N0", Tr)}, veride {actualFee.ToString("N0", Tr)} altın)"));
                if (s.CharacterKnown && s.Gold < actualFee) reasons.Add(new(TeleportReasonScope.Destination, $"Altın yetersiz ({s.Gold.ToString("N0", Tr)} < {actualFee.ToString("N0", Tr)})"));
                // A missing bound is open. MinLevel 20 with no MaxLevel prints "20–∞", and a
                // missing minimum prints as 0.
                if (s.CharacterKnown && ((chosen.MinLevel is int min && s.Level < min) || (chosen.MaxLevel is int max && s.Level > max)))
                reasons.Add(new(TeleportReasonScope.Destination, $"Seviye yetersiz (Lv {s.Level}; gereken {chosen.MinLevel ?? 0}–{chosen.MaxLevel?.ToString(CultureInfo.InvariantCulture) ?? "∞"})"));
            }
        // Allowed is true exactly when no rule added a reason.
        return new(reasons.Count == 0, reasons, teleporter, destination);
    }

    /// <summary>Whether the NPC in the situation stands within the area of the teleporter's teleportdata point;
    /// null when it does, otherwise why its identity could not be confirmed.</summary>
    public static string? IdentityProblem(Teleporter teleporter, TeleportSituation s)
    {
        var np = teleporter.Point;
        // Without an area radius the NPC cannot be confirmed, so this blocks. ArrivalProblem does
        // the opposite.
        if (np.Radius <= 0)
            return $"NPC kimliği doğrulanamadı: teleportdata noktası {np.Id} {np.Code} alan yarıçapı taşımıyor";
        // This is the same plane rule as Distance. A dungeon bit on either side requires equal
        // regions.
        if (((np.Region & 0x8000) != 0 || (s.NpcRegion & 0x8000) != 0) && np.Region != s.NpcRegion)
            return $"NPC kimliği doğrulanamadı: NPC'nin bölgesi {s.NpcRegion}, teleport noktasınınki {np.Region}";
        double d = Math.Sqrt(Math.Pow(s.NpcX - np.X, 2) + Math.Pow(s.NpcY - np.Y, 2));
        // The boundary is inclusive. A 3–4 offset gives d = 5, which passes when the radius is 5.
        return d <= np.Radius ? null
            : $"NPC kimliği doğrulanamadı: konumu teleport noktası {np.Code}'ye {d.ToString("N0", Tr)} birim (alan yarıçapı {np.Radius})";
    }

    /// <summary>Whether an arrival is the destination: the 0x34B5 region, the region of the new character data and,
    /// when the target has an area radius, the position. Null when it matches.</summary>
    public static string? ArrivalProblem(TeleportDataRow target, ushort? loadingRegion, ushort region, float x, float y)
    {
        // The region from 0x34B5 is checked before the character-data region, and both must equal
        // the target's.
        if (loadingRegion is not ushort lr) return "0x34B5 bölge taşımadı";
        if (lr != target.Region) return $"0x34B5 bölgesi {lr} hedefin bölgesi {target.Region} değil";
        if (region != target.Region) return $"yeni karakter verisinin bölgesi {region} hedefin bölgesi {target.Region} değil";
        // A target without a radius is accepted on region alone, and its position is never
        // checked.
        if (target.Radius <= 0) return null;
        double d = Math.Sqrt(Math.Pow(x - target.X, 2) + Math.Pow(y - target.Y, 2));
        return d <= target.Radius ? null
            : $"yeni konum hedef noktasına {d.ToString("0", CultureInfo.InvariantCulture)} birim (> alan yarıçapı {target.Radius})";
    }
}
