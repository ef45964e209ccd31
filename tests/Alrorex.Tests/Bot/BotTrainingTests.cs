using System.Text.Json.Nodes;
using Alrorex.Engine.Bot;
using Alrorex.Engine.Game;
using Alrorex.Engine.Session;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using Alrorex.Stubs.ClientFolder;
using Alrorex.Tests.Engine;
using Xunit;

namespace Alrorex.Tests.Bot;

/// <summary>
/// Bot, lisans denetiminin arkasında ManagedWorker'ın kurduğu gibi (StatusTracker, oyun ana uygulaması, BotRuntime,
/// SessionSupervisor) stand-in dünyasında kasılır. Alp canavarların yanında başlar; her test kendi stand-in'ini açar.
/// </summary>
public sealed class BotTrainingTests
{
    private const ushort Region = ClientFolderWriter.Region;

    private static Action<JsonNode> Alp(int hp, int hpPotions) => world =>
    {
        var alp = world["accounts"]![0]!["characters"]![0]!;
        (alp["x"], alp["y"], alp["hp"]) = (96, 60, hp);
        var bag = new JsonArray(
            new JsonObject { ["slot"] = 6, ["item"] = ClientFolderWriter.SwordId },
            new JsonObject { ["slot"] = 19, ["item"] = ClientFolderWriter.ReturnScrollId, ["amount"] = 2 });
        if (hpPotions > 0) bag.Add(new JsonObject { ["slot"] = 17, ["item"] = ClientFolderWriter.HpPotionId, ["amount"] = hpPotions });
        alp["inventory"] = bag;
    };

    /// <summary>Mangnyang'ların çevresinde bir alan; saldırı yalnız becerisiyle.</summary>
    private static BotSettings Training() => new()
    {
        Attack = new() { Enabled = true, AttackSkills = [new(ClientFolderWriter.SmashLevel2, "Kılıç darbesi")], UseNormalAttack = false },
        Potions = new() { AutoHp = true, AutoHpPercent = 60 },
        Pickup = new() { Enabled = true, Rules = [new PickupRule { ItemId = ClientFolderWriter.HpPotionId, Pickup = true }] },
        Training = new() { Enabled = true, RouteFromTown = false, RouteOnStartInTown = false, ActiveIndex = 0, Areas = [new TrainingArea { Name = "Mangnyang", Region = Region, X = 100, Y = 60, Radius = 30 }] },
    };

    /// <summary>Oturum 'Oyunda'; bot ManagedWorker'daki gibi dünyaya bağlanınca bekleyen başlatmayı yapar. Kayıtlı
    /// ayarlar ManagedWorker'daki gibi <see cref="BotAction.UpdateSettings"/> ile verilirse yalnız giriş sonrası seçenekler
    /// botu başlatır.</summary>
    private static async Task<(StatusTracker Tracker, BotRuntime Bot, GameSession Session, Task<SessionOutcome> Run)> StartAsync(
        StandInGame game, BotSettings settings, CancellationToken stop, CancellationToken timeout, BotAction how = BotAction.Start)
    {
        var profile = game.Profile();
        var tracker = new StatusTracker(profile);
        var host = game.NewHost();
        var bot = new BotRuntime(tracker, () => host.Session?.World is { Ready: true } ? EngineCapability.All : EngineCapability.None, host);
        host.WorldAttached += bot.OnWorldAttached;
        bot.Handle(how, settings);
        var (_, inGame) = StandInGame.Watch(tracker, s => s.State == SessionState.InGame);
        var run = game.Supervisor(profile, tracker, host).RunAsync(stop);
        await inGame.WaitAsync(timeout);
        var session = await host.Attached.Task.WaitAsync(timeout);
        if (how == BotAction.Start) await StandInGame.Until(() => bot.Running, timeout);
        return (tracker, bot, session, run);
    }

    private static int Bag(GameSession s, uint item) => s.World.Snapshot().Inventory.Where(i => i.ItemId == item).Sum(i => i.Amount);

    [Fact]
    public async Task Bot_drinks_below_its_threshold_kills_a_monster_with_its_skill_picks_up_the_drop_and_stops_on_request()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        using var stop = new CancellationTokenSource();
        await using var game = new StandInGame(Alp(hp: 500, hpPotions: 2));
        var (tracker, bot, session, run) = await StartAsync(game, Training(), stop.Token, timeout.Token);

        // HP %50 < %60: an HP potion (heals 200) before anything else.
        await StandInGame.Until(() => session.World.Snapshot().Character.Hp >= 700, timeout.Token);
        // A Mangnyang killed by the skill, then its drops (25 gold and an HP potion) are picked up.
        await StandInGame.Until(() => session.World.AttackLog.Snapshot().Any(e =>
            e is { Kind: AttackLogKind.MyAction, SkillId: ClientFolderWriter.SmashLevel2, Killed: true }), timeout.Token);
        await StandInGame.Until(() => session.World.Snapshot().Character.Gold >= 5025 && Bag(session, ClientFolderWriter.HpPotionId) == 2, timeout.Token);
        Assert.Contains(session.World.AttackLog.Snapshot(), e => e is { Kind: AttackLogKind.Decision, Request: "hedef seçildi" });

        bot.Handle(BotAction.Stop, null, new CommandSource(null, "test"));
        Assert.False(bot.Running);
        Assert.False(tracker.Status.BotRunning);
        stop.Cancel();
        await run.WaitAsync(timeout.Token);
    }

    [Fact]
    public async Task Bot_returns_to_town_when_potions_run_out_stops_there_and_stops_again_when_the_session_leaves_the_world()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        using var stop = new CancellationTokenSource();
        await using var game = new StandInGame(Alp(hp: 1000, hpPotions: 0));
        var settings = Training() with { Return = new() { HpPotionsLow = true, HpPotionsMin = 0 } };
        var (tracker, bot, session, run) = await StartAsync(game, settings, stop.Token, timeout.Token);

        // No HP potion left: the return scroll takes Alp to town (45, 45) and, with the town tour off, the bot stops.
        // The stop clears Running before it writes the bot state, so the test waits for the state.
        await StandInGame.Until(() => tracker.Status.BotState?.Contains("HP iksiri 0") == true, timeout.Token);
        Assert.False(bot.Running);
        var me = session.World.Snapshot().Character;
        Assert.Equal((45f, 45f), (MathF.Round(me.X), MathF.Round(me.Y)));
        Assert.Equal(1, Bag(session, ClientFolderWriter.ReturnScrollId));

        bot.Handle(BotAction.Start, Training());
        Assert.True(bot.Running);
        stop.Cancel();
        await run.WaitAsync(timeout.Token);
        await StandInGame.Until(() => tracker.Status.BotState?.Contains("dünyadan çıkıldı") == true, timeout.Token);
        Assert.False(bot.Running);
    }

    [Fact]
    public async Task Bot_spends_every_free_stat_point_in_its_STR_INT_ratio()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        using var stop = new CancellationTokenSource();
        // Alp has three free points, STR 40 and INT 25; the ratio 2 STR + 1 INT spends all three.
        await using var game = new StandInGame();
        var settings = new BotSettings { StatPoints = new() { AutoAdd = true, Str = 2, Int = 1 } };
        var (_, _, session, run) = await StartAsync(game, settings, stop.Token, timeout.Token);

        await StandInGame.Until(() => session.World.Snapshot().Character is { StatPoints: 0, Str: 42, Int: 26 }, timeout.Token);
        stop.Cancel();
        await run.WaitAsync(timeout.Token);
    }

    [Fact]
    public async Task Stored_settings_start_nothing_while_the_after_login_options_start_the_bot_or_return_to_town()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        async Task Login(LoginAutomation login, Func<StatusTracker, BotRuntime, GameSession, Task> check)
        {
            using var stop = new CancellationTokenSource();
            await using var game = new StandInGame(Alp(hp: 1000, hpPotions: 5));
            var (tracker, bot, session, run) = await StartAsync(game, Training() with { Login = login }, stop.Token, timeout.Token, BotAction.UpdateSettings);
            await check(tracker, bot, session);
            stop.Cancel();
            await run.WaitAsync(timeout.Token);
        }

        // Nothing ticked: the bot never starts in the session (checked once the session has ended).
        StatusTracker? idle = null;
        await Login(new(), (tracker, _, _) => { idle = tracker; return Task.CompletedTask; });
        Assert.DoesNotContain(idle!.Logs.After(0), e => e.Message.StartsWith("Bot başladı", StringComparison.Ordinal));
        // "Botu başlat": training starts after login.
        await Login(new() { StartBotAfterLogin = true }, (_, bot, _) => StandInGame.Until(() => bot.Running, timeout.Token));
        // "Şehre dön": one return scroll takes Alp from (96, 60) to town (45, 45).
        await Login(new() { ReturnToTownAfterLogin = true }, (_, _, session) => StandInGame.Until(() =>
            session.World.Snapshot().Character is { X: > 44.5f and < 45.5f, Y: > 44.5f and < 45.5f }
            && Bag(session, ClientFolderWriter.ReturnScrollId) == 1, timeout.Token));
    }
}
