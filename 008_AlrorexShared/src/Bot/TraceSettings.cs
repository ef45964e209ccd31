using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Alrorex.Shared.Bot;

/// <summary>
/// Player tracing settings: which player to follow, how closely, what to do on the way
/// and how long the player may be missing before tracing stops.
/// </summary>
public sealed record TraceSettings
{
    /// <summary>Player to trace.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Follow distance.</summary>
    public double Distance { get; set; } = 8;

    /// <summary>Attack monsters while tracing.</summary>
    public bool AttackMonsters { get; set; } = false;

    /// <summary>Kill the monsters around before starting a trace.</summary>
    public bool KillAllBeforeTracing { get; set; } = false;

    /// <summary>Use buff skills on yourself while tracing.</summary>
    public bool Buffs { get; set; } = false;

    /// <summary>Use party buff skills while tracing.</summary>
    public bool PartyBuffs { get; set; } = false;

    /// <summary>Pick up items from the ground while tracing.</summary>
    public bool Pick { get; set; } = false;

    /// <summary>
    /// Seconds the traced player may be missing before tracing gives up.
    /// </summary>
    public int LostSeconds { get; set; } = 60;

    /// <summary>Range checks for the trace settings.</summary>
    public void Validate(List<string> errors)
    {
        // Both bounds are inclusive: 1 and 100 pass, while 0.5 and 100.5 are reported.
        if (Distance is < 1 or > 100)
            errors.Add($"Takip uzaklığı 1–100 olmalı (şu an {Distance}).");
        // Inclusive range; the default of 60 lies inside it.
        if (LostSeconds is < 5 or > 3600)
            errors.Add($"Takip kayıp süresi 5–3600 sn olmalı (şu an {LostSeconds}).");
    }
}

/// <summary>
/// Chat settings: the list of blocked senders.
/// </summary>
public sealed record ChatSettings
{
    /// <summary>Most entries the block list may hold.</summary>
    public const int MaxEntries = 200;

    /// <summary>
    /// Blocked senders: each entry is a regular expression, optionally prefixed with <c>re:</c>,
    /// matched whole and case-insensitively against the sender's name.
    /// </summary>
    public List<string> BlockList { get; set; } = new();

    /// <summary>The part of an entry after the <c>re:</c> marker.</summary>
    public static string Pattern(string entry)
    {
        var t = entry.Trim();
        // Trimmed before the prefix test, which is case-sensitive: "  re:a.*  " gives "a.*", while
        // "RE:a" keeps the whole text as the pattern.
        return t.StartsWith("re:", StringComparison.Ordinal) ? t[3..] : t;
    }

    /// <summary>True when the sender matches a block entry (anchored, case-insensitive; 50 ms cap on regexes).</summary>
    public bool IsBlocked(string sender)
    {
        // A blank sender is never blocked, whatever the entries.
        if (string.IsNullOrWhiteSpace(sender) || BlockList.Count == 0) return false;
        var s = sender.Trim();
        foreach (var entry in BlockList)
        {
            var pattern = Pattern(entry);
            // Blank entries and a bare "re:" are skipped.
            if (pattern.Length == 0) continue;
            try
            {
                // The group keeps alternation inside the anchors: "a|b" becomes "^(?:a|b)$". An
                // entry "bob" blocks "Bob" but not "bobby".
                if (System.Text.RegularExpressions.Regex.IsMatch(s, "^(?:" + pattern + ")$",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase
                        | System.Text.RegularExpressions.RegexOptions.CultureInvariant, RegexTimeout))
                    return true;
            }
            catch (System.Text.RegularExpressions.RegexMatchTimeoutException) { /* treat timeouts as no-match */ }
            catch (ArgumentException) { /* invalid pattern: no match */ }
        }
        return false;
    }

    /// <summary>
    /// True when a whisper notification (<c>"Fısıltı"</c>, text <c>"&lt;sender&gt;: &lt;text&gt;"</c>)
    /// comes from a blocked sender.
    /// </summary>
    public bool HidesNotification(string kind, string text)
    {
        if (kind != "Fısıltı" || BlockList.Count == 0) return false;
        // Splits at the first ": "; sep > 0 also rejects text with no separator or an empty
        // sender.
        int sep = text.IndexOf(": ", StringComparison.Ordinal);
        return sep > 0 && IsBlocked(text[..sep]);
    }

    /// <summary>Null when <paramref name="entry"/> is usable; otherwise why it isn't.</summary>
    public static string? EntryError(string entry)
    {
        var pattern = Pattern(entry);
        if (pattern.Length == 0) return "boş girdi";
        // A length over 100 keeps the 20-character slice always in range.
        if (pattern.Length > 100) return "'" + pattern[..20] + "…' 100 karakterden uzun";
        try
        {
            // Built with the same anchored form and options as IsMatch, so a syntax error surfaces
            // here as ArgumentException.
            _ = new System.Text.RegularExpressions.Regex(
                "^(?:" + pattern + ")$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
                | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
                RegexTimeout);
            return null;
        }
        catch (ArgumentException ex)
        {
            return "geçersiz düzenli ifade '" + entry + "': " + ex.Message;
        }
    }

    /// <summary>Checks the entry count and every entry.</summary>
    internal void Validate(List<string> e)
    {
        // The count check does not stop the per-entry checks; every problem is reported.
        if (BlockList.Count > MaxEntries) e.Add($"Sohbet › Engelle: en çok {MaxEntries} girdi olabilir.");
        foreach (var entry in BlockList)
        {
            var error = EntryError(entry);
            if (error != null)
                e.Add("Sohbet › Engelle: " + error + ".");
        }
    }

    /// <summary>Short regex evaluation cap.</summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(50);
}
