/*
 * Turns guild codes and bitmasks into display labels and defines immutable records for academy,
 * party and navigation state. GuildText's static methods each take a raw byte or uint and return
 * one string, falling back to the numeric code when no label applies. The records use init-only
 * properties whose collection defaults are empty rather than null, so a section left out of the
 * published data still reads as empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alrorex.Shared.Game;

/// <summary>Permission bits and labels deliberately remain split so callers can use the mask as evidence
/// without confusing it with proof of a specific guild function.</summary>
public static class GuildText
{
    /// <summary>
    /// Scanned in array order, so labels come out lowest bit first.
    /// </summary>
    private static readonly (uint Bit, string Label)[] PermissionBits =
    [
        (1u, "davet"),
        (2u, "Withdraw (üye çıkarma?)"),
        (4u, "birlik"),
        (8u, "depo"),
        (16u, "duyuru"),
    ];

    public static string Class(byte code) => code switch
    {
        0 => "Lider",
        5 => "Yardımcı lider",
        10 => "Üye",
        _ => $"kod {code}",
    };

    public static string Permissions(uint bits)
    {
        // Zero and all-ones return early, so uint.MaxValue never lists individual labels or
        // unknown bits.
        if (bits == 0u) return "yok";
        if (bits == uint.MaxValue) return "tümü";

        var parts = PermissionBits.Where(p => (bits & p.Bit) != 0u).Select(p => p.Label).ToList();
        // This mask must stay in step with the table above; for 0x23 the result is the labels for
        // bits 1 and 2 plus "bilinmeyen 0x20".
        uint unknown = bits & ~(1u | 2u | 4u | 8u | 16u);
        if (unknown != 0u) parts.Add($"bilinmeyen 0x{unknown:X}");
        return string.Join(", ", parts);
    }

    public static string Siege(byte value)
    {
        // Unlike Permissions, named bits here have no all-ones shortcut.
        if (value == 0) return "yok";
        var named = new (byte Bit, string Label)[]
        {
            (1, "komutan"),
            (2, "yardımcı komutan"),
            (4, "kale savaşı yöneticisi"),
            (8, "üretim yöneticisi"),
            (16, "eğitim yöneticisi"),
            (32, "mühendis"),
        };
        // Unnamed bits are dropped when any named bit is present (65 gives only "komutan"); "kod"
        // appears only when no named bit matches (64 gives "kod 64").
        var parts = named.Where(n => (value & n.Bit) != 0).Select(n => n.Label).ToList();
        return parts.Count == 0 ? $"kod {value}" : string.Join(", ", parts);
    }

    /// <summary>
    /// Codes other than 5, 6 and 9 fall back to the numeric form.
    /// </summary>
    public static string InviteType(byte type) => type switch
    {
        5 => "Guild daveti",
        6 => "Guild birliği (union) daveti",
        9 => "Akademi daveti",
        _ => $"davet türü {type}",
    };
}

/// <summary>Academy state is published by the C agent without making its exploratory members
/// required to deploy in lockstep. Older deployments simply omit the section.</summary>
public sealed record AcademyView
{
    public DateTime? InfoUtc { get; init; }
    public int InfoCount { get; init; }
    public int InfoBytes { get; init; }
    public string InfoRawHead { get; init; } = string.Empty;
    public IReadOnlyList<SocialInviteView> Invites { get; init; } = Array.Empty<SocialInviteView>();
}

/// <summary>Compatible with agents that do not yet publish party companion state.</summary>
public sealed record PartyExtrasView
{
    public PartyInviteView? Invite { get; init; }
    public DateTime? InviteExpiredUtc { get; init; }
    public PartyMatchingOwnView? MatchingEntry { get; init; }
    public PartyMatchingPageView? MatchingPage { get; init; }
    public PartyMatchingRequestView? MatchingRequest { get; init; }
    public string? MatchingNote { get; init; }
    public IReadOnlyList<PartyDepartureView> Departures { get; init; } = Array.Empty<PartyDepartureView>();
    public byte? PartyType { get; init; }
    public IReadOnlyList<PartyMemberInfoView> Members { get; init; } = Array.Empty<PartyMemberInfoView>();
    public PartyLeaderChangeView? LeaderChange { get; init; }
    public IReadOnlyList<PartyOutgoingInviteView> OutgoingInvites { get; init; } = Array.Empty<PartyOutgoingInviteView>();
}

public sealed record NavigationStatusView
{
    /// <summary>
    /// Defaults to the construction time when the publisher supplies no timestamp.
    /// </summary>
    public DateTime Utc { get; init; } = DateTime.UtcNow;
    public string MapStatus { get; init; } = string.Empty;
    public int Obstacles { get; init; }
    public IReadOnlyList<ObstacleView> Recent { get; init; } = Array.Empty<ObstacleView>();
    public string LastWalk { get; init; } = string.Empty;
    public string LastWalkKind { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty dictionary, so lookups on an absent section find no keys instead of
    /// failing on null.
    /// </summary>
    public IReadOnlyDictionary<string, int> Totals { get; init; } = new Dictionary<string, int>();
}

public sealed record ObstacleView(
    double X,
    double Y,
    bool Dungeon,
    string Reason,
    int Hits,
    int AgeSeconds);
