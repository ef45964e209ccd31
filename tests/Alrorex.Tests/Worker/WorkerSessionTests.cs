using Alrorex.Engine.Bot;
using Alrorex.Engine.Game;
using Alrorex.Engine.Session;
using Alrorex.GameData;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using Alrorex.Shared.Ipc;
using Alrorex.Stubs.ClientFolder;
using Alrorex.Tests.Engine;
using Alrorex.Tests.GameData;
using SyreTix;
using Xunit;

namespace Alrorex.Tests.Worker;

/// <summary>
/// Lisans denetiminin arkasında, ManagedWorker.Start'ın DeviceLicense'tan sonra kurduğu gibi: StatusTracker,
/// WorkerGameHost, BotRuntime, ConditionHost ve SessionSupervisor, her test için yeni bir stand-in'e karşı.
/// </summary>
public sealed class WorkerSessionTests
{
    [Fact]
    public async Task ManagerActionsTheBotAndAConditionRuleActOnTheStandIn()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        using var stop = new CancellationTokenSource();
        // Alp at half HP; potions without a cooldown, so the rule's potion follows the manager's at once.
        await using var standIn = new StandInGame(world =>
            (world["accounts"]![0]!["characters"]![0]!["hp"], world["rules"]!["potionCooldownMs"]) = (500, 0));
        var profile = standIn.Profile();
        var tracker = new StatusTracker(profile, 5000);
        var game = new WorkerGameHost(profile, tracker, _ => { });
        var bot = new BotRuntime(tracker, () => game.Capabilities, game);
        game.BotRunning = () => bot.Running;
        game.TestGate = (action, args) => bot.GateGameCommand(action, args);
        game.Attached += _ => bot.OnWorldAttached();
        using var conditions = new ConditionHost(game, bot, tracker);
        var (_, inGame) = StandInGame.Watch(tracker, s => s.State == SessionState.InGame);
        var run = standIn.Supervisor(profile, tracker, game).RunAsync(stop.Token);
        try
        {
            await inGame.WaitAsync(timeout.Token);
            var session = game.Session!;
            int Potions() => session.World.Snapshot().Inventory.Single(i => i.ItemId == ClientFolderWriter.HpPotionId).Amount;
            Task Act(GameAction action, GameActionArgs args) => game.ExecuteAsync(new WorkerGameMessage(action, args)).WaitAsync(timeout.Token);

            // Manager game actions: a walk from (60, 50), an HP potion from slot 17 (heals 200), a whisper to Alp himself.
            await Act(GameAction.Walk, new GameActionArgs { X = 64, Y = 53 });
            await StandInGame.Until(() => session.World.Snapshot().Character is { X: > 63.5f, Y: > 52.5f }, timeout.Token);
            await Act(GameAction.UseItem, new GameActionArgs { Slot = 17 });
            await StandInGame.Until(() => session.World.Snapshot().Character.Hp == 700 && Potions() == 9, timeout.Token);
            await Act(GameAction.Chat, new GameActionArgs { ChatType = 2, Receiver = "Alp", Text = "merhaba" });
            await StandInGame.Until(() => session.World.Snapshot().Chat.Any(c => c is { Sender: "Alp", Message: "merhaba", Outgoing: false }), timeout.Token);

            // Storage at the warehouse NPC beside the potion seller: the MP potions (slot 18) go in and come back out.
            int BagMp() => session.World.Snapshot().Inventory.Where(i => i.ItemId == ClientFolderWriter.MpPotionId).Sum(i => i.Amount);
            await Act(GameAction.StorageDeposit, new GameActionArgs { Slot = 18, Amount = 5 });
            var stored = session.World.StorageSnapshot().Items.Values.Single(i => i.ItemId == ClientFolderWriter.MpPotionId);
            Assert.Equal((5, 0), (stored.Amount, BagMp()));
            await Act(GameAction.StorageWithdraw, new GameActionArgs { Slot = stored.Slot });
            Assert.Equal(5, BagMp());
            Assert.DoesNotContain(session.World.StorageSnapshot().Items.Values, i => i.ItemId == ClientFolderWriter.MpPotionId);

            // The bot starts; a rule that holds only while it runs (HP 70% < 80%) drinks a potion by its code.
            var rule = new ConditionRule
            {
                If = [new ConditionClause { Subject = ConditionSubject.HpPercent, Op = CompareOp.Lt, Value = 80 }],
                Then = [new ConditionAction { Kind = ConditionActionKind.UseItem, Argument = "ITEM_ETC_HP_POTION_01" }],
                RunWhen = ConditionBotModes.Running,
            };
            bot.Handle(BotAction.Start, new BotSettings { Conditions = new() { Rules = [rule] } }, new CommandSource(null, "test"));
            Assert.True(bot.Running);
            Assert.True(tracker.Status.BotRunning);
            await StandInGame.Until(() => session.World.Snapshot().Character.Hp == 900 && Potions() == 8, timeout.Token);
        }
        finally
        {
            stop.Cancel();
            await run.WaitAsync(TimeSpan.FromSeconds(20));
            game.Dispose();
        }
    }

    [Fact]
    public async Task ADurabilityMaximumLearnedInOneSessionIsTheEvidenceInTheNext()
    {
        using var client = new ClientFolderFixture();
        var refs = RefDataLoader.Load(client.Directory, client.Cache);
        var profile = new SessionProfile { ProfileId = Guid.NewGuid(), ProfileName = "dayaniklilik", SilkroadDirectory = client.Directory };
        var tracker = new StatusTracker(profile);
        // The host's publish loop adds from its own thread.
        var published = new System.Collections.Concurrent.ConcurrentQueue<IpcMessage>();
        var game = new WorkerGameHost(profile, tracker, published.Enqueue);
        GameSession Attach(uint swordDurability)
        {
            var session = new GameSession(refs, "Deneme", (_, _) => Task.CompletedTask, null!, _ => { });
            var me = new PlayerData { UniqueId = 1, Name = "Alp", InventoryCapacity = 45 };
            me.Inventory[6] = new ItemData { Slot = 6, ItemId = ClientFolderWriter.SwordId, Durability = swordDurability, Ref = refs.Items[ClientFolderWriter.SwordId] };
            session.World.LoadPlayerForTests(me);
            game.Attach(session);
            return session;
        }

        // The town tour's repair check: an accepted repair leaves the worn sword at 20, so 20 is its maximum.
        var first = Attach(20);
        await first.World.CompleteRepairCheckAsync(first.World.BeginRepairCheck(), true, TimeSpan.Zero, CancellationToken.None);
        // A new session (a relogin or a new worker) with the sword worn down to 12.
        var next = Attach(12).World.DurabilityOf(6)!;
        Assert.Equal((20u, DurabilitySource.RepairUnchanged), (next.Max, next.Source));
        // The first session's late detach leaves the newer, live one as it is.
        game.Detach(first, "eski oturum");
        Assert.Equal(EngineCapability.All, tracker.Status.EngineCapabilities);
        Assert.DoesNotContain(published, m => m is WorldSnapshotMessage { Snapshot.Warnings.Count: > 0 });
        game.Dispose();
    }
}
