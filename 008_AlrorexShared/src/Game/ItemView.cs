/*
 * Holds an item snapshot sent to the client and turns its durability fields into display strings:
 * a value text, and a source label that may carry a differing estimate.
 */
using System.Globalization;

namespace Alrorex.Shared.Game;

/// <summary>İstemciye gönderilen eşya anlık görüntüsü.</summary>
public sealed record ItemView(
    byte Slot,
    uint ItemId,
    string Code,
    string Name,
    int Amount,
    byte OptLevel,
    uint? Durability,
    int MagicOptions,
    string Kind,
    bool Rare,
    int ReqLevel,
    byte T1,
    byte T2,
    byte T3,
    byte T4,
    string Icon,
    uint? DurabilityMax = null,
    bool Worn = false,
    DurabilitySource DurabilitySource = DurabilitySource.None,
    uint? DurabilityEstimate = null,
    uint? DurabilityObserved = null,
    bool DurabilityKnown = true)
{
    /// <summary>
    /// Empty when Durability is null, or when it is 0 with a zero or null max and source None. A
    /// max gives "current/max" (40 and 120 → "40/120", plus " (düştü)" if Worn). Otherwise Unknown
    /// gives "40/?" and other sources give an invariant "40".
    /// </summary>
    public string DurabilityText =>
        Durability is { } current &&
        !(current == 0 && DurabilityMax is 0 or null &&
          DurabilitySource == DurabilitySource.None)
            ? DurabilityMax is { } max
                ? $"{current}/{max}{(Worn ? " (düştü)" : string.Empty)}"
                : DurabilitySource == DurabilitySource.Unknown
                    ? $"{current}/?"
                    : current.ToString(CultureInfo.InvariantCulture)
            : string.Empty;

    /// <summary>
    /// Only the repair and session labels append EstimateNote. None, or any unlisted value, yields
    /// an empty string.
    /// </summary>
    public string DurabilitySourceText => DurabilitySource switch
    {
        DurabilitySource.RepairRaised => "onarım" + EstimateNote,
        DurabilitySource.RepairUnchanged => "onarım, değişmedi" + EstimateNote,
        DurabilitySource.Estimate => "hesap (Media.pk2)",
        DurabilitySource.Session => "oturum, alt sınır" + EstimateNote,
        DurabilitySource.Unknown => "bilinmiyor",
        _ => string.Empty,
    };

    /// <summary>
    /// Appends only when an estimate exists and differs from DurabilityMax, including a null max.
    /// An estimate of 150 against a max of 120 gives " · hesap 150".
    /// </summary>
    private string EstimateNote =>
        DurabilityEstimate is { } estimate && estimate != DurabilityMax
            ? $" · hesap {estimate}"
            : string.Empty;
}
