/*
 * A board row for one active buff, with its identity and display text fixed at creation; only the
 * remaining-time text can change afterwards and notify the view.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TallaRa.ViewModels;

/// <summary>Etkin bir buff'ın panodaki satırı. Kalan süre gözlemlenebilir;
/// SameBuff diğer tüm alanları karşılaştırır.</summary>
public sealed partial class ActiveBuffRow : ObservableObject
{
    public required uint SkillId { get; init; }

    public required uint Token { get; init; }

    public required string Name { get; init; }

    public required string EffectText { get; init; }

    public required string DurationText { get; init; }

    public string Icon { get; init; } = string.Empty;

    public string SeenText { get; init; } = "—";

    public string EndText { get; init; } = "—";

    [ObservableProperty]
    private string _remainingText = string.Empty;

    public string? Note { get; init; }

    /// <summary>
    /// True when every field except RemainingText matches, so rows that differ only in remaining
    /// time count as the same buff; two null Notes compare equal.
    /// </summary>
    internal bool SameBuff(ActiveBuffRow o)
    {
        return SkillId == o.SkillId && Token == o.Token && Name == o.Name && EffectText == o.EffectText && Icon == o.Icon && DurationText == o.DurationText && SeenText == o.SeenText && EndText == o.EndText && Note == o.Note;
    }
}
