/*
 * Keeps a fixed list of union-party game rules, each paired with its text key, and renders them as
 * a multi-line tooltip.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alrorex.Shared.Game;

/// <summary>
/// Birlik partisi oyun kurallarının özeti (Media.pk2 textuisystem anahtarlarıyla); paket biçimi değildir.
/// </summary>
public static class UnionPartyGameRules
{
    /// <summary>
    /// Key is the game text key the rule comes from; Text is the rule restated in a short sentence.
    /// </summary>
    public sealed record Rule(string Key, string Text);

    /// <summary>
    /// Ten rules; their order here is the line order in ToolTip.
    /// </summary>
    public static IReadOnlyList<Rule> All { get; } =
    [
        new("UIIT_STT_UNION_PARTY_NOT_JOINED_PARTY",
            "Birlik partisi için bir partide olmak gerekir."),
        new("UIIT_STT_UNION_PARTY_NOT_PARTY_LEADER",
            "Birlik isteğini parti lideri yapar (bilet de yalnız parti liderince kullanılır)."),
        new("UIIT_STT_UNION_PARTY_MASTER_ONLY",
            "Birlik isteği yalnız başka bir partinin liderine gönderilebilir."),
        new("UIIT_STT_UNION_PARTY_NO_TICKET",
            "İstek için Birlik Partisi Bileti gerekir."),
        new("UIIT_STT_UNION_PARTY_ERORR",
            "Birlik yalnız Eşya/EXP paylaşımı açık partiler arasında kurulur."),
        new("UIIT_STT_UNION_PARTY_DIFFERENCE_JOB",
            "Farklı meslek sınıfındaki partiler birlik kuramaz."),
        new("UIIT_STT_UNION_PARTY_COUNT_OVER",
            "Birlikteki parti sayısının bir üst sınırı vardır (phBot rehberi: mevcut partiye en çok 3 parti)."),
        new("UIIT_STT_UNION_PARTY_JOINED_ANOTHER_UNION_PARTY",
            "Başka bir birlik partisindeki oyuncu davet edilemez."),
        new("UIIT_STT_UNION_PARTY_JOIN_ERROR_DUPLE",
            "Süren bir birlik daveti varken ikincisi gönderilemez."),
        new("UIIT_STT_UNION_PARTY_DISPERSE",
            "Birlik lideri birliği dağıtabilir; diğer partiler birlikten ayrılır (UIIT_STT_UNION_PARTY_QUIT).")
    ];

    /// <summary>
    /// The tooltip is rebuilt on every read: a header line, then one bullet line per rule, all
    /// joined with Environment.NewLine. For the first rule, the bullet line reads "• Birlik partisi
    /// için bir partide olmak gerekir. (UIIT_STT_UNION_PARTY_NOT_JOINED_PARTY)".
    /// </summary>
    public static string ToolTip =>
        "Oyun kuralları (ALROREX Media.pk2 textuisystem; paket biçimi değil):" + Environment.NewLine +
        string.Join(Environment.NewLine, All.Select(r => $"• {r.Text} ({r.Key})"));
}
