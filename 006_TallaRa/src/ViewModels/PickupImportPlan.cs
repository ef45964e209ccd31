using Alrorex.Shared.Bot;

namespace TallaRa.ViewModels;

/// <summary>
/// Bir toplama profilini bir hesaba takmadan önce ne olacağını gösteren plan:
/// ortaya çıkacak ayar, fark satırları ve eklenen, kaldırılan ve değişen
/// kural ile değişen seçenek sayıları.
/// </summary>
public sealed record PickupImportPlan(
    PickupSettings Result,
    IReadOnlyList<PickupDiffLine> Lines,
    int Added,
    int Removed,
    int Changed,
    int OptionsChanged,
    bool AssetPermissionKept)
{
    /// <summary>
    /// Only the four counts decide this; Lines and AssetPermissionKept play no part.
    /// </summary>
    public bool Empty => Added == 0 && Removed == 0 && Changed == 0 && OptionsChanged == 0;

    /// <summary>
    /// Zero counts still print: Added 2 and Changed 1 give "2 eklenecek, 0 kaldırılacak, 1
    /// değişecek kural; 0 seçenek değişecek."
    /// </summary>
    public string SummaryText => Empty
        ? "Fark yok: kaynak bu hesabın Toplama ayarıyla aynı."
        : $"{Added} eklenecek, {Removed} kaldırılacak, {Changed} değişecek kural; {OptionsChanged} seçenek değişecek.";
}
