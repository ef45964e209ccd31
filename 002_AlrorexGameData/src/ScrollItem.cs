/*
 * Derives display text, a buff identity and a support status from a timed scroll's fields, mostly
 * through ScrollCatalog.
 */
using Alrorex.Shared;

namespace Alrorex.GameData;

/// <summary>
/// Alana etki eden geçici parşömen öğesi: eşya, bağlı beceri, süre ve etkiler.
/// </summary>
public sealed record ScrollItem(
    uint ItemId,
    string ItemCode,
    string Name,
    string Icon,
    uint SkillId,
    string SkillCode,
    long DurationMs,
    IReadOnlyList<string> Effects,
    string SkillGroup = "",
    int Overlap = 0,
    bool ConsumableNbuf = false)
{
    public string Category => ScrollCatalog.CategoryOf(Effects);

    public string EffectText => string.Join(", ", Effects.Select(ScrollCatalog.EffectLabel));

    /// <summary>
    /// Integer division truncates, so 45000 ms gives "45 sn" but 90000 ms gives "1 dk", not 1.5.
    /// </summary>
    public string DurationText => DurationMs < 60_000 ? $"{DurationMs / 1000} sn" : $"{DurationMs / 60_000} dk";

    /// <summary>
    /// A new BuffIdentity is built on every read.
    /// </summary>
    public BuffIdentity Identity => new(SkillId, SkillGroup, Overlap, Name);

    public ScrollSupport Support => ScrollCatalog.SupportOf(this);
}
