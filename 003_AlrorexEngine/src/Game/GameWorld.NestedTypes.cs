/*
 * Holds the nested data types GameWorld uses to record repair checks and their results, guild and
 * social updates, outgoing party invites, a personal stall and a trade session. The records are
 * immutable result types with derived views. The classes are mutable state holders, with public or
 * internal fields that are updated in place.
 */
using Alrorex.GameData;
using Alrorex.Protocol;
using Alrorex.Shared;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

public sealed partial class GameWorld
{
    // --- Donanım onarımı ---

    public sealed record RepairCheckItem(byte Slot, DurabilityKey Key, string Name, uint Before, uint? Estimate,
        bool Equipped, bool ExpectedRise, bool DroppedThisSession);

    /// <summary>
    /// Items is fixed when the check is created, while Accepted, LateUntilTick and RaisedKeys
    /// change as the check progresses.
    /// </summary>
    public sealed class RepairCheck
    {
        internal bool Accepted;
        /// <summary>
        /// long.MaxValue means no deadline has been set yet, because every real tick value compares
        /// below it.
        /// </summary>
        internal long LateUntilTick = long.MaxValue;
        /// <summary>
        /// A set, so each durability key is recorded at most once, however many rises are seen for
        /// it.
        /// </summary>
        internal readonly HashSet<DurabilityKey> RaisedKeys = [];

        internal RepairCheck(IReadOnlyList<RepairCheckItem> items) => Items = items;

        public IReadOnlyList<RepairCheckItem> Items { get; }
    }

    public sealed record RepairLine(byte Slot, string Name, uint Before, uint After, uint? Estimate,
        DurabilitySource? Learned, string Note)
    {
        /// <summary>
        /// Only a strict increase counts, so After equal to Before is not raised.
        /// </summary>
        public bool Raised => After > Before;
        /// <summary>
        /// For example, Slot 3, Before 10, After 20, Estimate 18 and Note n give "yer 3 Name: 10→20
        /// (hesap 18) — n". When Estimate is null, the bracketed part is left out.
        /// </summary>
        public string Text => $"yer {Slot} {Name}: {Before}→{After}" + (Estimate is { } e ? $" (hesap {e})" : "")
                              + $" — {Note}";
    }

    /// <summary>Deftere geçirilip biten tamircilikle ilgili bulgular (artan ya da kanıtsız).</summary>
    public sealed record RepairReport(IReadOnlyList<RepairLine> Lines)
    {
        /// <summary>
        /// Builds a new filtered list on every access, so it reflects Lines as given and is never
        /// cached.
        /// </summary>
        public IReadOnlyList<RepairLine> Raised => [.. Lines.Where(l => l.Raised)];
        /// <summary>
        /// Excludes raised lines even when they have no learned source, so Raised and Unconfirmed
        /// never share a line.
        /// </summary>
        public IReadOnlyList<RepairLine> Unconfirmed
            => [.. Lines.Where(l => l.Learned is null && !l.Raised)];
    }

    // --- Sosyal durum ---
    private sealed class SocialState
    {
        public System.IO.MemoryStream? InfoChunks;
        public GuildInfoData? Info;
        public DateTime? InfoUtc;
        public int InfoCount, InfoBytes;
        public string? ParseError;
        public int RegionUpdates, UnknownUpdates;
        public string? LastUnknownUpdate;
        public readonly Dictionary<uint, (ushort Mask, DateTime Utc)> Regions = [];
        public GuildEntityUpdate? Self;
        public DateTime? SelfUtc;
        public readonly List<SocialInviteView> Invites = [];
        public DateTime? AcademyUtc;
        public int AcademyCount, AcademyBytes;
        public string AcademyHead = string.Empty;
    }

    /// <summary>
    /// The required fields must be set by the object initializer, while State, DoneUtc and
    /// ErrorCode start at their defaults.
    /// </summary>
    private sealed class OutgoingInvite
    {
        public required long Id;
        public required uint PlayerUniqueId;
        public required string Player;
        public required byte PartyType;
        public required DateTime SentUtc;
        public PartyOutgoingInviteState State;
        public DateTime? DoneUtc;
        public int? ErrorCode;
    }

    private sealed class StallBook
    {
        public bool Active;
        public string Title = string.Empty;
        public StallState State;
        public readonly List<StallEntry> Items = [];
        public bool Selling;
        public readonly List<StallSaleView> Sales = [];
        public int SalesTotal;
        public readonly HashSet<uint> Visitors = [];
        public string? PendingTitle;
        public string LastEvent = string.Empty;
        public string LastPacket = string.Empty;
        public string CloseReason = string.Empty;
        public DateTime StateUtc = DateTime.MinValue;
        public bool AutoActive;
        public string AutoStatus = string.Empty;
        public long Version;
        public bool CloseRequestedByUser, ClosedByUser;
        public DateTime? OpenedUtc, ClosedUtc, SoldOutUtc;
        public bool PauseRequestedByUser, PausedByUser;
    }

    private sealed class TradeSession
    {
        public required uint PartnerUid;
        public required string PartnerName;
        public required DateTime StartedUtc;
        public long Revision;
        public bool WindowOpen;
        /// <summary>
        /// Derived from Final alone, so assigning a final state ends the session even if EndedUtc
        /// stays null.
        /// </summary>
        public bool Active => Final is null;
        public TradeState? Final;
        public DateTime? EndedUtc;
        public List<TradeItemView> Mine = [];
        public List<TradeItemView> Theirs = [];
        public ulong MyGold;
        /// <summary>
        /// Our own gold starts as known, but the partner's gold starts as unknown.
        /// </summary>
        public bool MyGoldKnown = true;
        public ulong TheirGold;
        public bool TheirGoldKnown;
        public bool MyLocked, TheirLocked, MyApproved, TheirApproved;
        public string? MyProblem, TheirProblem;
        public bool CancelRequested;
        public string LastEvent = string.Empty;
        public readonly List<string> Events = [];
    }
}
