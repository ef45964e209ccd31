using System.Linq;

namespace Alrorex.Shared.Bot;

/// <summary>Union party recruitment policy: which party type to demand, who to invite, and who to accept (name lists + exp share).</summary>
public sealed record UnionPartySettings
{
    /// <summary>
    /// Shared with UnionNameRules.TryAdd, so the editor refuses a 201st entry instead of building a
    /// list that fails Validate on save.
    /// </summary>
    public const int MaxEntries = 200;
    public const int MaxEntryLength = 64;

    /// <summary>
    /// Inclusive bounds: 10 and 3600 pass Validate, while 9 or 3601 add an error.
    /// </summary>
    public const int MinInviteDelaySeconds = 10;
    public const int MaxInviteDelaySeconds = 3600;

    public bool AcceptInvites { get; set; }
    public bool RefuseUnlisted { get; set; }
    public bool InviteListed { get; set; }

    public List<string> InviteList { get; set; } = [];
    public List<string> AcceptList { get; set; } = [];

    public UnionPartyType PartyType { get; set; } = UnionPartyType.ExpFreeItemShared;

    /// <summary>Seconds between consecutive union invites from the same party (human-ish pacing).</summary>
    public int InviteDelaySeconds { get; set; } = 60;

    /// <summary>
    /// Derived from the three switches, so it is kept out of the JSON and cannot disagree with them
    /// after a load.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool AnyEnabled => AcceptInvites || InviteListed || RefuseUnlisted;

    // ── matching (delegates to the shared regex + exact name-rule engine) ──

    public bool IsAcceptListed(string? name) => UnionNameRules.Matches(AcceptList, name);
    public bool IsInviteListed(string? name) => UnionNameRules.Matches(InviteList, name);

    /// <summary>
    /// Needs both the switch and a list match. A null or blank name never matches, so it is never
    /// accepted.
    /// </summary>
    public bool ShouldAccept(string? name) => AcceptInvites && IsAcceptListed(name);
    public bool ShouldInvite(string? name) => InviteListed && IsInviteListed(name);

    /// <summary>
    /// Validates the saved settings so a corrupt entry or bad value surfaces at
    /// load / save instead of mis-behaving silently at runtime. Entry rules
    /// (exact name or <c>re:</c> regex, length) are shared with the editors.
    /// </summary>
    public void Validate(List<string> errors)
    {
        if (InviteDelaySeconds is < MinInviteDelaySeconds or > MaxInviteDelaySeconds)
            errors.Add($"Birlik Partisi: davet gecikmesi {MinInviteDelaySeconds}–{MaxInviteDelaySeconds} sn olmalı.");

        if (!Enum.IsDefined(PartyType))
            errors.Add("Birlik Partisi: parti türü geçersiz.");

        // Each list is checked on its own and can add several errors: one for size, one per bad
        // entry and one for duplicates.
        foreach (var (label, list) in (ReadOnlySpan<(string Label, List<string> List)>)
                     [("Davet et", InviteList), ("Kabul", AcceptList)])
        {
            if (list.Count > MaxEntries)
                errors.Add($"Birlik Partisi › {label}: en çok {MaxEntries} girdi olabilir.");

            foreach (var entry in list)
            {
                var reason = UnionNameRules.EntryError(entry);
                if (reason is not null)
                    errors.Add($"Birlik Partisi › {label}: {reason}");
            }

            // Keys are trimmed and compared case-insensitively, as in TryAdd, so " Bob" and "bob"
            // collide. Only the first duplicate group is reported.
            var dup = list.GroupBy(x => x.Trim(), StringComparer.OrdinalIgnoreCase)
                          .FirstOrDefault(g => g.Count() > 1);
            if (dup is not null)
                errors.Add($"Birlik Partisi › {label}: '{dup.Key}' iki kez yazılmış.");
        }

        // Enabled switches become dead config once there are no targets, e.g.
        // after a click-edit that cleared the list — surface it right away
        // rather than the feature developing into a silent no-op.
        if (InviteListed && InviteList.Count == 0)
            errors.Add("Birlik Partisi: 'oyuncuları davet et' açık ama Davet et listesi boş.");
        if (AcceptInvites && AcceptList.Count == 0)
            errors.Add("Birlik Partisi: 'davetleri kabul et' açık ama Kabul listesi boş.");
    }

    /// <summary>
    /// An empty result means the settings are valid.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();
        Validate(errors);
        return errors;
    }
}
