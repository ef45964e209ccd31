using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Alrorex.Shared.Bot;

/// <summary>
/// Incoming party invite acceptance plus the outgoing auto-invite list, one
/// panel.
/// </summary>
public sealed record PartySettings
{
    /// <summary>Regex matching budget per candidate in the engine.</summary>
    public static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(50);

    /// <summary>How long a party invitation stays answerable.</summary>
    public static readonly TimeSpan InviteLifetime = TimeSpan.FromSeconds(30);

    /// <summary>Per-candidate regex budget when the UI thread scans a list.</summary>
    public static readonly TimeSpan UiRegexTimeout = TimeSpan.FromMilliseconds(15);

    /// <summary>Shared budget for one UI pass, checked before each candidate.</summary>
    public static readonly TimeSpan UiRegexBudget = TimeSpan.FromMilliseconds(120);

    /// <summary>Acceptance delay ceiling: leaves at least five seconds before
    /// expiry for the reply to arrive after the delay.</summary>
    public const int MaxAcceptDelaySeconds = 25;

    /// <summary>Cap on list entries.</summary>
    public const int MaxListEntries = 200;

    // `Accept`/`Invite` are the effective values. The explicit choice fields keep
    // the radio selection independently of the enabled state.
    public AcceptPolicy Accept { get; set; } = AcceptPolicy.All;
    public InvitePolicy Invite { get; set; } = InvitePolicy.All;
    public AcceptPolicy? AcceptChoice { get; set; }
    public InvitePolicy? InviteChoice { get; set; }
    /// <summary>
    /// The radio stays meaningful while the feature is off: with Accept at None it shows the
    /// remembered choice. Only a remembered ListOnly survives; null or any other value shows All.
    /// </summary>
    [JsonIgnore]
    public AcceptPolicy AcceptRadio => Accept == AcceptPolicy.None
        ? (AcceptChoice == AcceptPolicy.ListOnly ? AcceptPolicy.ListOnly : AcceptPolicy.All)
        : Accept;
    [JsonIgnore]
    public InvitePolicy InviteRadio => Invite == InvitePolicy.None
        ? (InviteChoice == InvitePolicy.ListOnly ? InvitePolicy.ListOnly : InvitePolicy.All)
        : Invite;
    public void SetAcceptEnabled(bool enabled)
    {
        // Read the radio before writing Accept. Once Accept is None, the radio falls back to
        // AcceptChoice, which may still be null or stale.
        var choice = AcceptRadio;
        AcceptChoice = choice;
        Accept = enabled ? choice : AcceptPolicy.None;
    }
    public void SetInviteEnabled(bool enabled)
    {
        var choice = InviteRadio;
        InviteChoice = choice;
        Invite = enabled ? choice : InvitePolicy.None;
    }
    public void SetAcceptRadio(AcceptPolicy choice)
    {
        // None is not a radio option; disabling goes only through SetAcceptEnabled. While
        // disabled, a radio pick is remembered but Accept stays None.
        if (choice == AcceptPolicy.None) return;
        AcceptChoice = choice;
        if (Accept != AcceptPolicy.None) Accept = choice;
    }
    public void SetInviteRadio(InvitePolicy choice)
    {
        // Same rule as SetAcceptRadio: while Invite is None, only the remembered choice changes.
        if (choice == InvitePolicy.None) return;
        InviteChoice = choice;
        if (Invite != InvitePolicy.None) Invite = choice;
    }
    public int InviteDelaySeconds { get; set; } = 30;
    public int AcceptDelaySeconds { get; set; }
    public List<string> AcceptList { get; set; } = new();
    public List<string> InviteList { get; set; } = new();
    /// <summary>Player names treated as valid party leaders.</summary>
    public List<string> LeaderList { get; set; } = new();
    /// <summary>
    /// This has no effect with an empty LeaderList: LeaderRuleActive requires at least one leader.
    /// </summary>
    public bool LeaveIfNoLeader { get; set; }
    public PartyLeaderMode LeaderMode { get; set; } = PartyLeaderMode.Both;
    /// <summary>Restricts party automation to the training area.</summary>
    public bool InviteOnlyInTrainingArea { get; set; }

    /// <summary>Override for accepting; `null` defers to
    /// <see cref="InviteOnlyInTrainingArea"/>.</summary>
    public bool? AcceptOnlyInTrainingArea { get; set; }
    /// <summary>Accept an invitation from another account on the **same computer**,
    /// regardless of the accept policy.</summary>
    public bool AcceptSameComputerAccounts { get; set; }
    /// <summary>Invite the same-computer accounts regardless of the invite policy.</summary>
    public bool InviteSameComputerAccounts { get; set; }
    public List<string> SameComputerCharacters { get; set; } = new();
    /// <summary>Party type flags: shared experience, default on.</summary>
    public bool ExpShared { get; set; } = true;
    public bool ItemShared { get; set; }
    public bool AnyoneCanInvite { get; set; }
    /// <summary>Reject an invitation from a player not on the accept list.
    /// `null` follows the accept mode.</summary>
    public bool? RefuseUnlisted { get; set; }
    public PartyMatchingSettings Matching { get; set; } = new();
    public TaxiSettings Taxi { get; set; } = new();

    /// <summary>
    /// Unset means refuse exactly when the accept mode is ListOnly. An explicit false keeps
    /// ListOnly from refusing.
    /// </summary>
    [JsonIgnore]
    public bool RefusesUnlisted => RefuseUnlisted ?? Accept == AcceptPolicy.ListOnly;

    /// <summary>
    /// Unset follows the invite-side training area setting.
    /// </summary>
    [JsonIgnore]
    public bool AcceptsOnlyInTrainingArea => AcceptOnlyInTrainingArea ?? InviteOnlyInTrainingArea;

    /// <summary>True if any party feature is switched on.</summary>
    [JsonIgnore]
    public bool AnyEnabled =>
        Accept != AcceptPolicy.None || Invite != InvitePolicy.None || LeaveIfNoLeader
        || AcceptSameComputerAccounts || InviteSameComputerAccounts || RefuseUnlisted == true || Matching.AnyEnabled
        || Taxi.Enabled;

    /// <summary>Party type bits: `1 exp / 2 item / 4 anyone`.</summary>
    [JsonIgnore]
    public byte PartyType => TypeOf(ExpShared, ItemShared, AnyoneCanInvite);

    /// <summary>
    /// Example: experience and anyone-can-invite give 1 | 4 = 5, so MaxMembers(5) is 8. Item
    /// sharing alone gives 2, so capacity is 4.
    /// </summary>
    public static byte TypeOf(bool expShared, bool itemShared, bool anyoneCanInvite)
        => (byte)((expShared ? 1 : 0) | (itemShared ? 2 : 0) | (anyoneCanInvite ? 4 : 0));

    /// <summary>Party capacity: eight with the experience bit set, otherwise four.</summary>
    public static int MaxMembers(byte partyType) => (partyType & 1) != 0 ? 8 : 4;

    /// <summary>Leader gating is active only with a non-empty leader list.</summary>
    [JsonIgnore]
    public bool LeaderRuleActive => LeaveIfNoLeader && LeaderList.Count > 0;

    /// <summary>Whether a name is on the accept list, the leader list, or the
    /// same-computer list when that switch is on.</summary>
    public bool IsListed(string name)
        => Matches(AcceptList, name) || Matches(LeaderList, name)
           || AcceptSameComputerAccounts && Matches(SameComputerCharacters, name);

    /// <summary>Whether this policy accepts the named inviter. `All` accepts
    /// anyone; `ListOnly` accepts a name on the accept or leader list; a
    /// same-computer account is accepted when the dedicated switch says so.</summary>
    public bool ShouldAccept(string name)
        => Accept == AcceptPolicy.All
           || Accept == AcceptPolicy.ListOnly && (Matches(AcceptList, name)
                                                  || Matches(LeaderList, name))
           || AcceptSameComputerAccounts && Matches(SameComputerCharacters, name);

    /// <summary>The leader gate is in force and the inviter is not on the leader
    /// list.</summary>
    public bool LeaderRuleBlocksAccept(string inviter)
        => LeaderRuleActive
           && LeaderMode == PartyLeaderMode.Both
           && !Matches(LeaderList, inviter);

    /// <summary>Whether this policy invites the named player.</summary>
    public bool ShouldInvite(string name)
        => Invite == InvitePolicy.All
           || Invite == InvitePolicy.ListOnly && Matches(InviteList, name)
           || InviteSameComputerAccounts && Matches(SameComputerCharacters, name);

    internal void Validate(List<string> e)
    {
        // The default of 30 lies inside 5–3600. An accept delay of 0, the default, is valid.
        if (InviteDelaySeconds is < 5 or > 3600)
            e.Add("Parti: davet gecikmesi 5–3600 sn olmalı.");
        // Accept delay must stay below the ceiling: the server drops an
        // unanswered invitation ~30 s after it was sent.
        if (AcceptDelaySeconds is < 0 or > MaxAcceptDelaySeconds)
            e.Add($"Parti: kabul gecikmesi 0–{MaxAcceptDelaySeconds} sn olmalı (sunucu yanıtlanmayan daveti ~30 sn sonra düşürür).");
        // Report every broken entry, not only the first one.
        foreach (var entry in AcceptList.Concat(InviteList).Concat(LeaderList))
        {
            // The lists are concatenated, so an invalid entry present in two lists is reported
            // twice.
            var entryError = EntryError(entry);
            if (entryError is not null) e.Add("Parti listesi: " + entryError);
        }
        // A list policy with nothing to match is a switch that looks armed and
        // acts on no one.
        if (Accept == AcceptPolicy.ListOnly && AcceptList.Count == 0 && LeaderList.Count == 0 && !AcceptSameComputerAccounts)
            e.Add("Parti: 'listeyi kabul et' seçili ama kabul listesi boş.");
        // Unlike accept, the leader list does not count here, because ShouldInvite never consults
        // it.
        if (Invite == InvitePolicy.ListOnly && InviteList.Count == 0 && !InviteSameComputerAccounts)
            e.Add("Parti: 'listeyi davet et' seçili ama davet listesi boş.");
        if (LeaveIfNoLeader && LeaderList.Count == 0)
            e.Add("Parti: 'lider yoksa ayrıl' için lider listesi boş.");
        // Enums read from JSON can hold numbers with no named member; those are reported rather
        // than acted on.
        if (!Enum.IsDefined(LeaderMode)) e.Add("Parti: lider kuralı türü geçersiz.");
        if (AcceptChoice is { } acceptChoice && !Enum.IsDefined(acceptChoice)
            || InviteChoice is { } inviteChoice && !Enum.IsDefined(inviteChoice))
            e.Add("Parti: kabul/davet seçimi geçersiz.");
        // Sub-settings append to the same list, so one pass gathers every error.
        Matching.Validate(e);
        Taxi.Validate(e);
    }

    /// <summary>Advisory for a valid regex entry that may be too slow: it is
    /// probed against a few inputs with the UI deadline.</summary>
    public static string? EntryWarning(string entry)
    {
        // Plain names and broken patterns get no warning; broken patterns are already reported by
        // EntryError.
        if (!entry.StartsWith("re:", StringComparison.Ordinal) || EntryError(entry) is not null)
            return null;
        // Each probe is a long repetitive run with a different trailing character. Patterns that
        // backtrack heavily tend to hit the 15 ms limit on these.
        var probes = new[]
        {
            new string('a', 28) + "!",
            new string('A', 14) + "_1" + new string('a', 14) + "#",
            "Ab_" + new string('9', 25) + "-",
        };
        foreach (var probe in probes)
        {
            try { Regex.IsMatch(probe, entry[3..], RegexOptions.CultureInvariant, UiRegexTimeout); }
            catch (RegexMatchTimeoutException)
            {
                // The first probe that times out produces the warning; the remaining probes are
                // skipped.
                return $"'{entry}' çok yavaş çalışabilir (deneme {UiRegexTimeout.TotalMilliseconds:0} ms'yi aştı); motor {RegexTimeout.TotalMilliseconds:0} ms'de keser ve o adla eşleşme yok sayılır.";
            }
        }
        return null;
    }

    /// <summary>First regex-aware match with a shared UI ceiling. When the
    /// ceiling is reached or a regex times out, <paramref name="incomplete"/> is
    /// set. Plain names stay on the cheap comparer path.</summary>
    public static string? FirstMatchBounded(
        IEnumerable<string> list, string name, System.Diagnostics.Stopwatch budget, out bool incomplete)
    {
        incomplete = false;
        foreach (var entry in list)
        {
            // The budget is checked only before each entry, so one regex can still run past it.
            // Example: at 119 ms a 15 ms pattern ends near 134 ms. The stopwatch belongs to the
            // caller and is never reset here.
            if (budget.Elapsed > UiRegexBudget) { incomplete = true; return null; }
            if (entry.StartsWith("re:", StringComparison.Ordinal))
            {
                try
                {
                    // The pattern is unanchored and case-sensitive unless it says otherwise.
                    // "re:abc" admits any name containing "abc".
                    if (Regex.IsMatch(name, entry[3..], RegexOptions.CultureInvariant, UiRegexTimeout))
                        return entry;
                }
                catch (RegexMatchTimeoutException)
                {
                    // A timed-out entry does not stop the scan. A later hit is still returned,
                    // with incomplete left true.
                    incomplete = true;
                }
                catch (ArgumentException)
                {
                    // A malformed entry must not look like a hit or break the pass.
                }
                continue;
            }
            // Only the entry is trimmed, not the name, and the comparison ignores case. The prefix
            // check above is ordinal, so "RE:x" is a plain name.
            if (string.Equals(entry.Trim(), name, StringComparison.OrdinalIgnoreCase))
                return entry;
        }
        return null;
    }

    /// <summary>Why an entry is broken, or null if valid. Only `re:` entries can
    /// be malformed; such a pattern is rejected loudly instead of silently
    /// matching nobody.</summary>
    public static string? EntryError(string entry)
    {
        if (!entry.StartsWith("re:", StringComparison.Ordinal)) return null;
        // The pattern is compiled only to surface a parse error. The text after "re:" is taken
        // untrimmed, so a leading space becomes part of the pattern.
        try { _ = new Regex(entry[3..], RegexOptions.CultureInvariant, RegexTimeout); return null; }
        catch (ArgumentException ex) { return "geçersiz düzenli ifade '" + entry + "': " + ex.Message; }
    }

    /// <summary>Plain entries compare case-insensitively and exactly; `re:`
    /// entries are regular expressions with their own time budget.</summary>
    public static bool Matches(IEnumerable<string> list, string name)
        => FirstMatch(list, name) is not null;

    /// <summary>The first entry that admits the name, or null.</summary>
    public static string? FirstMatch(IEnumerable<string> list, string name)
    {
        foreach (var entry in list)
        {
            if (entry.StartsWith("re:", StringComparison.Ordinal))
            {
                try
                {
                    // Hitting the 50 ms engine limit counts as no match for this entry only; later
                    // entries are still tried. List order decides which entry is returned.
                    if (Regex.IsMatch(name, entry[3..], RegexOptions.CultureInvariant, RegexTimeout))
                        return entry;
                }
                catch (RegexMatchTimeoutException) { /* this entry matches nobody */ }
                catch (ArgumentException)
                {
                    // A malformed entry must never break the pass or look like a hit.
                }
                continue;
            }
            if (string.Equals(entry.Trim(), name, StringComparison.OrdinalIgnoreCase))
                return entry;
        }
        return null;
    }
}
