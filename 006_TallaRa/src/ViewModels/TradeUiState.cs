/*
 * Immutable snapshot of what the trade screen shows, covering the live trade, selection flags,
 * gold input and the requests waiting, and command decisions are made from it. Gate maps each
 * command kind to a string or null.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using Alrorex.Shared.Ipc;

namespace TallaRa.ViewModels;

/// <summary>Ticaret ekranında gösterilen durum; komut kararları buna göre verilir.</summary>
internal sealed record TradeUiState
{
    /// <summary>
    /// By default Gate returns null for every command kind.
    /// </summary>
    public Func<TradeCommandKind, string?> Gate { get; init; } = _ => null;
    public bool Live { get; init; }
    public TradeView? Trade { get; init; }
    public long? ShownRevision { get; init; }
    public string PlayerName { get; init; }
    public bool PlayerVisible { get; init; }
    public string? PlayerGoneName { get; init; }
    public TradeRequestView? TargetRequest { get; init; }
    public int PendingRequests { get; init; }
    public bool BagSelected { get; init; }
    public bool MyItemSelected { get; init; }
    public string? GoldInput { get; init; }
    public ulong? AvailableGold { get; init; }
}
