/*
 * Describes one taxi edit by kind and name, with an optional amount and note.
 */
namespace Alrorex.Shared.Bot;

public sealed record TaxiEditCommand(
    TaxiEditKind Kind,
    string Name,
    long Amount = 0,
    string? Note = null);
