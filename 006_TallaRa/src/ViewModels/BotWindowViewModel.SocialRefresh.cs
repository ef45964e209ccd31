/*
 * Refreshes the guild, academy and union social sections. For a section key, RefreshSocialSection
 * raises its text properties and syncs its bound lists from the current world and settings; an
 * unknown key does nothing. The command uses the selected section and falls back to "guild".
 */
using System.Windows.Threading;
using TallaRa.Services;
using Alrorex.GameData;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using Alrorex.Shared.Ipc;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TallaRa.ViewModels;

partial class BotWindowViewModel
{
    /// <summary>
    /// When the academy has info entries, the tooltip shows its raw head and a byte count capped at
    /// 96; otherwise it shows AcademyNote.
    /// </summary>
    public string AcademyInfoToolTip =>
        World?.Academy is { InfoCount: > 0 } ac
            ? $"Ham baş kısım (ilk {Math.Min(ac.InfoBytes, 96)} bayt, anlamı doğrulanmadı):"
                + $"{Environment.NewLine}{ac.InfoRawHead}"
            : AcademyNote;

    public string AcademyLevelText => GuildTexts.AcademyLevel(World?.Character);

    public string AcademyInvitesText =>
        GuildTexts.Invites(World?.Academy?.Invites, Settings.Academy.ShowInvites, "akademi");

    [RelayCommand]
    private void RefreshSocial() => RefreshSocialSection(SelectedSection?.Key ?? "guild");

    internal void RefreshSocialSection(string key)
    {
        WorldSnapshot? w = World;
        switch (key)
        {
            case "guild":
                OnPropertyChanged(nameof(GuildMembershipText));
                OnPropertyChanged(nameof(GuildHeaderText));
                OnPropertyChanged(nameof(GuildNoticeText));
                OnPropertyChanged(nameof(GuildSelfText));
                OnPropertyChanged(nameof(GuildStorageText));
                OnPropertyChanged(nameof(GuildInvitesText));
                // Members are synced by character id, and UiStats records each sync result under a
                // label.
                UiStats.List("guild-uyeler", GuildMembers.Sync(
                    w?.Guild?.Members ?? [],
                    m => m.CharId));
                // Invites are listed in reverse snapshot order and keyed by time plus inviter;
                // turning the setting off syncs an empty list.
                UiStats.List("guild-davetler", GuildInvites.Sync(
                    Settings.Guild.ShowInvites
                        ? (w?.Guild?.Invites ?? []).Reverse().ToList()
                        : [],
                    i => (i.Utc, i.InviterUid)));
                // Storage items are keyed by slot.
                UiStats.List("guild-depo", GuildStorageItems.Sync(
                    w?.Guild?.Storage?.Items ?? [],
                    i => i.Slot));
                break;
            case "academy":
                OnPropertyChanged(nameof(AcademyMembershipText));
                OnPropertyChanged(nameof(AcademyInfoToolTip));
                OnPropertyChanged(nameof(AcademyLevelText));
                OnPropertyChanged(nameof(AcademyInvitesText));
                UiStats.List("akademi-davetler", AcademyInvites.Sync(
                    Settings.Academy.ShowInvites
                        ? (w?.Academy?.Invites ?? []).Reverse().ToList()
                        : [],
                    i => (i.Utc, i.InviterUid)));
                break;
            case "guildparty":
                RefreshUnionSection();
                break;
        }
    }
}
