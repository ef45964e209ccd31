using Alrorex.Engine.Game;
using Alrorex.GameData;
using Alrorex.Protocol;
using Alrorex.Shared.Game;
using Alrorex.Stubs.ClientFolder;
using Alrorex.Tests.GameData;
using Xunit;

namespace Alrorex.Tests.Engine;

/// <summary>Sunucu paketleri GameWorld.Handle üzerinden dünya durumuna ve anlık görüntüye ulaşır.</summary>
public class WorldRulesTests
{
    /// <summary>
    /// Empty reference tables, so nothing is resolved by RefId and only what the packets carry is
    /// checked.
    /// </summary>
    private static RefData EmptyRefs() => new()
    {
        Items = new Dictionary<uint, RefItem>(), Chars = new Dictionary<uint, RefChar>(),
        Skills = new Dictionary<uint, RefSkill>(), LevelExp = new Dictionary<byte, long>(),
        ZoneNames = new Dictionary<string, string>(), ItemIdsByCode = new Dictionary<string, uint>(),
        ShopsByNpc = new Dictionary<string, IReadOnlyList<ShopSlot>>(), SourceDescription = "test",
    };

    private static Packet P(ushort opcode, params byte[] body) => new Packet(opcode, false, false, body, 0, body.Length).Lock();

    private static void Load(GameWorld world)
    {
        var player = new PlayerData { UniqueId = 1, Name = "Ben", Hp = 100, Mp = 50, InventoryCapacity = 45 };
        // Slot 20 is the slot the 0xB034 type 7 packet names, which is why the inventory ends
        // empty.
        player.Inventory[20] = new ItemData { Slot = 20, ItemId = 77, Amount = 3 };
        world.LoadPlayerForTests(player);
        world.AddEntityForTests(new EntityData { UniqueId = 5, Kind = EntityKind.Monster, Name = "Kurt", Hp = 300 });
        world.AddEntityForTests(new EntityData { UniqueId = 6, Kind = EntityKind.Monster, Name = "Ayı", Hp = 500 });
    }

    // Own HP/MP (0x3057 mask 3), a stop position (0xB023), a dropped item (0xB034 type 7) and a death plus
    // despawn (0x30BF, 0x3016).
    private static Packet[] Stream() =>
    [
        P(0x3057, 1, 0, 0, 0, 0, 0, 3, 80, 0, 0, 0, 40, 0, 0, 0),
        P(0xB023, [6, 0, 0, 0, 0x87, 0x5C, .. BitConverter.GetBytes(500f), .. BitConverter.GetBytes(0f), .. BitConverter.GetBytes(300f), 0, 0]),
        P(0xB034, 1, 7, 20),
        P(0x30BF, 5, 0, 0, 0, 0, 2),
        P(0x3016, 5, 0, 0, 0),
    ];

    [Fact]
    public void ServerPacketsUpdateTheSnapshot()
    {
        var world = new GameWorld(EmptyRefs(), "S");
        var events = new List<WorldEventKind>();
        world.Event += e => events.Add(e.Kind);
        Load(world);
        foreach (var p in Stream()) world.Handle(p);

        var snap = world.Snapshot();
        Assert.Equal((80, 40), (snap.Character.Hp, snap.Character.Mp));
        Assert.Empty(snap.Inventory);
        var bear = Assert.Single(snap.Entities);
        Assert.Equal((6u, 50f, 30f), (bear.UniqueId, bear.X, bear.Y));
        // Five packets give four events; the stop position raises none of the kinds listed.
        Assert.Equal([WorldEventKind.HpMpChanged, WorldEventKind.Inventory, WorldEventKind.EntityDied, WorldEventKind.Despawned], events);
    }

    [Fact]
    public void MalformedPacketIsAWarningNotAFault()
    {
        var world = new GameWorld(EmptyRefs(), "S");
        Load(world);
        // The body is too short for this opcode, so it must be recorded as a warning that names
        // the opcode rather than thrown.
        world.Handle(P(0x3057, 9, 9, 9));
        Assert.Contains(world.Snapshot().Warnings, w => w.Contains("0x3057"));
    }

    // Pickup (0x7074 [1][2]): the ack 0xB074 [1][1] and the echo 0xB034 [1][6][slot][item] that OnInventoryOperation reads,
    // or a refusal 0xB074 [2][u16 code].
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task PickupIsJudgedByTheSameEchoTheWorldReads(bool accepted)
    {
        using var client = new ClientFolderFixture();
        var refs = RefDataLoader.Load(client.Directory, client.Cache);
        // The accepted case puts amount 7 of HpPotionId into slot 20 and then despawns drop 9. The
        // refused case carries code 5.
        Packet[] answer = accepted
            ? [P(0xB074, 1, 1), P(0xB034, [1, 6, 20, 0, 0, 0, 0, .. BitConverter.GetBytes(ClientFolderWriter.HpPotionId), 7, 0]), P(0x3016, 9, 0, 0, 0)]
            : [P(0xB074, 2, 5, 0)];
        GameSession session = null!;
        session = new GameSession(refs, "S", (p, ct) =>
        {
            // Only the pickup request is answered.
            if (p.Opcode == 0x7074) _ = Task.Run(() => { foreach (var a in answer) session.OnServerPacket(a); });
            return Task.CompletedTask;
        }, null!, _ => { });
        session.World.LoadPlayerForTests(new PlayerData { UniqueId = 1, Name = "Ben", Hp = 100, InventoryCapacity = 45 });
        session.World.AddEntityForTests(new EntityData { UniqueId = 9, Kind = EntityKind.Item, RefId = ClientFolderWriter.HpPotionId, Name = "İksir" });

        var outcome = await session.Actions.PickupAsync(9, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal((accepted, accepted ? ActionCorrelation.Accepted : ActionCorrelation.Rejected), (outcome.Success, outcome.Trace?.Correlation));
        // The slot changes only when the echo arrives, so a refusal leaves the inventory empty.
        Assert.Equal(accepted ? [(20, 7)] : Array.Empty<(byte, int)>(), session.World.Snapshot().Inventory.Select(i => (i.Slot, i.Amount)));
    }
}
