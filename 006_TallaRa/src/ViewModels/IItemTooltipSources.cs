using System.Threading.Tasks;

namespace TallaRa.ViewModels;

/// <summary>Where an opened tooltip finds its data: the window's current snapshot, swapped whole by a
/// refresh.</summary>
public interface IItemTooltipSources
{
    /// <summary>The current snapshot.</summary>
    ItemTooltipSources Current { get; }

    /// <summary>A task the caller can await for the sources to be ready; may be null.</summary>
    Task? Ready { get; }
}
