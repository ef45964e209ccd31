/*
 * Pairs a SoundRule with the label shown for it.
 */
using Alrorex.Shared.Bot;

namespace TallaRa.ViewModels;
public sealed record SoundRuleRow(SoundRule Rule, string Label);
