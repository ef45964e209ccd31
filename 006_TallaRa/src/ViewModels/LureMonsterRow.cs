/*
 * Presents a LureMonsterRule as a display row: monster rules show their model id and type rules
 * show a dash. The tooltip gives the rule's one-based position (Index + 1) and its id or rarity.
 */
using System.Globalization;
using Alrorex.Shared.Bot;

namespace TallaRa.ViewModels;
public sealed record LureMonsterRow(int Index, LureMonsterRule Rule)
{
    public string Kind => Rule.Kind == MonsterRuleKind.Monster ? "Canavar" : "Tür";

    public string Id => Rule.Kind == MonsterRuleKind.Monster
        ? Rule.MonsterId.ToString(CultureInfo.InvariantCulture)
        : "—";

    public string Name => Rule.Name;

    public string Tip => Rule.Kind == MonsterRuleKind.Monster
        ? $"Sıra #{Index + 1} · canavar kuralı (model kimliği {Rule.MonsterId}); yalnız bu kimliğe uyar."
        : $"Sıra #{Index + 1} · tür kuralı (nadirlik {Rule.Rarity}). Aynı canavarın kimlik kuralı varsa o önce gelir.";
}
