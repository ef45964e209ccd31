using System.Text.RegularExpressions;

namespace Alrorex.Shared.Bot;

/// <summary>
/// Shared rules for union-party name lists (invite / accept).
///
/// An entry is EITHER a plain character name (exact, case-insensitive match) OR
/// a .NET regex prefixed with <c>re:</c> that is tested against the name with
/// <c>Regex.IsMatch</c> (unanchored). One mechanism, so the same entries work
/// for invited names and for accepted-invite names.
/// </summary>
public static class UnionNameRules
{
    // Prefix marking a regex entry; everything after it is the pattern.
    public const string RegexPrefix = "re:";

    // Hard cap on regex evaluation per name (they run on the hot join path).
    // 50 ms is far above any sane <c>Regex.IsMatch</c>; a naive pattern such as
    // <c>re:(a+)+$</c> would otherwise lock the bot's main tick for minutes on a
    // hostile / corrupt union name. A timeout reads as "no match", so a bad
    // pattern degrades to the union-party toggle not firing for that name.
    public static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// Leading whitespace is ignored but the prefix is case-sensitive, so "RE:abc" counts as a
    /// plain name.
    /// </summary>
    public static bool IsRegex(string entry) =>
        entry.TrimStart().StartsWith(RegexPrefix, StringComparison.Ordinal);

    /// <summary>Why <paramref name="entry"/> is unusable, or <c>null</c> when it's fine.</summary>
    public static string? EntryError(string? entry)
    {
        // Trimmed first, so an all-whitespace entry is reported as empty and only the trimmed text
        // counts toward the length.
        var e = (entry ?? string.Empty).Trim();
        if (e.Length == 0) return "boş girdi.";
        // Only reached above 64 characters, so the message always shows the first 20 characters
        // plus an ellipsis.
        if (e.Length > UnionPartySettings.MaxEntryLength)
            return $"'{e[..Math.Min(e.Length, 20)]}…' çok uzun (en çok {UnionPartySettings.MaxEntryLength} karakter).";

        if (!IsRegex(e))
        {
            // Only plain names are checked for control characters. Regex entries are judged by the
            // parser instead.
            if (e.Any(char.IsControl))
                return $"'{e}' denetim karakteri içeriyor.";
            return null;
        }

        // The pattern is not trimmed again, so "re: x" yields " x" with a leading space.
        var pattern = e[RegexPrefix.Length..];
        if (pattern.Length == 0)
            return "'re:' sonrasında düzenli ifade yok.";

        try
        {
            // Built only to surface parse errors. The instance is discarded, and matching goes
            // through Regex.IsMatch.
            _ = new Regex(pattern, RegexOptions.CultureInvariant, RegexTimeout);
            return null;
        }
        catch (ArgumentException ex)
        {
            return $"geçersiz düzenli ifade '{e}': {ex.Message}";
        }
    }

    /// <summary>
    /// The entry that matches <paramref name="name"/>, or <c>null</c>.
    ///
    /// For a half-typo'd <c>re:</c> pattern <see cref="RegexTimeout"/> turns a
    /// pathological backtrack into "no match"; malformed patterns already fail
    /// validation at load and on edit.
    /// </summary>
    public static string? FirstMatch(IEnumerable<string> list, string? name)
    {
        // A null or blank name matches nothing, not even "re:.*".
        var n = (name ?? string.Empty).Trim();
        if (n.Length == 0) return null;
        foreach (var entry in list)
        {
            var e = entry.Trim();
            if (IsRegex(e))
            {
                try
                {
                    // Unanchored and without IgnoreCase: "re:ali" matches "Kalina" but not "ALI",
                    // unlike plain names, which ignore case.
                    if (Regex.IsMatch(n, e[RegexPrefix.Length..], RegexOptions.CultureInvariant,
                                      RegexTimeout))
                        return entry;
                }
                catch (RegexMatchTimeoutException) { /* a pathological pattern scans as no match */ }
                catch (ArgumentException) { /* a malformed pattern scans as no match */ }
            }
            else if (string.Equals(e, n, StringComparison.OrdinalIgnoreCase))
            {
                // Returns the entry as stored, untrimmed. When several entries match, list order
                // decides which one is returned.
                return entry;
            }
        }
        return null;
    }

    /// <summary>Whether <paramref name="name"/> matches any entry in <paramref name="list"/>.</summary>
    public static bool Matches(IEnumerable<string> list, string? name) =>
        FirstMatch(list, name) is not null;

    public static (bool Ok, string Message) TryAdd(List<string> list, string? entry)
    {
        var e = (entry ?? string.Empty).Trim();
        // Entry errors are reported before the duplicate and size checks, so a malformed entry
        // gets that message even when the list is full.
        var err = EntryError(e);
        if (err != null) return (false, "Eklenmedi: " + err);
        if (list.Any(x => string.Equals(x.Trim(), e, StringComparison.OrdinalIgnoreCase)))
            return (false, $"Eklenmedi: '{e}' zaten listede.");
        // Same cap the Save-time validator enforces — otherwise the panel grows
        // lists that are guaranteed to be rejected on save.
        if (list.Count >= UnionPartySettings.MaxEntries)
            return (false, $"Eklenmedi: liste dolu (en çok {UnionPartySettings.MaxEntries} girdi).");
        list.Add(e);
        return (true, $"'{e}' eklendi.");
    }

    /// <summary>
    /// Rewrites <paramref name="old"/> to <paramref name="entry"/> in place, so
    /// fixing one typo no longer means removing and retyping the whole entry.
    /// </summary>
    public static (bool Ok, string Message) TryReplace(List<string> list, string? old, string? entry)
    {
        var idx = old is null ? -1 : list.FindIndex(x =>
            string.Equals(x.Trim(), old.Trim(), StringComparison.OrdinalIgnoreCase));
        if (idx < 0) return (false, "Değiştirilmedi: önce listeden bir girdi seçin.");

        var e = (entry ?? string.Empty).Trim();
        var err = EntryError(e);
        if (err != null) return (false, "Değiştirilmedi: " + err);

        // Renaming onto another entry would silently drop one of the two.
        if (list.Where((_, i) => i != idx)
                .Any(x => string.Equals(x.Trim(), e, StringComparison.OrdinalIgnoreCase)))
            return (false, $"Değiştirilmedi: '{e}' listede zaten var.");

        var prev = list[idx];
        // The edited index is excluded from the duplicate check, so a case-only change such as
        // "bob" to "Bob" is stored. Only byte-identical text is refused.
        if (string.Equals(prev, e, StringComparison.Ordinal))
            return (false, "Değiştirilmedi: yazı aynı.");
        list[idx] = e;
        return (true, $"'{prev}' → '{e}' olarak değiştirildi.");
    }

    public static (bool Ok, string Message) Remove(List<string> list, string? entry)
    {
        // Removes only the first trimmed, case-insensitive match.
        var idx = entry is null ? -1 : list.FindIndex(x =>
            string.Equals(x.Trim(), entry.Trim(), StringComparison.OrdinalIgnoreCase));
        if (idx < 0) return (false, "Silinmedi: önce listeden bir girdi seçin.");
        var removed = list[idx];
        list.RemoveAt(idx);
        return (true, $"'{removed}' silindi.");
    }
}
