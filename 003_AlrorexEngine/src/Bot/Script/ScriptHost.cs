namespace Alrorex.Engine.Bot.Script;

using Alrorex.Engine.Game;
using Alrorex.GameData;

/// <summary>
/// Every hook is optional; a missing hook makes the executor skip that line, except stop, which
/// still ends the route.
/// </summary>
public sealed record ScriptHost
{
    /// <summary>use,returnscroll: dönüş parşömenini kullanan bot yolu; başarılı ⇒
    /// rota EndScript ile biter.</summary>
    public Func<CancellationToken, Task<ActionOutcome>>? ReturnScroll { get; init; }

    /// <summary>stop: bot işini bırakır (kılavuz: 'Bot will stop at that
    /// point').</summary>
    public Action<string>? StopBot { get; init; }

    /// <summary>disconnect: bağlantıyı kesme isteği (kılavuz: 'Client will
    /// close').</summary>
    public Action<string>? Disconnect { get; init; }

    /// <summary>profile,&lt;ad&gt;: etkin profili değiştir; başarılı ⇒ rota
    /// EndScript ile biter.</summary>
    public Func<string, ActionOutcome>? SwitchProfile { get; init; }
}
