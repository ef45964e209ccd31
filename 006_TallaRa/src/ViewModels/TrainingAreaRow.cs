/*
 * Wraps one TrainingArea with its grid index, active and foreign flags and an optional problem,
 * turning the area's fields into display strings for the grid.
 */
using System;
using Alrorex.Shared.Bot;

namespace TallaRa.ViewModels;

/// <summary>One configured training area as lined up for the grid.</summary>
public sealed record TrainingAreaRow(
    int Index,
    TrainingArea Area,
    bool Active,
    bool Foreign,
    string? Problem)
{
    public string Name => Area.Name;
    public string ActiveMark => Active ? "●" : string.Empty;
    public string ShapeText => Area.ShapeText;
    public int Radius => Area.Radius;
    public int PickupRadius => Area.PickupRadius;

    /// <summary>
    /// Invariant formatting rounds coordinates to whole numbers in any culture, so X 12.6 shows as
    /// X:13.
    /// </summary>
    public string CenterText => Area.HasCenter
        ? FormattableString.Invariant(
            $"X:{Area.X:0} Y:{Area.Y:0}{(Area.IsDungeon ? " (zindan)" : string.Empty)} · {BotWindowViewModel.SourceText(Area.CenterSource)}")
        : "merkez yok";

    /// <summary>
    /// An owner of only whitespace shows a dash, and the foreign suffix is added only when there is
    /// an owner.
    /// </summary>
    public string OwnerText => Area.Owner.Trim().Length > 0
        ? Foreign ? Area.Owner + " (başka)" : Area.Owner
        : "—";
    public string RouteText => Area.Route.Trim().Length > 0 ? Area.Route : "—";

    /// <summary>
    /// A problem, when present, takes the place of the shape and center summary.
    /// </summary>
    public string ToolTipText => Problem is null
        ? $"{Name}: {ShapeText}, {CenterText}"
        : Name + ": " + Problem;
}
