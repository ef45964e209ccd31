namespace TallaRa.ViewModels;

/// <summary>The kind of one ordered line of an item card.</summary>
public enum ItemTooltipLineKind
{
    /// <summary>A pair shown as <c>Left: Right</c>.</summary>
    Pair,
    /// <summary>Two or more columns, kept in order.</summary>
    Columns,
    /// <summary>Plain sentence, one row of its own.</summary>
    Text,
    /// <summary>A coloured special block.</summary>
    Special,
    /// <summary>A header inside a special block.</summary>
    Section,
    /// <summary>Text that could not be parsed.</summary>
    Unknown,
    /// <summary>A line saying the card is incomplete.</summary>
    Missing,
    /// <summary>Commentary below the tooltip's table.</summary>
    Note,
    /// <summary>A closing line below the card.</summary>
    Footer,
    /// <summary>The item's code name and id.</summary>
    Id,
    /// <summary>A requirement (level, race, mastery) shown as a pair.</summary>
    Requirement,
}
