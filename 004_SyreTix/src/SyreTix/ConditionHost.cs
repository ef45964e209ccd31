/*
 * Runs the condition rules of a bot headlessly, alongside a game host. A 500 ms loop reads the
 * current bot settings and builds a rule context only when at least one enabled rule exists. It
 * then hands the context to ConditionRunner.Tick, which calls back into ExecuteAsync for each
 * action that fires. ExecuteAsync checks the session, the bot state and the bot's command gate for
 * each action kind before it acts. Game detach and attach events cancel or restart the runner's
 * work, and Dispose stops the loop.
 */
using Alrorex.Engine.Bot;
using Alrorex.Engine.Game;
using Alrorex.Engine.Session;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Ipc;

namespace SyreTix;

/// <summary>
/// Headless koşul motoru: sık tikle bağlamı hesaplar (<see cref="ConditionRunner.BuildContext"/>)
/// ve kuralları işler. Eylemleri yerel modülün genel API'sine çalıştırır (<see cref="IConditionActions"/>);
/// tetiklenmeler Worker loguna yazılır.
/// </summary>
internal sealed class ConditionHost : IConditionActions, IDisposable
{
    /// <summary>
    /// The same chat type value goes to both the command gate and the send call, so the gate checks
    /// exactly what is sent.
    /// </summary>
    private const byte PartyChatType = 4;

    private readonly WorkerGameHost _game;
    private readonly BotRuntime _bot;
    private readonly StatusTracker _tracker;
    private readonly ConditionRunner _runner;
    private readonly CancellationTokenSource _cts = new();

    public ConditionHost(WorkerGameHost game, BotRuntime bot, StatusTracker tracker)
    {
        _game = game;
        _bot = bot;
        _tracker = tracker;
        _runner = new ConditionRunner(this, (level, message) => _tracker.OnLog(level, message));
        // Detaching cancels the runner's in-flight actions so they never run against a gone
        // session; attaching tells the runner a new session began.
        _game.Detached += (_, _) => _runner.CancelAll();
        _game.Attached += _ => _runner.OnSessionStarted();
        // The loop starts from the constructor and keeps running in the background until Dispose
        // cancels _cts.
        _ = Task.Run(LoopAsync);
    }

    /// <summary>
    /// A bot that exposes IConditionModeSource gives its own mode. Any other bot maps only to
    /// Running or Stopped.
    /// </summary>
    private ConditionBotModes Mode() => _bot is IConditionModeSource direct
        ? direct.ConditionMode
        : _bot.Running ? ConditionBotModes.Running : ConditionBotModes.Stopped;

    private async Task LoopAsync()
    {
        // The loop ends quietly when Dispose cancels the token, because the
        // OperationCanceledException is caught and ignored.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(500));
        try
        {
            while (await timer.WaitForNextTickAsync(_cts.Token).ConfigureAwait(false))
            {
                var settings = _bot.Settings;
                var conditions = settings.Conditions;
                // When conditions are disabled or no rule is enabled, BuildContext is skipped and
                // Tick still runs, with a null context and the current UTC time.
                var context = conditions.Enabled && conditions.Rules.Any(r => r.Enabled)
                    ? ConditionRunner.BuildContext(_game.Session, settings, Mode(), _bot.StartedUtc)
                    : null;
                _runner.Tick(conditions, context, DateTime.UtcNow);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public async Task<Alrorex.Engine.Game.ActionOutcome> ExecuteAsync(ConditionAction action, CancellationToken ct)
    {
        // The session is read once, so every check inside a case sees the same instance.
        var session = _game.Session;
        switch (action.Kind)
        {
            case ConditionActionKind.Notify:
                if (session is null)
                {
                    return new(false, "Oyun oturumu yok; bildirim yazılmadı.");
                }

                session.World.AddNotification("Koşul", action.Argument);
                return new(true, "Bildirim yazıldı.");

            case ConditionActionKind.StartBot:
                if (_bot.Running)
                {
                    return new(true, "Bot zaten çalışıyor.");
                }

                _bot.Handle(BotAction.Start, null, new CommandSource(null, "Worker › Genel Koşullar › Botu başlat"));
                // Success is read from Running right after Handle. If the start is refused, the
                // message carries the tracker's current bot state.
                return new(_bot.Running, _bot.Running ? "Bot başlatıldı." : $"Bot başlatılamadı: {_tracker.Status.BotState}");

            case ConditionActionKind.StopBot:
                _bot.Handle(BotAction.Stop, null, new CommandSource(null, "Worker › Genel Koşullar › Botu durdur"));
                // Stopping is only requested, so it always reports success.
                return new(true, "Botu Durdur gönderildi (canlı test sürüyorsa güvenli sonlandırma).");

            case ConditionActionKind.ReturnToTown:
                // Town return is refused while the bot runs; the bot must be stopped first.
                if (_bot.Running)
                {
                    return new(false, "Bot çalışırken 'Şehre dön' eylemi uygulanmaz (dönüş kuralını ya da 'Botu durdur' + 'Şehre dön' sırasını kullanın).");
                }

                _bot.Handle(BotAction.ReturnTown, null, new CommandSource(null, "Worker › Genel Koşullar › Şehre dön"));
                return new(true, "Şehre dön istendi; sonuç ışınlanmayla loga yazılır.");

            case ConditionActionKind.UseItem:
                if (session is not { World.Ready: true })
                {
                    return new(false, "Oyun oturumu yok.");
                }

                // Eşya adı ya da koduyla (büyük/küçük harf duyarsız) çantadaki en küçük slot bulunur.
                var wanted = action.Argument.Trim();
                // Only slots from InventoryFirstSlot onward whose item has a Ref are considered.
                // Matches in slots 20 and 14 give 14. The cast to byte? makes "no match" or a null
                // player come back as null rather than slot 0.
                var useSlot = session.World.Read((pl, _) => pl?.Inventory.Values
                    .Where(i => i.Slot >= GameWorld.InventoryFirstSlot && i.Ref is not null &&
                        (string.Equals(i.Ref.Name, wanted, StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(i.Ref.Code, wanted, StringComparison.OrdinalIgnoreCase)))
                    .OrderBy(i => i.Slot).Select(i => (byte?)i.Slot).FirstOrDefault());
                if (useSlot is not byte slotByte)
                {
                    return new(false, $"Çantada '{wanted}' yok.");
                }

                // A non-null gate result is the reason the command is blocked, and the item is
                // then not used.
                var useBlock = _bot.GateGameCommand(GameAction.UseItem, new GameActionArgs { Slot = slotByte });
                if (useBlock is not null)
                {
                    return new(false, $"Gönderilmedi — {useBlock}");
                }

                return await session.Actions.UseItemAsync(slotByte, ct, $"Koşul: {wanted}").ConfigureAwait(false);

            case ConditionActionKind.ChatParty:
                if (session is not { World.Ready: true })
                {
                    return new(false, "Oyun oturumu yok.");
                }

                // A null party snapshot means the character is not in a party, so nothing is sent.
                if (session.World.PartySnapshot() is null)
                {
                    return new(false, "Partide değil; parti iletisi gönderilmedi.");
                }

                var chatBlock = _bot.GateGameCommand(GameAction.Chat, new GameActionArgs { ChatType = PartyChatType, Text = action.Argument });
                if (chatBlock is not null)
                {
                    return new(false, $"Gönderilmedi — {chatBlock}");
                }

                return await session.Actions.SendChatAsync(PartyChatType, null, action.Argument, ct).ConfigureAwait(false);

            case ConditionActionKind.SwitchProfile:
                // Profile switching is handed to ProfileSwitch with the bot and tracker.
                return ProfileSwitch.Execute(_bot, _tracker, action.Argument);

            default:
                // Action kinds with no case here fail with a message instead of throwing.
                return new(false, $"Desteklenmeyen eylem: {action.Kind}");
        }
    }

    public void Dispose()
    {
        // Cancelling first stops the loop from ticking again before the runner is disposed.
        _cts.Cancel();
        _runner.Dispose();
    }
}
