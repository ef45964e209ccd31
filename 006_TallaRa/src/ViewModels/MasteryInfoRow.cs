using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>Mastery row: live mastery plus target, next step and eligibility texts.</summary>
public sealed record MasteryInfoRow(MasteryView View, string TargetText, string NextText, string Eligibility)
{
    /// <summary>
    /// These forward View's values, so they always match the wrapped mastery.
    /// </summary>
    public uint Id => View.Id;
    public string Name => View.Name;
    public byte Level => View.Level;
    public int LearnedSkills => View.LearnedSkills;
}
