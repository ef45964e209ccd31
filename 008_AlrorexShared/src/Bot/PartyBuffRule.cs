/*
 * Pairs one skill reference with a list of player names it applies to.
 */
namespace Alrorex.Shared.Bot;

public sealed record PartyBuffRule
{
    public SkillRef Skill { get; set; } = new(0, string.Empty);
    public List<string> Players { get; set; } = new();
}
