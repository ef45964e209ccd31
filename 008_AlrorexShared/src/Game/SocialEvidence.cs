using System;
using System.Linq;

namespace Alrorex.Shared.Game;

/// <summary>
/// Evidence entry for the social / guild-member section. Status indicates whether the data is confirmed
/// or missing / only assumed by the client to be 0.
/// </summary>
public sealed record SocialEvidence(
    string Section,
    string Operation,
    string Packet,
    string Source,
    EvidenceStatus Status,
    string Note = "")
{
    public string StatusText => GuildEvidence.StatusText(Status);

    /// <summary>
    /// Empty entries, including an empty Operation or Note, are dropped so the tooltip has no blank
    /// lines. Lines are joined with the platform newline.
    /// </summary>
    public string ToolTipText => string.Join(Environment.NewLine, new[]
    {
        Operation,
        "Paket: " + Packet,
        "Kanıt: " + Source,
        "Durum: " + StatusText,
        Note.Length != 0 ? "Not: " + Note : string.Empty
    }.Where(static s => s.Length != 0));
}
