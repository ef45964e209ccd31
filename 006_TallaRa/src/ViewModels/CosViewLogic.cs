using System.Globalization;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>COS eşyaları sayfasının tek satırı; <c>ToolTip</c> satırın
/// ipucu metnidir.</summary>
public sealed record CosItemRow(
    byte Slot, uint ItemId, string Name, int Amount, byte Plus,
    string Icon, string ToolTip)
{
    /// <summary>
    /// tr-TR grouping shows 12345 as "12.345".
    /// </summary>
    public string AmountText => Amount.ToString("N0", Tr);
    /// <summary>
    /// A plus level of zero shows nothing rather than "+0".
    /// </summary>
    public string PlusText => Plus > 0 ? $"+{Plus}" : string.Empty;
    /// <summary>
    /// As a static field, it is set before any instance exists, so declaring it after the
    /// properties that read it is harmless.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
}

/// <summary>Bir COS sekmesinin görünüm durumu: başlık, ayrıntı, okunan
/// veri metni ve ipucu, boş metin, canlılık/soluklaştırma bayrakları ve
/// yenileme butonunun durumu.</summary>
public sealed record CosTabState(
    string Title, string Detail, string ReadText, string ReadTip, string Empty,
    bool Live, bool Dim, bool CanRefresh, string RefreshTip, string ButtonNote)
{
    /// <summary>Boş metin yoksa panel gizlenir.</summary>
    public bool ShowEmpty => Empty.Length > 0;
}

/// <summary>Bir yenileme denemesinin sonucu: sekme durumu ve varsa
/// eşya satırları.</summary>
public sealed record CosTabResult(
    CosTabState State, IReadOnlyList<CosItemRow>? Rows);
