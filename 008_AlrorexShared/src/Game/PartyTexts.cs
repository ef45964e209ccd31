using System.Collections.Generic;
using Alrorex.Shared.Bot;

namespace Alrorex.Shared.Game;

/// <summary>Parti ekranı yazıları.</summary>
public static class PartyTexts
{
    /// <summary>Parti amacının görünen adı; bilinmeyen değer sayısıyla yazılır.</summary>
    public static string Purpose(byte purpose) => purpose switch
    {
        0 => "Avlanma",
        1 => "Görev",
        2 => "Ticaret",
        3 => "Hırsız",
        _ => $"amaç {purpose}",
    };

    /// <summary>Bit 1 EXP paylaşımı, bit 2 eşya paylaşımı, bit 4 davet izni; sonunda üye sınırı.</summary>
    public static string Type(byte type)
    {
        // Each flag is read from its own bit, so type 5 gives "EXP paylaşımlı, eşya serbest,
        // üyeler davet edebilir".
        string experience = (type & 1) != 0 ? "EXP paylaşımlı" : "EXP serbest";
        string items = (type & 2) != 0 ? "eşya paylaşımlı" : "eşya serbest";
        // With bit 4 clear this part is empty, so no stray comma appears before the cap.
        string invite = (type & 4) != 0 ? ", üyeler davet edebilir" : string.Empty;
        // The full type byte, invite bit included, is passed on to get the cap shown in brackets.
        int cap = PartySettings.MaxMembers(type);
        return $"{experience}, {items}{invite} (en çok {cap})";
    }

    /// <summary>Altın miktarı, Türkçe binlik ayraçlı.</summary>
    public static string Gold(long gold)
        => gold.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));

    /// <summary>type bit değeri → seçim etiketi; davet izni varsa eklenir.</summary>
    public static string TypeName(byte type)
        => TypeChoices[type & 3] + ((type & 4) != 0 ? " · üyeler davet edebilir" : string.Empty);

    /// <summary>Davet yanıt kodunun açıklaması; kod yoksa boş metin.</summary>
    public static string InviteCode(int? code) => code switch
    {
        11276 => " (kod 0x2C0C: ret kodu)",
        11280 => " (kod 0x2C10: yanıtsız davet düştü)",
        null => string.Empty,
        _ => $" (kod 0x{code:X4}; anlamı doğrulanmadı)",
    };

    /// <summary>Paylaşım türlerinin seçim etiketleri, type &amp; 3 sırasıyla.</summary>
    public static IReadOnlyList<string> TypeChoices { get; } =
    [
        "Bireysel Deneyim · Bireysel Eşya",
        "Paylaşımlı Deneyim · Bireysel Eşya",
        "Bireysel Deneyim · Paylaşımlı Eşya",
        "Paylaşımlı Deneyim · Paylaşımlı Eşya",
    ];
}
