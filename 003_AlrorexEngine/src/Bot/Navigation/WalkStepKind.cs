namespace Alrorex.Engine.Bot.Navigation;

// Bir yürüyüş adımının türü: Move ve Wait sürer, diğerleri planı sonuçlandırır.
public enum WalkStepKind
{
    Move,
    Wait,
    Arrived,
    Blocked,
    TimedOut,
    Unreachable,
    Cancelled,
}
