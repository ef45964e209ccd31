using System.Globalization;
using System.Text.Json.Serialization;
using Alrorex.Shared.Game;

namespace TallaRa.Data;

/// <summary>Item do cache: o que o jogador carregava, sem campo da posse de outro personagem.</summary>
public sealed record StorageCacheItem(byte Slot, uint ItemId, string Code, string? Name, int Amount, byte OptLevel, uint? Durability, int MagicOptions, string? Kind, bool Rare,
                                      int ReqLevel, byte T1, byte T2, byte T3, byte T4, string? Icon)
{
    /// <summary>
    /// Captura de <paramref name="i"/>, so com os campos que o cache guarda.
    /// </summary>
    public static StorageCacheItem From(ItemView i) =>
        new(i.Slot, i.ItemId, i.Code, i.Name, i.Amount, i.OptLevel, i.Durability, i.MagicOptions, i.Kind, i.Rare, i.ReqLevel, i.T1, i.T2, i.T3, i.T4, i.Icon);

    /// <summary>Visao para a grade.</summary>
    public ItemView ToView() => new(Slot, ItemId, Code ?? string.Empty, Name ?? ItemId.ToString(CultureInfo.InvariantCulture), Amount, OptLevel, Durability, MagicOptions,
                                    Kind ?? string.Empty, Rare, ReqLevel, T1, T2, T3, T4, Icon ?? string.Empty, null, false, default, null, null, true);
}

/// <summary>
/// O que a sala guarda do Armazem de um personagem.
/// </summary>
public sealed record StorageCacheEntry
{
    /// <summary>Versao do formato gravado.</summary>
    public int Version { get; init; } = 1;

    public Guid ProfileId { get; init; }

    public string Server { get; init; } = string.Empty;

    public string Character { get; init; } = string.Empty;

    /// <summary>Quantidade de slots do Armazem.</summary>
    public int Capacity { get; init; }

    public ulong Gold { get; init; }

    /// <summary>
    /// Defaults to an empty array, so an entry created without items still has a list to enumerate.
    /// </summary>
    public IReadOnlyList<StorageCacheItem> Items { get; init; } = Array.Empty<StorageCacheItem>();

    /// <summary>Quando o Armazem do personagem foi visto pela primeira vez.</summary>
    public DateTime FirstSeenUtc { get; init; }

    /// <summary>Ultima leitura do Armazem.</summary>
    public DateTime? ReadUtc { get; init; }

    /// <summary>Momento a partir do qual a leitura vale.</summary>
    public DateTime? ReadAfterUtc { get; init; }

    /// <summary>Ultima mudanca conhecida.</summary>
    public DateTime ChangedUtc { get; init; }

    /// <summary>Ultima prova viva da sala.</summary>
    public DateTime LastLiveUtc { get; init; }

    public string Session { get; init; } = string.Empty;

    public string Signature { get; init; } = string.Empty;

    /// <summary>
    /// Derived from the stored fields, so it is not written to the file.
    /// </summary>
    [JsonIgnore]
    public StorageCacheKey Key => new(ProfileId, Server, Character);

    /// <summary>
    /// Assinatura do conteudo do Armazem: capacidade, ouro e itens, sem depender da ordem dos itens.
    /// </summary>
    public static string SignatureOf(int capacity, ulong gold, IReadOnlyList<ItemView> items)
    {
        // The FNV multiply and the sum are meant to wrap. In a checked context they would throw
        // OverflowException instead.
        unchecked
        {
            // No items gives a hash of sixteen zeros. Items.Count in the signature separates that
            // case.
            ulong h = 0;
            foreach (var i in items)
            {
                // Each item gets its own 64-bit FNV-1a hash, with this offset basis and prime.
                ulong per = 0xcbf29ce484222325UL;
                void per_mix(ulong v) { for (var k = 0; k < 8; k++) { per ^= (v >> (8 * k)) & 0xFF; per *= 0x100000001b3UL; } }
                // Only these fields count. A change limited to name, code, durability, kind,
                // requirements or icon keeps the signature.
                per_mix(i.Slot); per_mix(i.ItemId); per_mix((uint)i.Amount); per_mix(i.OptLevel); per_mix((uint)i.MagicOptions); per_mix(i.Rare ? 1u : 0);
                // soma, nao xor: dois itens identicos em slots diferentes nao podem cancelar o bloco
                h += per;
            }
            // For capacity 150, gold 1000 and three items, this gives "150:1000:3:" followed by
            // sixteen hex digits.
            return FormattableString.Invariant($"{capacity}:{gold}:{items.Count}:{h:X16}");
        }
    }

    /// <summary>Itens na ordem dos slots, para a grade desenhar como o jogo.</summary>
    public IReadOnlyList<ItemView> Views() => Items.OrderBy(i => i.Slot).Select(i => i.ToView()).ToList();
}
