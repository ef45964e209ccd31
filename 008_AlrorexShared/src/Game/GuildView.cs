/*
 * Immutable snapshot of one guild's state together with its members, storage and invites, where a
 * changed view is made as a new copy with a with-expression.
 */
namespace Alrorex.Shared.Game;

/// <summary>
/// As a record, two views are equal when every property is equal, but the list properties compare
/// by reference, not by their contents.
/// </summary>
public sealed record GuildView
{
    public GuildMembership Membership { get; init; }
    public string Source { get; init; } = string.Empty;
    public uint GuildId { get; init; }
    public string Name { get; init; } = string.Empty;
    public byte Level { get; init; }
    public uint GatheredSp { get; init; }
    public string NoticeTitle { get; init; } = string.Empty;
    public string Notice { get; init; } = string.Empty;
    public DateTime? InfoUtc { get; init; }
    public int InfoCount { get; init; }
    public int InfoBytes { get; init; }
    public string? ParseError { get; init; }
    public string HeaderRaw { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty array, so it can be enumerated without a null check unless a caller
    /// sets null explicitly; Invites works the same way.
    /// </summary>
    public IReadOnlyList<GuildMemberView> Members { get; init; } = Array.Empty<GuildMemberView>();
    public DateTime? EntityUtc { get; init; }
    public uint? UnionId { get; init; }
    public string Nickname { get; init; }
    public int RegionUpdates { get; init; }
    public int UnknownUpdates { get; init; }
    public string? LastUnknownUpdate { get; init; }
    public GuildStorageView? Storage { get; init; }
    public IReadOnlyList<SocialInviteView> Invites { get; init; } = Array.Empty<SocialInviteView>();
}
