/*
 * Result of one pet pickup attempt, printed as a one-line Turkish message with the item, the
 * optional pet and the reason.
 */
namespace Alrorex.Engine.Bot;

public sealed record PetPickupOutcome(PetPickupResult Result, string Reason, uint ItemUid, string ItemName, uint? PetUid) {
    public bool Sent => Result == PetPickupResult.Sent;

    public override string ToString() => $"{(Sent ? "gönderildi" : "gönderilmedi")}: {ItemName} [{ItemUid}]{(PetUid is { } p ? $", pet {p}" : "")} — {Reason}";
}
