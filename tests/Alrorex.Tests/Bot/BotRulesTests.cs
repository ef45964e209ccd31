using Alrorex.Engine.Bot;
using Alrorex.Engine.Bot.Navigation;
using Alrorex.Engine.Bot.Script;
using Alrorex.Engine.Game;
using Alrorex.GameData;
using Alrorex.GameData.Navigation;
using Alrorex.Protocol;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using Alrorex.Stubs.ClientFolder;
using Alrorex.Tests.GameData;
using Xunit;

namespace Alrorex.Tests.Bot;

/// <summary>
/// Bot modüllerinin kararları, bağlantısız bir oyun oturumunda: dünya test verisiyle kurulur, gönderilen istekler
/// kaydedilir ve sunucu yanıtı olarak ret verilir (istek hemen sonuçlanır).
/// </summary>
public sealed class BotRulesTests(ClientFolderFixture client) : IClassFixture<ClientFolderFixture>
{
    /// <summary>
    /// Loaded once per test from the shared client-folder fixture; ClientFolderWriter ids such as
    /// GuardSkill and HpPotionId must exist in it.
    /// </summary>
    private readonly RefData _refs = RefDataLoader.Load(client.Directory, client.Cache);

    /// <summary>
    /// The body is the whole byte array, from offset 0 to its length.
    /// </summary>
    private static Packet P(ushort opcode, params byte[] body) => new Packet(opcode, false, false, body, 0, body.Length).Lock();

    /// <summary>
    /// Every request the engine sends is recorded, and the whole canned answer list is replayed for
    /// each one. The callback runs before the player is loaded, so changes it makes to the
    /// character are in place at load time.
    /// </summary>
    private (BotEngine Engine, GameSession Session, List<Packet> Sent) Offline(BotSettings settings, Action<PlayerData, GameWorld> world, params Packet[] answer)
    {
        var sent = new List<Packet>();
        // Declared before construction because the send delegate reads it later, when a packet is
        // sent.
        GameSession session = null!;
        session = new GameSession(_refs, "Deneme", (p, ct) =>
        {
            // Locked because answers arrive on pool threads and the test reads the list under the
            // same lock.
            lock (sent) sent.Add(p);
            // Answers are fed on a separate task so they arrive after the send returns, not inside
            // the send call.
            _ = Task.Run(() => { foreach (var a in answer) session.OnServerPacket(a); });
            return Task.CompletedTask;
        }, null!, _ => { });
        // Starts at (100, 60), the training-area centre used below. 600 MP covers the buff cast.
        var me = new PlayerData { UniqueId = 1, Name = "Alp", Hp = 1000, Mp = 600, MaxHp = 1000, MaxMp = 600, InventoryCapacity = 45, Jid = 7 };
        me.Motion.Source = GamePosition.FromWorld(100, 60);
        world(me, session.World);
        session.World.LoadPlayerForTests(me);
        return (new BotEngine(session, settings, (_, _) => { }, _ => { }), session, sent);
    }

    private static EntityData At(EntityData e, float x, float y)
    {
        e.Motion.Source = GamePosition.FromWorld(x, y);
        return e;
    }

    /// <summary>
    /// A set attackedMe stamps LastAttackedMeUtc with the current time.
    /// </summary>
    private static EntityData Monster(uint uid, float x, float y, byte rarity = 0, bool attackedMe = false) => At(new EntityData
    {
        UniqueId = uid, Kind = EntityKind.Monster, RefId = ClientFolderWriter.MonsterId, Name = "Mangnyang", Hp = 44, Rarity = rarity,
        LastAttackedMeUtc = attackedMe ? DateTime.UtcNow : null,
    }, x, y);

    private static MonsterPreferenceRule Rarity(byte rarity, MonsterPreference preference) =>
        new() { Kind = MonsterRuleKind.Rarity, Rarity = rarity, Preference = preference };

    // Alan merkezi (100, 60), yarıçap 20: A nadirlik 1 (110, 60), B nadirlik 0 (104, 60), C alan dışında (125, 60).
    [Theory]
    [InlineData("en yakın", 20, 2u)]
    [InlineData("saldıran önce", 20, 3u)]
    [InlineData("yoksayılan atlanır", 20, 1u)]
    [InlineData("tercih edilen önce", 20, 1u)]
    [InlineData("uzak durulanın çevresi atlanır", 20, 0u)]
    [InlineData("alan dışı seçilmez", 3, 0u)]
    public void Target_choice_defends_first_then_follows_preferences_inside_the_area(string scenario, int radius, uint expected)
    {
        // Distances from (100, 60): A is 10, B is 4, C is 25. With radius 20 the nearest is B, but
        // the attacker C wins even outside the area. Ignoring rarity 0 leaves only A. Preferring
        // rarity 1 picks A over the closer B. Avoiding A with AvoidDistance 10 also drops B, which
        // is 6 from A. Radius 3 excludes B at 4.
        var settings = new BotSettings
        {
            Attack = new() { Enabled = true },
            Training = new() { ActiveIndex = 0, Areas = [new TrainingArea { Name = "A", Region = ClientFolderWriter.Region, X = 100, Y = 60, Radius = radius }] },
            MonsterPreferences = new()
            {
                Rules = scenario switch
                {
                    "yoksayılan atlanır" => [Rarity(0, MonsterPreference.Ignore)],
                    "tercih edilen önce" => [Rarity(1, MonsterPreference.Prefer)],
                    "uzak durulanın çevresi atlanır" => [Rarity(1, MonsterPreference.Avoid)],
                    _ => [],
                },
                AvoidDistance = 10,
            },
        };
        var (engine, _, _) = Offline(settings, (_, w) =>
        {
            w.AddEntityForTests(Monster(1, 110, 60, rarity: 1));
            w.AddEntityForTests(Monster(2, 104, 60));
            w.AddEntityForTests(Monster(3, 125, 60, attackedMe: scenario == "saldıran önce"));
        });

        // An expected 0 means no target at all.
        Assert.Equal(expected == 0 ? null : expected, (uint?)engine.TargetForTests());
    }

    // Kalkan (201) buff listesinde: üzerinde yoksa ve MP yetiyorsa atılır; aynı buff açıksa ya da MP 30'dan azsa atılmaz.
    [Theory]
    [InlineData(600, false, true)]
    [InlineData(600, true, false)]
    [InlineData(10, false, false)]
    public async Task Buff_upkeep_casts_a_missing_buff_the_character_can_pay_for(int mp, bool active, bool cast)
    {
        var guard = _refs.Skill(ClientFolderWriter.GuardSkill)!;
        var settings = new BotSettings { Attack = new() { Enabled = true, BuffSkills = [new(guard.Id, guard.Name)] } };
        var (engine, _, sent) = Offline(settings, (me, _) =>
        {
            me.Mp = mp;
            me.Skills.Add(new SkillData { Id = guard.Id, Enabled = true, Ref = guard });
            if (active) me.State.Buffs.Add(new BuffData { SkillId = guard.Id, Token = 1, Ref = guard });
        }, P(0xB070, 2, 5));

        // The ten-second limit turns a hanging tick into a failure instead of a stuck run.
        await engine.TickAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));

        // A cast is recognised by opcode 0x7074 carrying the skill id as four bytes at body offset
        // 2.
        lock (sent)
            Assert.Equal(cast, sent.Any(p => p.Opcode == 0x7074 && p.GetBytes().AsSpan(2, 4).SequenceEqual(BitConverter.GetBytes(guard.Id))));
    }

    // Yerde: kılıç (kuralı yok) 3 birimde, HP iksiri (kuralı var) 10 birimde; iksir başkasınınsa ya da alan yokken 30 birimin
    // ötesindeyse hiçbir şey toplanmaz.
    [Theory]
    [InlineData(110f, null, 9u)]
    [InlineData(110f, 99u, 0u)]
    [InlineData(135f, null, 0u)]
    public async Task Pickup_takes_only_wanted_own_drops_within_reach(float potionX, uint? owner, uint expected)
    {
        // Only the HP potion has a rule, so the sword at 3 units is never taken even though it is
        // nearer.
        var settings = new BotSettings { Pickup = new() { Enabled = true, Rules = [new PickupRule { ItemId = ClientFolderWriter.HpPotionId, Pickup = true }] } };
        var (engine, _, sent) = Offline(settings, (_, w) =>
        {
            w.AddEntityForTests(At(new EntityData { UniqueId = 8, Kind = EntityKind.Item, RefId = ClientFolderWriter.SwordId, Name = "Kılıç" }, 103, 60));
            // From (100, 60) the potion is 10 units away at x = 110 and 35 at x = 135, beyond the
            // 30-unit reach.
            w.AddEntityForTests(At(new EntityData { UniqueId = 9, Kind = EntityKind.Item, RefId = ClientFolderWriter.HpPotionId, Name = "İksir", OwnerJid = owner }, potionX, 60));
        }, P(0xB074, 2, 5, 0));

        await engine.TickAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));

        uint[] picked;
        // A pickup is 0x7074 with body byte 1 equal to 2, and the drop id is a uint32 at offset 3.
        lock (sent) picked = [.. sent.Where(p => p.Opcode == 0x7074 && p.GetBytes()[1] == 2).Select(p => BitConverter.ToUInt32(p.GetBytes(), 3))];
        Assert.Equal(expected == 0 ? [] : [expected], picked);
    }

    // Engel arkasındaki iksire yürünürken iksir yerden kalkar: yürüyüş bırakılır ve açıktaki yeni iksir toplanır.
    [Fact]
    public async Task Pickup_leaves_a_drop_walk_whose_drop_vanished_and_takes_the_next_drop()
    {
        var settings = new BotSettings
        {
            Pickup = new() { Enabled = true, Rules = [new PickupRule { ItemId = ClientFolderWriter.HpPotionId, Pickup = true }] },
            Movement = new() { CollisionDetection = true },
        };
        var (engine, session, sent) = Offline(settings, (me, w) =>
        {
            // The player is at (-5, 0) and the potion at (5, 0), so the straight line crosses the
            // wall at x = 0, y = 0, and a walk is planned instead of a pickup.
            me.Motion.Source = GamePosition.FromWorld(-5, 0);
            w.AddEntityForTests(At(new EntityData { UniqueId = 9, Kind = EntityKind.Item, RefId = ClientFolderWriter.HpPotionId, Name = "İksir" }, 5, 0));
        }, P(0xB021, 1, 0, 0, 0, 0), P(0xB074, 2, 5, 0));
        // Set before the first tick so that tick's plan already sees the wall.
        Navigator.ContextOf(session).Map = new Wall(20);

        await engine.TickAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));
        // Despawns drop 9 while the walk toward it is under way.
        session.World.Handle(P(0x3016, 9, 0, 0, 0));
        // On the player's side of the wall and 5 units away, so it can be picked up directly.
        session.World.AddEntityForTests(At(new EntityData { UniqueId = 8, Kind = EntityKind.Item, RefId = ClientFolderWriter.HpPotionId, Name = "İksir" }, -5, 5));
        await engine.TickAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));

        uint[] picked;
        lock (sent) picked = [.. sent.Where(p => p.Opcode == 0x7074 && p.GetBytes()[1] == 2).Select(p => BitConverter.ToUInt32(p.GetBytes(), 3))];
        // The vanished drop 9 must never get a pickup request.
        Assert.Equal([8u], picked);
    }

    /// <summary>
    /// Records each action argument and always reports success.
    /// </summary>
    private sealed class Actions : IConditionActions
    {
        public readonly List<string> Done = [];

        public Task<ActionOutcome> ExecuteAsync(ConditionAction action, CancellationToken ct)
        {
            // Locked because the runner may run actions on another thread.
            lock (Done) Done.Add(action.Argument);
            return Task.FromResult(new ActionOutcome(true, "tamam"));
        }
    }

    // HP < %50 kuralı her yanlıştan doğruya geçişte bir kez tetiklenir; yalnız bot çalışırken geçerli kural, bot
    // dururken hiç tetiklenmez.
    [Fact]
    public async Task Condition_runner_fires_a_rule_once_per_rise_and_only_in_its_bot_modes()
    {
        static ConditionRule Low(string note, double below, ConditionBotModes when) => new()
        {
            If = [new ConditionClause { Subject = ConditionSubject.HpPercent, Op = CompareOp.Lt, Value = below }],
            Then = [new ConditionAction { Kind = ConditionActionKind.Notify, Argument = note }],
            RunWhen = when,
        };
        // The second rule holds for every HP in the sequence, but it is limited to Running while
        // the context says Stopped. The first rule goes true at 40, stays true at 30, goes false
        // at 80 and rises again at 40, so it fires twice.
        var settings = new ConditionSettings { Enabled = true, Rules = [Low("her zaman", 50, ConditionBotModes.All), Low("çalışırken", 51, ConditionBotModes.Running)] };
        var actions = new Actions();
        using var runner = new ConditionRunner(actions, (_, _) => { });

        foreach (var hp in new[] { 40d, 30d, 80d, 40d })
        {
            runner.Tick(settings, new ConditionContext { HpPercent = hp, Mode = ConditionBotModes.Stopped }, DateTime.UtcNow);
            // Waits for fired actions to finish before the next tick, so Done is complete.
            await runner.WhenIdleAsync();
        }

        Assert.Equal(["her zaman", "her zaman"], actions.Done);
    }

    // Şehir turu komutları motorun kancalarına bağlıdır: stop botu, disconnect bağlantıyı durdurur; çantada parşömen
    // yokken dönüş başarısızdır; rota adımı komut yürütücüsünde yürütülmez.
    [Theory]
    [InlineData("stop", ScriptFlow.StopBot, "dur")]
    [InlineData("disconnect", ScriptFlow.Disconnect, "kes")]
    [InlineData("use,returnscroll", ScriptFlow.Failed, "")]
    [InlineData("walk,10,20,0", ScriptFlow.Failed, "")]
    [InlineData("wait,10", ScriptFlow.Continue, "")]
    public async Task Town_script_lines_reach_the_engine_hooks(string raw, ScriptFlow flow, string raised)
    {
        var (engine, session, _) = Offline(new BotSettings(), (_, _) => { });
        var seen = "";
        // Each hook appends its own marker, so the test sees both which hooks fired and how often.
        engine.StopRequested += _ => seen += "dur";
        engine.DisconnectRequested += _ => seen += "kes";
        var executor = new ScriptCommandExecutor(session, (_, _) => { }, engine.TownScriptHost());

        var result = await executor.ExecuteAsync(ScriptCommands.ParseLine(raw, 1)!, ScriptScope.TownOnly, CancellationToken.None);

        Assert.Equal((flow, raised), (result.Flow, seen));
    }

    /// <summary>x = 0 üzerinde, y ∈ [-yarı boy, yarı boy] aralığında bir duvar.</summary>
    private sealed class Wall(double half) : ICollisionMap
    {
        public string Source => "test duvarı";

        public CollisionQuery Raycast(double x1, double y1, double x2, double y2)
        {
            // Segments entirely on one side of x = 0 are free. An end exactly on x = 0 has sign 0
            // and is still tested.
            if (Math.Sign(x1) == Math.Sign(x2) || x1 == x2) return CollisionQuery.Free(x2, y2);
            // This is the y where the segment meets x = 0. For (-10, 0) to (10, 0) it is 0.
            double y = y1 + (y2 - y1) * (0 - x1) / (x2 - x1);
            // A crossing exactly at ±half also counts as blocked.
            return Math.Abs(y) <= half ? new CollisionQuery(CollisionVerdict.Blocked, 0, y, "duvar") : CollisionQuery.Free(x2, y2);
        }

        /// <summary>
        /// Single points are never blocked; only segments that cross the wall are.
        /// </summary>
        public CollisionQuery Probe(double x, double y) => CollisionQuery.Free(x, y);
    }

    // Kısa duvarın çevresinden dolaşılır (hiçbir ayak duvardan geçmez, son nokta hedef); planlama alanını aşan duvarda yol yoktur.
    [Theory]
    [InlineData(20, true)]
    [InlineData(200, false)]
    public void Walk_planning_goes_around_a_wall_or_reports_no_path(double half, bool found)
    {
        var wall = new Wall(half);

        var (waypoints, _, reason) = Navigator.PlanPath(wall, -10, 0, 10, 0);

        Assert.Equal(found, reason is null);
        if (!found) return;
        Assert.Equal((10d, 0d), waypoints[^1]);
        // Prepending the start and zipping with the waypoints pairs each point with the next,
        // giving every leg walked.
        var legs = waypoints.Prepend((-10d, 0d)).Zip(waypoints);
        Assert.All(legs, leg => Assert.False(wall.Raycast(leg.First.Item1, leg.First.Item2, leg.Second.Item1, leg.Second.Item2).Blocked));
    }
}
