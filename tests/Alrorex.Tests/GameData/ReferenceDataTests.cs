using Alrorex.GameData;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using Alrorex.Stubs.ClientFolder;
using Xunit;

namespace Alrorex.Tests.GameData;

/// <summary>Referans verisi yükleme ve üzerine kurulan planlayıcıların kuralları.</summary>
public sealed class ReferenceDataTests(ClientFolderFixture folder) : IClassFixture<ClientFolderFixture>
{
    /// <summary>
    /// This loads anew on every access. A test that needs one instance for several calls keeps it
    /// in a local.
    /// </summary>
    private RefData Refs => RefDataLoader.Load(folder.Directory, null);

    [Fact]
    public void LoaderReadsTablesThenServesSecondLoadFromCache()
    {
        var log = new List<string>();
        // The first load comes from Media.pk2 only because nothing else in this class writes to
        // refcache.
        var cache = Path.Combine(folder.Root, "refcache");
        var first = RefDataLoader.Load(folder.Directory, cache, log.Add);
        var second = RefDataLoader.Load(folder.Directory, cache, log.Add);

        Assert.StartsWith("Media.pk2", first.SourceDescription);
        Assert.StartsWith("önbellek", second.SourceDescription);
        // The cache hit is reported through the log callback as well as through SourceDescription.
        Assert.Contains(log, l => l.Contains("önbellekten"));
        foreach (var refs in new[] { first, second })
        {
            Assert.Equal("HP iksiri (küçük)", refs.Item(ClientFolderWriter.HpPotionId)?.Name);
            Assert.True(refs.Item(ClientFolderWriter.HpPotionId)?.IsHpPotion);
            Assert.Equal(ClientFolderWriter.SwordId, refs.ItemByCode("ITEM_CH_SWORD_01_A")?.Id);
            var monster = refs.Char(ClientFolderWriter.MonsterId);
            Assert.True(monster?.IsMonster);
            Assert.Equal(("Mangnyang", 44), (monster?.Name, monster?.MaxHp ?? 0));
            Assert.Equal((byte)3, refs.SkillByCode("SKILL_CH_SWORD_SMASH_A_02")?.MasteryLevel1);
            Assert.Equal("Kılıç darbesi", refs.Skill(ClientFolderWriter.SmashLevel1)?.Name);
            Assert.Equal(900, refs.LevelExp[2]);
            Assert.Equal(300, refs.MasterySp[3]);
            Assert.Equal("Jangan", refs.ZoneName(ClientFolderWriter.Region));
            Assert.Equal(ClientFolderWriter.HpPotionId, Assert.Single(refs.ShopsByNpc[ClientFolderWriter.PotionNpcCode]).Item.Id);
            // The 'is var' pattern always matches, so default is never used. Single throws if the
            // NPC spot is missing or duplicated.
            Assert.Equal((50f, 50f), refs.NpcSpots.Single(n => n.Id == ClientFolderWriter.PotionNpcId) is var spot ? (spot.X, spot.Y) : default);
            Assert.Equal(2, refs.TeleportRows.Count);
            Assert.Equal(ClientFolderWriter.StrScrollId, Assert.Single(ScrollCatalog.All(refs)).ItemId);
        }
    }

    [Theory]
    [InlineData(20, true, 30)]   // 50'ye tamamlanır
    [InlineData(50, true, 0)]    // eksik yok: durak atlanır
    [InlineData(20, false, 0)]   // şehir turu kapalı
    public void TownPlanBuysMissingPotionsAtRouteShop(int inBag, bool enabled, int expectedBuy)
    {
        // Each theory case gets its own scripts folder so the cases never see each other's files.
        var scripts = Path.Combine(folder.Root, "town-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scripts);
        // The file name must match the zone name of Region (Jangan, asserted above) for the route
        // to apply to this state.
        File.WriteAllLines(Path.Combine(scripts, "Jangan.txt"), ["walk,40,40,0", "walk,48,48,0", "DoHerbalist", "DoScript"]);
        var (loaded, errors) = TownScripts.LoadDirectory(scripts);
        Assert.Empty(errors);
        var settings = new BotSettings
        {
            Town = new TownSettings
            {
                Enabled = enabled,
                BuyList = [new BuyItem { ItemId = ClientFolderWriter.HpPotionId, Name = "HP", TargetAmount = 50, Mode = BuyMode.TopUp }],
            },
        };
        // Slot 20 holds inBag potions. TopUp to 50 buys 50 − 20 = 30, or 0 when the bag already
        // holds 50.
        var state = new TownState(45, 45, ClientFolderWriter.Region, 10,
            [new TownItem(20, ClientFolderWriter.HpPotionId, inBag)], [], FreeBagSlots: 20, Gold: 100_000);

        var plan = TownPlanner.Plan(Refs, loaded, settings, state);

        // The shop stop is present in every case. Needed and the buy total carry the decision.
        var stop = Assert.Single(plan.Stops);
        Assert.Equal(ClientFolderWriter.PotionNpcCode, stop.Npc?.Code);
        Assert.Equal(expectedBuy > 0, stop.Needed);
        Assert.Equal(expectedBuy, stop.Buys.Sum(b => b.Amount));
    }

    [Theory]
    [InlineData(30, 5000UL, 95f, ClientFolderWriter.GateAId, null)]
    [InlineData(10, 5000UL, 95f, ClientFolderWriter.GateAId, TeleportReasonScope.Destination)]  // seviye aralığı 20–140
    [InlineData(30, 500UL, 95f, ClientFolderWriter.GateAId, TeleportReasonScope.Destination)]   // ücret 1000
    [InlineData(30, 5000UL, 200f, ClientFolderWriter.GateAId, TeleportReasonScope.Npc)]         // NPC 40 birimden uzak
    [InlineData(30, 5000UL, 95f, ClientFolderWriter.MonsterId, TeleportReasonScope.Npc)]        // teleportçu değil
    public void TeleportRulesNameWhatBlocksTheWarp(int level, ulong gold, float x, uint npcRefId, TeleportReasonScope? blocked)
    {
        var catalog = TeleportCatalog.For(Refs);
        // The character is at (x, 100) and the NPC is at (100, 100). x=95 is 5 units away; x=200
        // is 100 units away, beyond the 40 limit.
        var situation = new TeleportSituation(true, true, false, level, gold, ClientFolderWriter.Region, x, 100,
            true, 77, npcRefId, "Npc", ClientFolderWriter.Region, 100, 100);

        var verdict = TeleportRules.Check(catalog, new TeleportGate(true, true), situation,
            TeleportCommandKind.Teleport, ClientFolderWriter.TeleportB);

        // Gate-scope reasons are dropped, and Distinct folds several reasons of one scope into one
        // entry.
        var scopes = verdict.Items.Select(i => i.Scope).Where(s => s != TeleportReasonScope.Gate).Distinct();
        Assert.Equal(blocked is { } scope ? new[] { scope } : Array.Empty<TeleportReasonScope>(), scopes);
    }

    [Theory]
    [InlineData(0, 1, 100u, 10, SkillLearnState.PrerequisitesMet)]
    [InlineData(1, 1, 100u, 10, SkillLearnState.MasteryTooLow)]       // sv2 uzmanlık 3 ister
    [InlineData(1, 3, 5u, 10, SkillLearnState.NotEnoughSp)]           // sv2 bedeli 20 SP
    [InlineData(1, 3, 100u, 11, SkillLearnState.MissingPrerequisite)] // B zinciri A sv2 ister
    [InlineData(2, 3, 100u, 10, SkillLearnState.Maxed)]
    public void SkillTreeTellsWhetherNextLevelIsLearnable(byte learnedA, byte mastery, uint sp, int group, SkillLearnState expected)
    {
        var refs = Refs;
        var catalog = SkillTreeCatalog.Of(refs);
        // Group 10 is chain A and learnedA is its learned level. Group 11 is chain B, which needs
        // A at level 2.
        var learned = learnedA > 0 ? new Dictionary<int, byte> { [10] = learnedA } : new Dictionary<int, byte>();
        var state = new SkillCharacterState(SkillRace.Chinese, 10, sp, 0, 0, true,
            new Dictionary<uint, byte> { [ClientFolderWriter.SwordMastery] = mastery }, learned);

        // ChainOfGroup must find a chain for groups 10 and 11, or the '!' lets a null through.
        var check = SkillTreeRules.Check(catalog.ChainOfGroup(group)!, state, catalog);

        Assert.Equal(expected, check.State);
    }

    [Theory]
    [InlineData(1u, "G1", 5, 5, ScrollVerdict.Conflict)]      // aynı beceri
    [InlineData(2u, "G1", 6, 5, ScrollVerdict.Conflict)]      // aynı Basic_Group
    [InlineData(2u, "G2", 5, 5, ScrollVerdict.Conflict)]      // aynı Overlap
    [InlineData(2u, "G2", 6, 5, ScrollVerdict.Unverified)]    // farklı, ama kayıt kanıtı yok
    [InlineData(0u, "", 0, 5, ScrollVerdict.Compatible)]      // açık buff yok
    [InlineData(0u, "", 0, 0, ScrollVerdict.Unverified)]      // scroll'un çakışma grubu yok
    public void ScrollCompatibilityDecidesAgainstActiveBuffs(uint activeSkill, string activeGroup, int activeOverlap, int scrollOverlap, ScrollVerdict expected)
    {
        var scroll = new BuffIdentity(1, "G1", scrollOverlap, "scroll");
        // The scroll is always skill 1 in group G1. Only its overlap and the single active buff
        // vary.
        BuffIdentity[] active = activeSkill == 0 ? [] : [new BuffIdentity(activeSkill, activeGroup, activeOverlap, "açık")];

        Assert.Equal(expected, ScrollCompatibility.DecideAgainst(scroll, active).Verdict);
    }
}
