using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>Beceri seçicisinin satırı: beceri ve gösterilen metin.</summary>
public sealed record SkillChoice(SkillView Skill, string Text)
{
    public override string ToString() => Text;
}

/// <summary>Parti buff kuralının seçici satırı.</summary>
public sealed record PartyBuffRuleRow(PartyBuffRule Rule, string Text)
{
    public override string ToString() => Text;
}
