using Alrorex.Shared.Bot;

namespace Alrorex.Engine.Bot;

/// <summary>
/// Açık bir canlı testin bütçesi: senaryo ayarı ve süre sınırı. Süre dolunca test biter ve yeni
/// hareket gönderilmez.
/// </summary>
public sealed class LiveTestGuard(LiveTestSettings record)
{
    private readonly long _startedTick = Environment.TickCount64;

    public LiveTestSettings Record { get; } = record;

    public bool Ended => Environment.TickCount64 - _startedTick >= Record.MaxMinutes * 60_000L;

    public bool HuntAllowed => !Ended;
}
