/*
 * Builds a read-only preview of how free stat points would be divided between STR and INT under
 * four fixed splits, and sends no game commands. Build takes the point count from a typed sample
 * or from the character's live StatPoints, and collects explanatory notes along the way. For each
 * entry of Splits it asks positionOf for the saved cycle position and calls Compute to simulate
 * the 3-step cycle. Each simulation becomes a row of display texts that also carries the raw
 * StatSplitPreview, and the notes are joined into one status string. ScopeText separately formats
 * skill points and mastery levels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>Input for preview (read-only).</summary>
public sealed record StatPreviewInput(
    CharacterView Character,
    string Sample,
    int SelectedStr,
    int SelectedInt,
    bool AutoAdd);

/// <summary>Row: for one split, resulting stats and where the cycle stands (no game commands in this step).</summary>
public sealed record StatPreviewRow(
    string Split,
    string Added,
    string Result,
    string Order,
    string Cycle,
    string Mark,
    StatSplitPreview Preview);

/// <summary>Result of preview build: row list + text for the user.</summary>
public sealed record StatPreviewResult(
    IReadOnlyList<StatPreviewRow> Rows,
    string Status,
    bool UsesSample,
    int Points);

/// <summary>
/// Pure static helpers with no shared mutable state, so previews can be rebuilt freely as input
/// changes.
/// </summary>
public static class StatPointPreview
{
    /// <summary>Upper bound for sample points the preview can enter.</summary>
    public const int MaxSample = 3000;

    /// <summary>Simulate ordered points over the 3-step cycle: true is STR, false is INT.</summary>
    public static StatSplitPreview Compute(int points, int str, int @int, int startPosition)
    {
        // Compute accepts only the splits IsValidSplit allows, so every 3-step cycle hands out
        // exactly three points.
        if (!IsValidSplit(str, @int))
            throw new ArgumentException($"Geçersiz dağılım STR {str} / INT {@int}: her biri 0–3 ve toplam tam 3 olmalı.");

        // Zero points is allowed and yields an empty order whose end position equals the clamped
        // start.
        ArgumentOutOfRangeException.ThrowIfNegative(points);

        // Out-of-range saved positions are pulled into 0–2 rather than rejected, for example 5
        // becomes 2 and -1 becomes 0.
        var position = Math.Clamp(startPosition, 0, 2);
        var start = position;
        var order = new bool[points];
        var strCount = 0;
        for (var i = 0; i < points; i++)
        {
            // Within each cycle the first str positions go to STR and the rest to INT. Worked
            // example: str 2, int 1, start 1, 4 points gives STR, INT, STR, STR, so 3 are added to
            // STR, 1 to INT, and the end position is 2.
            order[i] = position < str;
            if (order[i]) strCount++;
            position = (position + 1) % 3;
        }

        // The final position is where the next cycle would resume, and the caller shows it as the
        // "→" target.
        return new StatSplitPreview(str, @int, points, start, strCount, points - strCount, position, order);
    }

    /// <summary>
    /// Only (3,0), (2,1), (1,2) and (0,3) pass.
    /// </summary>
    public static bool IsValidSplit(int str, int @int) =>
        str is >= 0 and <= 3 && @int is >= 0 and <= 3 && str + @int == 3;

    /// <summary>Rows for the four splits: points from the sample when given, else live Stat points; <paramref name="positionOf"/> gives the saved cycle position per split. On error returns empty rows and status.</summary>
    public static StatPreviewResult Build(StatPreviewInput input, Func<int, int, int> positionOf)
    {
        var c = input.Character;
        // A null or whitespace-only sample counts as no sample, so the live point count is used
        // instead.
        var sample = input.Sample?.Trim() ?? string.Empty;
        var usesSample = sample.Length > 0;
        var notes = new List<string>();

        int points;
        if (usesSample)
        {
            // NumberStyles.None rejects signs, separators and inner spaces, so "+5" or "1,000"
            // fail. Valid values lie between 1 and MaxSample.
            if (!int.TryParse(sample, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out points) ||
                points < 1 || points > MaxSample)
            {
                return new StatPreviewResult(
                    Array.Empty<StatPreviewRow>(),
                    $"Örnek puan 1–{MaxSample} arası tam sayı olmalı ('{sample}' geçersiz). Boş bırakırsanız canlı boş puan kullanılır.",
                    true, 0);
            }

            // With a sample, a missing character is tolerated; the live free-point count is
            // appended only when a character exists.
            notes.Add($"ÖRNEK: {points} puan (yerel örnek, canlı veri değil{(c is null ? string.Empty : $"; canlı boş puan {c.StatPoints}")}).");
        }
        else if (c is null)
        {
            // Without live data the point count is unknown; only a sample can drive the preview.
            return new StatPreviewResult(
                Array.Empty<StatPreviewRow>(),
                "Canlı karakter verisi yok: önizlenecek puan bilinmiyor. Dağılımları karşılaştırmak için örnek puan yazın (yerel örnek, canlı sonuç değildir).",
                false, 0);
        }
        else if (c.StatPoints == 0)
        {
            // Live 0 is not an error—just nothing to split.
            return new StatPreviewResult(
                Array.Empty<StatPreviewRow>(),
                $"Boş stat puanı yok (canlı: 0; STR {c.Str} · INT {c.Int}): dağıtılacak puan yok, önizlemede değişiklik olmaz. Dağılımları karşılaştırmak için örnek puan yazın (yerel örnek, canlı sonuç değildir).",
                false, 0);
        }
        else
        {
            points = c.StatPoints;
            notes.Add($"Canlı: {points} boş stat puanı (biriken puanların tamamı önizlenir).");
        }

        // Results can only be computed when a character exists and at least one stat is nonzero;
        // both zero is treated as not yet received.
        var statsVisible = c is not null && (c.Str > 0 || c.Int > 0);
        if (c is not null && !statsVisible)
            notes.Add("STR/INT henüz gelmedi (0x303D): sonuç değerleri gösterilemez, yalnız eklenecek puanlar.");

        // An invalid saved split does not stop the preview, because all four valid splits are
        // still compared below and none of them is marked as selected.
        var splitValid = IsValidSplit(input.SelectedStr, input.SelectedInt);
        if (!splitValid && input.SelectedStr == 0 && input.SelectedInt == 0 && !input.AutoAdd)
            notes.Add("Dağılım seçilmemiş (STR 0 / INT 0) ve otomatik stat dağıtımı kapalı: puan harcanmaz; dört geçerli dağılım yalnız karşılaştırma içindir.");
        else if (!splitValid)
            notes.Add($"Kayıtlı dağılım geçersiz (STR {input.SelectedStr} + INT {input.SelectedInt} ≠ 3): otomatik dağıtım başlamaz; dört geçerli dağılım yalnız karşılaştırma içindir.");
        else if (!input.AutoAdd)
            notes.Add("Otomatik stat dağıtımı kapalı: puan harcanmaz.");
        notes.Add("Önizleme oyun komutu göndermez, harcama kuyruğu oluşturmaz, döngü konumunu değiştirmez.");

        var rows = new List<StatPreviewRow>(Splits.Count);
        foreach (var split in Splits)
        {
            var (str, @int) = split;
            // The position is clamped here as well as inside Compute, so the row and the
            // simulation use the same start.
            var position = Math.Clamp(positionOf(str, @int), 0, 2);
            var p = Compute(points, str, @int, position);
            var selected = splitValid && str == input.SelectedStr && @int == input.SelectedInt;

            var splitLabel = str == 3 && @int == 0 ? "3/0 (tam STR)"
                           : str == 0 && @int == 3 ? "0/3 (tam INT)"
                           : $"{str}/{@int}";

            // statsVisible is false whenever c is null, so c is only dereferenced here when a
            // character exists.
            var result = statsVisible
                ? $"STR {c!.Str + p.StrAdded} · INT {c.Int + p.IntAdded}"
                : "STR ? · INT ?";

            // The saved position is shown for the selected split or any nonzero start. Otherwise
            // the start is 0 and is labelled as having no saved position.
            var cycle = selected || p.StartPosition > 0
                ? $"kayıtlı konum {p.StartPosition}/3 → {p.EndPosition}/3"
                : $"0/3 → {p.EndPosition}/3 (kayıtlı konum yok)";

            // Only the split that matches a valid saved selection gets a mark, and its wording
            // depends on AutoAdd and on whether a sample is in use.
            var mark = !selected
                ? string.Empty
                : input.AutoAdd
                    ? (usesSample ? "seçili (örnek)" : "seçili: bot çalışırken bu sırayla")
                    : "seçili (otomatik kapalı)";

            // OrderText(9) gives the order text for the first nine points.
            rows.Add(new StatPreviewRow(
                splitLabel,
                $"+{p.StrAdded} STR, +{p.IntAdded} INT",
                result,
                p.OrderText(9),
                cycle,
                mark,
                p));
        }

        // Notes are joined with spaces in the order they were added, and points is the count that
        // was actually simulated.
        return new StatPreviewResult(rows, string.Join(" ", notes), usesSample, points);
    }

    /// <summary>
    /// A Turkish culture is used so that N0 groups the skill-point digits in Turkish style.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Mastery scope text: skill points and mastery levels.</summary>
    public static string ScopeText(CharacterView? c, IReadOnlyList<MasteryView>? masteries)
    {
        if (c is null) return "Uzmanlık (ayrı kapsam): canlı veri yok.";
        // Masteries are listed by descending level, with ties broken by ascending Id so the order
        // stays stable.
        var list = masteries is { Count: > 0 }
            ? string.Join(", ", masteries.OrderByDescending(m => m.Level).ThenBy(m => m.Id).Select(m => $"{m.Name} {m.Level}"))
            : "liste yok";
        return string.Format(Tr,
            "Uzmanlık (ayrı kapsam, SP ile): SP {0:N0} · uzmanlık seviyeleri: {1}. Stat dağıtımı SP harcamaz; uzmanlık yükseltme 'Uzmanlık' bölümündedir.",
            c.SkillPoints, list);
    }

    // Row order in preview (3/0, 0/3, 1/2, 2/1).
    public static IReadOnlyList<(int Str, int Int)> Splits { get; } =
        [(3, 0), (0, 3), (1, 2), (2, 1)];
}
