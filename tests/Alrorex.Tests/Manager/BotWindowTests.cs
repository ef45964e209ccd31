using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using Alrorex.Tests.Agent;
using Microsoft.Data.Sqlite;
using TallaRa.Data;
using TallaRa.Services;
using TallaRa.ViewModels;
using Xunit;

namespace Alrorex.Tests.Manager;

public class BotWindowTests
{
    [Fact]
    public async Task ASettingsChangeIsSavedWithHistoryAndSentAsAnUpdateSettingsBotCommand()
    {
        await using var agent = await TestAgent.StartAsync();
        var db = new ManagerDatabase(Path.Combine(agent.Root, "manager", "manager.db"));
        var logs = new ConcurrentQueue<LogEntry>();
        await using (var hub = new ManagerHub(db, agent.PipeName))
        {
            hub.LogReceived += logs.Enqueue;
            hub.Start();
            var local = hub.Computers.Single(c => c.Kind == ComputerKind.Local);
            await AgentHubTests.WaitUntil(() => local.Connected && local.AgentInstance == agent.Hub.InstanceId);
            var profile = new ProfileRecord { Name = "Hesap-01", ComputerId = local.ComputerId, Username = "oyuncu", ServerName = "Sunucu" };
            var before = new BotSettings();
            // Storing the old settings first gives the later save a current version to move into
            // history.
            db.SaveBotSettingsJson(profile.Id, before.ToJson());
            var changed = new BotSettings();
            changed.Attack.AttackSkills.Add(new SkillRef(7, "Vuruş"));

            // running: true makes the save also send UpdateSettings to the agent.
            var outcome = await BotSettingsSave.SaveAsync(db, hub, profile, changed, running: true, "Test › Ayarları Kaydet");

            // The agent got the bot command; without a running session it refuses to forward it.
            Assert.True(outcome.Saved);
            // Saved is true but Accepted is false: the settings were stored, yet the agent had no
            // running session to forward them to.
            Assert.False(outcome.Accepted);
            Assert.Contains("bot komutu iletilmedi", outcome.Message);
            await AgentHubTests.WaitUntil(() => logs.Any(l => l.Message.StartsWith("Bot komutu (UpdateSettings) iletilmedi", StringComparison.Ordinal)));
            Assert.Equal(7u, BotSettings.FromJson(db.GetBotSettingsJson(profile.Id)!).Attack.AttackSkills.Single().SkillId);
            var history = db.GetBotSettingsHistory(profile.Id);
            // The single history entry holds the previous settings, which had no attack skills.
            Assert.Empty(BotSettings.FromJson(db.GetBotSettingsHistoryJson(profile.Id, history.Single().Id)!).Attack.AttackSkills);

            // Invalid settings are neither saved nor sent.
            changed.Stall.ReopenDelaySeconds = 1;
            var refused = await BotSettingsSave.SaveAsync(db, hub, profile, changed, running: true, "Test › Ayarları Kaydet");
            // Accepted is null because nothing was sent once validation refused the settings.
            Assert.Equal((false, (bool?)null), (refused.Saved, refused.Accepted));
            // History still has one entry, so the refused save wrote nothing.
            Assert.Single(db.GetBotSettingsHistory(profile.Id));
        }
        // Pooled SQLite connections keep the database file open. Clearing them lets the temporary
        // root be deleted.
        SqliteConnection.ClearAllPools();
    }

    private static WorldSnapshot World(Guid? requestId, params SkillView[] skills) => new()
    {
        Character = new CharacterView { Name = "Kahraman", Server = "Sunucu" },
        Inventory = [Item(13, 1, "HP iksiri"), Item(14, 2, "Dönüş parşömeni")],
        Equipment = [Item(6, 3, "Kılıç")],
        Skills = skills,
        InventoryRequestId = requestId,
    };

    private static ItemView Item(byte slot, uint id, string name) =>
        new(slot, id, "ITEM_" + id, name, 1, 0, null, 0, name, false, 1, 3, 3, 1, 1, string.Empty);

    private static SkillView Skill(uint id, string name, bool attack) =>
        new(id, "SKILL_" + id, name, 1, false, attack, !attack, 10, 0, 5, true, null, string.Empty, string.Empty);

    [Fact]
    public void AWorldSnapshotUpdatesTheBagTableAndTheSkillPickers()
    {
        var profile = Guid.NewGuid();
        var bag = new InventoryBagLogic();
        BagContext Ctx(WorldSnapshot? w) => new(profile, w, true, null, 42, "Oyunda");
        // Without a snapshot there is nothing to show.
        Assert.False(bag.Show(Ctx(null), DateTime.Now));

        var first = World(null, Skill(1, "Kesik", true), Skill(2, "Kalkan", false));
        Assert.Equal(BagSnapshotResult.Applied, bag.OnSnapshot(first, Ctx(first), DateTime.Now));
        Assert.Equal([13, 14], bag.Rows.Select(r => (int)r.Slot));
        Assert.Equal("Kılıç", bag.Equipment.Single().Name);

        // A later snapshot leaves the table alone; only the answer to this window's refresh rebuilds it.
        var moved = first with { Inventory = [Item(15, 1, "HP iksiri")] };
        // An unsolicited snapshot is neither applied nor ignored; the table keeps its rows.
        Assert.Equal(BagSnapshotResult.None, bag.OnSnapshot(moved, Ctx(moved), DateTime.Now));
        // Begin returns the request id that a matching reply must carry.
        var id = bag.Begin(Ctx(moved), DateTime.UtcNow)!.Value;
        // A reply carrying another request id is ignored, and the table stays as it was.
        Assert.Equal(BagSnapshotResult.Ignored, bag.OnSnapshot(moved with { InventoryRequestId = Guid.NewGuid() }, Ctx(moved), DateTime.Now));
        Assert.Equal(BagSnapshotResult.Applied, bag.OnSnapshot(moved with { InventoryRequestId = id }, Ctx(moved), DateTime.Now));
        Assert.Equal([15], bag.Rows.Select(r => (int)r.Slot));

        // The attack picker lists known attack skills not yet in the attack list, keeping row identity.
        var attackList = new List<SkillRef> { new(1, "Kesik") };
        var picker = new ObservableCollection<SkillView>();
        SkillListLogic.Sync(picker, SkillListLogic.AttackCandidates(first.Skills, attackList), SkillListLogic.SameSkillRow);
        // Skill 1 is already in the attack list and skill 2 is not an attack, so there are no
        // candidates.
        Assert.Empty(picker);
        var learned = World(null, [.. first.Skills, Skill(3, "Darbe", true), Skill(4, "Atılış", true)]);
        SkillListLogic.Sync(picker, SkillListLogic.AttackCandidates(learned.Skills, attackList), SkillListLogic.SameSkillRow);
        // The picker order differs from the snapshot order, where Darbe comes before Atılış.
        Assert.Equal(["Atılış", "Darbe"], picker.Select(s => s.Name));
        var kept = picker[1];
        attackList.Add(new SkillRef(4, "Atılış"));
        SkillListLogic.Sync(picker, SkillListLogic.AttackCandidates(learned.Skills, attackList), SkillListLogic.SameSkillRow);
        // The same instance, not an equal copy: Sync removes the row that left and keeps the
        // others.
        Assert.Same(kept, picker.Single());
    }
}
