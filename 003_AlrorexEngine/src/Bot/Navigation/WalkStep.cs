/*
 * Represents one step of a walk plan: either a point to move to or a settled result, together with
 * its reason. Move and Wait are the only kinds that do not end the plan.
 */
namespace Alrorex.Engine.Bot.Navigation;

// Bir yürüyüş planının tek adımı: gidilecek nokta ya da sonuç.
public readonly record struct WalkStep(WalkStepKind Kind, float X, float Y, float? Z, string Reason)
{
    public bool IsMove => Kind == WalkStepKind.Move;
    public bool IsFinal => Kind is not (WalkStepKind.Move or WalkStepKind.Wait);
    public bool Arrived => Kind == WalkStepKind.Arrived;

    public override string ToString()
        => Kind == WalkStepKind.Move
            ? $"Yürü → X:{X:0.0} Y:{Y:0.0} ({Reason})"
            : WalkText.Kind(Kind) + ": " + Reason;
}
