/*
 * Pairs a LurePriority value with its display name and tooltip.
 */
using Alrorex.Shared.Bot;

namespace TallaRa.ViewModels;
public sealed record LurePriorityChoice(LurePriority Value, string Name, string Tip);
