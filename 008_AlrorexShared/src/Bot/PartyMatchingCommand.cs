/*
 * Describes one party matching request. PostFrom builds a Post request from party settings. It
 * uses the taxi ad text as the title when taxi is enabled and advertised, and otherwise the
 * trimmed matching title.
 */
namespace Alrorex.Shared.Bot;

public sealed record PartyMatchingCommand
{
    public PartyMatchingOp Op { get; init; }

    public byte Page { get; init; }

    public uint EntryId { get; init; }

    public string Title { get; init; } = string.Empty;
    public PartyPurpose Purpose { get; init; }
    public byte MinLevel { get; init; } = 1;
    public byte MaxLevel { get; init; } = 140;
    public byte PartyType { get; init; }
    public uint RequestId { get; init; }
    public uint RequestType { get; init; }

    public static PartyMatchingCommand PostFrom(PartySettings party)
    {
        var taxi = party.Taxi;
        return new PartyMatchingCommand
        {
            Op = PartyMatchingOp.Post,
            Title = taxi is { Enabled: true, Advertise: true } ? party.Taxi.AdText : party.Matching.Title.Trim(),
            Purpose = party.Matching.Purpose,
            MinLevel = (byte)Math.Clamp(party.Matching.MinLevel, 1, 255),
            MaxLevel = (byte)Math.Clamp(party.Matching.MaxLevel, 1, 255),
            PartyType = party.PartyType,
        };
    }
}
