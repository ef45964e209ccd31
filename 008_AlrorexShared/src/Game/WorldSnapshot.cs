namespace Alrorex.Shared.Game;

/// <summary>One full read of the running client's world state.
/// Up-to-the-point-in-time copy, not a stream. Every field besides Utc and Character is best-effort:
/// a missing piece (empty list, null number) means that struct's memory couldn't be read this snapshot.</summary>
public sealed record WorldSnapshot
{
    /// <summary>When the snapshot was taken, on the client's machine.</summary>
    public DateTime Utc { get; init; } = DateTime.UtcNow;

    /// <summary>Bumped every time the underlying world changes (a tick, a zoneover, an action). A poller can skip a snapshot whose
    /// Revision didn't move. 0 before the first tick.</summary>
    public long Revision { get; init; }

    /// <summary>The character's core: id, job, level, hp/sp, mastery, stat points, position, inventory count.</summary>
    public CharacterView Character { get; init; } = null!;

    /// <summary>Max inventory slots (0 if unknown).</summary>
    public byte InventoryCapacity { get; init; }

    /// <summary>Inventory slots currently free, when known. (Older clients omitted this; treat null as unknown.)</summary>
    public int? InventoryFree { get; init; }

    /// <summary>Inventory slots that currently hold an item.</summary>
    public IReadOnlyList<ItemView> Inventory { get; init; } = Array.Empty<ItemView>();

    /// <summary>Equipped slots.</summary>
    public IReadOnlyList<ItemView> Equipment { get; init; } = Array.Empty<ItemView>();

    /// <summary>Worn costume/avatar slots (the "Avatar" tab). These live in their own slot range, separate from regular equipment.</summary>
    public IReadOnlyList<ItemView> Avatars { get; init; } = Array.Empty<ItemView>();

    /// <summary>Skill tree entries the character has learned (name, level, cooldown).</summary>
    public IReadOnlyList<SkillView> Skills { get; init; } = Array.Empty<SkillView>();

    /// <summary>Weapon-mastery entries (weapon type id and level).</summary>
    public IReadOnlyList<MasteryView> Masteries { get; init; } = Array.Empty<MasteryView>();

    /// <summary>Active timed buffs/debuffs on the player (when a buff list is present).</summary>
    public IReadOnlyList<BuffView> Buffs { get; init; } = Array.Empty<BuffView>();

    /// <summary>Entities currently nearby (the player's entity list).</summary>
    public IReadOnlyList<EntityView> Entities { get; init; } = Array.Empty<EntityView>();

    /// <summary>Party list snapshot, plus the party GUID for follower-side duplicate detection.</summary>
    public PartyView Party { get; init; } = new(0, 0, string.Empty, Array.Empty<PartyMemberView>());

    /// <summary>Summoned pets (the character's COS list): a small live summary of each.</summary>
    public IReadOnlyList<CosView> Pets { get; init; } = Array.Empty<CosView>();

    /// <summary>The player's raw pet inventory items.</summary>
    public IReadOnlyList<PetItemView> PetItems { get; init; } = Array.Empty<PetItemView>();

    /// <summary>Recent outgoing actions the core processed.</summary>
    public IReadOnlyList<ActionView> RecentActions { get; init; } = Array.Empty<ActionView>();

    /// <summary>Who's hitting us/our party.</summary>
    public IReadOnlyList<AttackLogView> AttackLog { get; init; } = Array.Empty<AttackLogView>();

    /// <summary>Per-stage warnings from the snapshot build (which fields were missing and why). Empty when all stages succeeded.</summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    /// <summary>Client-read warehouse contents (items + gold). Empty, with StorageLoaded false,
    /// until the client has the warehouse open; treat like "no snapshot yet" when StorageLoaded is false.</summary>
    public bool StorageLoaded { get; init; }

    /// <summary>Warehouse slot capacity, when known.</summary>
    public int StorageCapacity { get; init; }

    /// <summary>Warehouse gold balance, when known.</summary>
    public ulong StorageGold { get; init; }

    /// <summary>Items in the warehouse (when <see cref="StorageLoaded"/>).</summary>
    public IReadOnlyList<ItemView> Storage { get; init; } = Array.Empty<ItemView>();

    /// <summary>Client-read character stat block, when available.</summary>
    public StatsView? Stats { get; init; }

    /// <summary>Recent chat (whispers, guild, party, etc.) as shown in the game log.</summary>
    public IReadOnlyList<ChatView> Chat { get; init; } = Array.Empty<ChatView>();

    /// <summary>Recent center-screen / notice text, when the client exposes them.</summary>
    public IReadOnlyList<NotificationView> Notifications { get; init; } = Array.Empty<NotificationView>();

    /// <summary>Echo of the request id from the most recent inventory change request, so the bot can tell a response to its
    /// latest request from a stale one. Null when no inventory change request has ever been issued this session (or before its result arrives).</summary>
    public Guid? InventoryRequestId { get; init; }

    /// <summary>Outcome of recent hotbar scroll use() actions.</summary>
    public IReadOnlyList<ScrollUseView> ScrollUses { get; init; } = Array.Empty<ScrollUseView>();

    /// <summary>
    /// Starts as an empty view rather than null, so readers can use it even when the guild could
    /// not be read.
    /// </summary>
    public GuildView Guild { get; init; } = new();

    /// <summary>
    /// Empty default view when the academy could not be read this snapshot.
    /// </summary>
    public AcademyView Academy { get; init; } = new();

    /// <summary>
    /// Empty default view when navigation status could not be read this snapshot.
    /// </summary>
    public NavigationStatusView Navigation { get; init; } = new();

    public PartyExtrasView PartyExtras { get; init; } = new();

    /// <summary>
    /// The record's generated equality compares list properties by reference, so two snapshots
    /// holding equal entries in different arrays are not equal; Revision is the cheaper change
    /// check.
    /// </summary>
    public IReadOnlyList<TaxiCustomerView> Taxi { get; init; } = Array.Empty<TaxiCustomerView>();

    /// <summary>
    /// Per-pet detail, kept apart from the Pets summary list. It is empty when this stage could not
    /// be read.
    /// </summary>
    public IReadOnlyList<PetStatusView> PetDetails { get; init; } = Array.Empty<PetStatusView>();

    public IReadOnlyList<PetEventView> PetEvents { get; init; } = Array.Empty<PetEventView>();

    /// <summary>
    /// Null means the id could not be read this snapshot. It does not mean the id is zero.
    /// </summary>
    public uint? PlayerJid { get; init; }

    /// <summary>Dropped-item entities discovered nearby for pickup.</summary>
    public IReadOnlyList<GroundItemView> PickupGround { get; init; } = Array.Empty<GroundItemView>();
    /// <summary>
    /// Empty default view when no stall was read this snapshot.
    /// </summary>
    public StallView Stall { get; init; } = new(StallState.Closed, string.Empty);

    /// <summary>Consolidated buyer/seller trade view. Legacy TradeRequests remains as a compatibility pivot for old consumers.</summary>
    public TradeView Trade { get; init; } = new(TradeState.None, 0, string.Empty, default, 0);

    /// <summary>
    /// Kept for consumers that predate Trade. It is a separate property, so the builder has to fill
    /// it alongside Trade.
    /// </summary>
    public IReadOnlyList<TradeRequestView> TradeRequests { get; init; } = Array.Empty<TradeRequestView>();

    /// <summary>
    /// A with-expression copies this reference, so a derived snapshot shares the same training view
    /// instance.
    /// </summary>
    public TrainingStatusView Training { get; init; } = new();

    /// <summary>
    /// Unlike the other view properties this one has no initializer, so it holds its type's default
    /// value until the snapshot builder sets it.
    /// </summary>
    public UnionPartyView UnionParty { get; init; }
}
