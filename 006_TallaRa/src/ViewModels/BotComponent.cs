/*
 * Immutable view-model rows for the bot settings screens: condition rules and their parts,
 * dropdown choices, settings sections, purchasable items and town-run stops. The computed
 * properties turn the stored values into display labels and tooltips.
 */
namespace TallaRa.ViewModels;

/// <summary>Koşul listesindeki bir kural satırı; sıra numarası önceliği verir.</summary>
public sealed record ConditionRuleRow(int Index, bool Enabled, string Text, string Options = "", string Problems = "")
{
    /// <summary>
    /// Index is zero-based, so Index 2 shows as "3.".
    /// </summary>
    public string Number => $"{Index + 1}.";

    public bool HasOptions => Options.Length > 0;

    public bool HasProblems => Problems.Length > 0;

    /// <summary>
    /// Builds a multi-line tooltip: the priority line, with a disabled note only when Enabled is
    /// false, then either the options or a fixed no-options text, then the problems only when there
    /// are any.
    /// </summary>
    public string ToolTip =>
        $"Öncelik {Index + 1} (üstteki önce değerlendirilir ve komutları önce gider).{(Enabled ? string.Empty : " Devre dışı.")}"
        + (HasOptions ? "\nSeçenekler: " + Options : "\nSeçenek yok: koşul yanlıştan doğruya geçince bir kez; her bot durumunda.")
        + (HasProblems ? "\nSorun: " + Problems : string.Empty);
}

/// <summary>Açılır listelerde seçilebilen bir değer.</summary>
public sealed record Choice<T>(T Value, string Name, bool Enabled = true, string? Note = null);

/// <summary>Bir koşulun tek bir parçası.</summary>
public sealed record ConditionPartRow(int Index, string Text);

/// <summary>Bot ayarlarındaki bir bölüm.</summary>
public sealed record BotSection(string Key, string Title, string Glyph, bool Implemented, string? Note = null);

/// <summary>Seçilebilen bir eşya ve onu satan NPC'ler.</summary>
public sealed record ItemChoice(uint Id, string CodeName, string Name, int ReqLevel, long Price, string Icon, bool IsSox, string Sellers, bool TownBuyable)
{
    public string Display => $"{Name} [{Id}]";

    public string SellerText
    {
        get
        {
            // An empty Sellers string wins regardless of TownBuyable.
            if (Sellers.Length != 0)
            {
                if (!TownBuyable)
                    return Sellers + " (şehir turunda uğranmaz)";
                return Sellers;
            }
            return "NPC'de satılmıyor";
        }
    }
}

/// <summary>Şehir turunda bir durak.</summary>
public sealed record TownStopRow(bool Needed, string Text)
{
    /// <summary>
    /// Needed selects between the visit mark and the skip mark.
    /// </summary>
    public string Mark => Needed ? "✔ uğranacak" : "— geçilecek";
}
