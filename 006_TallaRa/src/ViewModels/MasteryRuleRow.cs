using Alrorex.Shared.Bot;

namespace TallaRa.ViewModels;

/// <summary>
/// Beceri menzil kuralları ekranındaki bir satır.
/// </summary>
public sealed record MasteryRuleRow(MasteryRule Rule, string LevelText, string NextText, string State,
                                     string TargetText = "—");
