using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Alrorex.GameData;
using Alrorex.Shared;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

public sealed partial class BotWindowViewModel : ObservableObject, IModuleAvailabilityHost, ISettingsImportHost
{
    /// <summary>How a sent party operation is confirmed against the world view.</summary>
    private sealed record PartyOpCheck(TimeSpan Timeout, Func<WorldSnapshot, string?>? Verified, bool SentIsFinal);

    /// <summary>A party operation that was sent and is awaiting confirmation.</summary>
    private sealed record PartyOp(Guid Id, string Label, DateTime SentUtc, PartyOpCheck Check);

    /// <summary>Compares pet rows by every displayed value so unchanged rows are not replaced.</summary>
    private sealed class PetRowComparer : IEqualityComparer<PetStatusView>
    {
        /// <summary>
        /// The comparer holds no state, so one shared instance serves every comparison.
        /// </summary>
        public static readonly PetRowComparer Instance = new();

        public bool Equals(PetStatusView? a, PetStatusView? b)
        {
            // Also covers both rows being null, which count as equal.
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            if (a is null || b is null)
            {
                return false;
            }

            return a.UniqueId == b.UniqueId
                && a.RefId == b.RefId
                && a.Name == b.Name
                && a.Level == b.Level
                && a.Hp == b.Hp
                && a.MaxHp == b.MaxHp
                && a.HgpPercent == b.HgpPercent
                && a.Dead == b.Dead
                && a.Visible == b.Visible
                && a.BadEffects == b.BadEffects
                && a.InventoryCapacity == b.InventoryCapacity
                && a.InventoryUsed == b.InventoryUsed
                && a.InventoryError == b.InventoryError;
        }

        /// <summary>
        /// Hashes only a subset of the fields Equals compares, so rows that are equal always hash
        /// alike. Rows differing only in unhashed fields share a bucket and are told apart by
        /// Equals.
        /// </summary>
        public int GetHashCode(PetStatusView p) => HashCode.Combine(p.UniqueId, p.Hp, p.Dead, p.Visible);
    }

    /// <summary>The connection parameters as entered in the window.</summary>
    internal readonly record struct ConnectionFields(
        string Username,
        string ServerName,
        string CharacterName,
        string SilkroadDirectory,
        int DivisionIndex,
        ProxyFields Proxy,
        bool ReloginEnabled,
        int ReloginBase,
        int ReloginMax,
        int ReloginAttempts,
        int KeepAlive);

    /// <summary>The proxy parameters; all empty when the proxy is not used.</summary>
    internal readonly record struct ProxyFields(bool Use, string Host, int Port, string User)
    {
        public static ProxyFields Of(bool use, string host, int port, string user)
        {
            // A disabled proxy drops host, port and user, so two disabled settings compare equal
            // whatever text was left in the fields.
            if (!use)
            {
                return new ProxyFields(false, string.Empty, 0, string.Empty);
            }

            // Only the user is defaulted to empty; host is kept as given.
            return new ProxyFields(true, host, port, user ?? string.Empty);
        }
    }
}
