/*
 * Restores saved bot settings and runs the party section of the bot window, working from the
 * latest world snapshot. A settings backup is re-read from the database, parsed and, after
 * confirmation, loaded into the editor without being saved. Invite answers, kicks and leaves all
 * go through SendParty, which refuses to send while PartyOfflineReason gives a reason. Otherwise
 * it records one PartyOp with a timeout and an optional success check, then forwards to SendGame.
 * RefreshPartySection re-syncs the member and invite-candidate tables, checks the pending
 * operation against the new world and raises change notifications for the derived texts.
 * _answeredPartyInvite stops a second answer to the same invite.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TallaRa.Data;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using Alrorex.Shared.Ipc;

namespace TallaRa.ViewModels;

public sealed partial class BotWindowViewModel : ObservableObject, IModuleAvailabilityHost, ISettingsImportHost
{
    /// <summary>Profilin son ayar yedekleri (en yenisi üstte) tabloyu doldur; böyle bir yedek yoksa nedeniyle açıklar.</summary>
    [RelayCommand]
    private void RefreshSettingsBackups()
    {
        // Cleared first so repeated refreshes do not stack duplicate rows; rows keep the order the
        // database returns.
        SettingsBackups.Clear();
        foreach (var (id, time) in _main.Database.GetBotSettingsHistory(Row.Id))
        {
            SettingsBackups.Add(new SettingsBackupRow(id, time));
        }
        // Preselects the first (newest) row; stays null when there are no backups, which
        // RestoreSettingsBackup then reports.
        SelectedSettingsBackup = SettingsBackups.FirstOrDefault();
        SettingsBackupMessage = SettingsBackups.Count == 0
            ? "Henüz yedek yok: ayarlar her değiştirilip kaydedildiğinde önceki hâli yedeklenir (profil başına en çok 20)."
            : $"{SettingsBackups.Count} yedek (en yenisi üstte).";
    }

    /// <summary>Seçili yedeği ekrana yükler (kaydetmez — operatör 'Ayarları Kaydet' ile etkinleştirir; şu anki ayar da yedeklenir).</summary>
    [RelayCommand]
    private void RestoreSettingsBackup()
    {
        var row = SelectedSettingsBackup;
        if (row is null)
        {
            SettingsBackupMessage = "Önce bir yedek seçin.";
            return;
        }
        // The JSON is fetched again by profile id and backup id instead of being kept from the
        // listing, so a null here means the record is gone since the table was filled.
        var json = _main.Database.GetBotSettingsHistoryJson(Row.Id, row.Id);
        if (json is null)
        {
            SettingsBackupMessage = "Yedek okunamadı (kayıt bulunamadı); ayarlar değişmedi.";
            return;
        }
        // A parse failure returns before anything is assigned, so the current Settings stay
        // exactly as they were and the parser's error text is shown.
        if (!BotSettings.TryFromJson(json, out var restored, out var error))
        {
            SettingsBackupMessage = "Yedek okunamadı (" + error + "); ayarlar değişmedi.";
            return;
        }

        // The default button is No, so only an explicit Yes goes on; any other result leaves the
        // editor untouched.
        if (MessageBox.Show(row.Text + " ekrana yüklenecek; kaydedilmemiş değişiklikler kaybolur. Etkin olması için sonra 'Ayarları Kaydet' gerekir (şu anki ayar da yedeklenir). Devam edilsin mi?",
                "Yapılandırmayı geri yükle", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        // Only the in-memory Settings are replaced; nothing is written to the database.
        // RefreshLists must follow so list views built from settings show the restored values.
        Settings = restored;
        RefreshLists();
        SettingsBackupMessage = row.Text + " ekrana yüklendi. Etkin olması için 'Ayarları Kaydet'.";
        // The same text is copied to the general settings message so it is also visible outside
        // the backup panel.
        SettingsMessage = SettingsBackupMessage;
    }

    // ---- Parti ----

    /// <summary>Parti bölümü kullanılabilir mi?</summary>
    public static bool PartyMatchingAvailable => PartyMatchingGate.ProductionAvailable;

    /// <summary>Parti işlemleri için onay sağlayıcısı (metin, başlık → evet/hayır).</summary>
    internal Func<string, string, bool> PartyConfirm { get; set; }

    /// <summary>
    /// Test hooks: the last sent action and every command id, filled only by SendParty after the
    /// offline check passes.
    /// </summary>
    internal (GameAction Action, GameActionArgs Args)? LastPartyCommandForTests { get; private set; }
    internal List<Guid> PartyCommandIdsForTests { get; } = new();

    /// <summary>Parti işlemlerinin gönderilemeyeceği neden; bağlantı varsa null.</summary>
    internal string? PartyOfflineReason()
    {
        // World is read once into a local so both checks below look at the same snapshot.
        var world = World;
        // This pattern is true only when a snapshot exists but has no character; a null World does
        // not match here.
        if (world is { Character: null })
        {
            return "canlı oyun verisi yok (oyun bağlantısı kopmuş olabilir)";
        }
        // A null Status skips this check, so with both World and Status null the result is null
        // and party commands are treated as sendable.
        if (Status is not null && !IsInGame)
        {
            return "oyun bağlantısı yok (oturum oyunda değil)";
        }
        return null;
    }

    /// <summary>
    /// Empty while connected; otherwise wraps the reason so the table is marked as showing stale
    /// data.
    /// </summary>
    public string PartyOfflineText
    {
        get
        {
            var reason = PartyOfflineReason();
            return reason is null
                ? string.Empty
                : "Bağlantı yok: " + reason + ". Tablo son bilinen veriyi gösterir; parti işlemleri gönderilmez.";
        }
    }

    public bool PartyOffline => PartyOfflineReason() is not null;

    /// <summary>Parti komutunu gönderir; bağlantı yoksa göndermez ve nedenini yazar.</summary>
    private Task SendParty(GameAction action, GameActionArgs args, string label, string tab, PartyOpCheck? op = null)
    {
        // The offline check comes before any state change, so a refused send leaves _partyOp and
        // the test hooks untouched.
        var offline = PartyOfflineReason();
        if (offline is not null)
        {
            GameActionMessage = label + ": gönderilmedi — " + offline + ".";
            return Task.CompletedTask;
        }

        LastPartyCommandForTests = (action, args);
        // One fresh id per send; it goes both into the PartyOp and to SendGame, so the tracked
        // operation and the sent command share it.
        var commandId = Guid.NewGuid();
        PartyCommandIdsForTests.Add(commandId);
        // Overwrites any earlier operation, so only the latest party command is tracked. Without a
        // caller check the default is a 45 s timeout, no success predicate and a false flag.
        _partyOp = new PartyOp(commandId, label, DateTime.UtcNow, op ?? new PartyOpCheck(TimeSpan.FromSeconds(45), null, false));
        PartyOperationText = label + ": istek iletildi; sunucu sonucu bekleniyor…";
        return SendGame(action, args, label, "Manager › Parti › " + tab, commandId);
    }

    /// <summary>Parti ve eşleştirme bölümünü yeniler.</summary>
    private void RefreshPartySection()
    {
        OnPropertyChanged(nameof(PartyText));
        var world = World;
        // Rows are matched by key ("m" plus member id for members, "d" plus player unique id for
        // invite rows), so a member and an invite to the same player never collide.
        UiStats.List("parti", PartyRows.Sync(BuildPartyRows(world), r => r.Key));
        UiStats.List("parti-davet-aday", PartyInviteCandidates.Sync(BuildInviteCandidates(world), c => c.UniqueId));
        SyncMatchingRows();
        // Runs after the tables are synced, so the pending operation is judged against the same
        // world the rows were built from.
        EvaluatePartyOp(world);
        // Properties are raised by string name, so renaming any of these properties also needs
        // this list updated or its bindings stop refreshing.
        foreach (var name in (string[])["PartyInviteText", "HasPartyInvite", "PartyDeparturesText", "AmPartyLeader", "MatchingStatusText",
            "MatchingPageText", "HasMatchingRequest", "MatchingRequestText", "PartyStatusText", "PartyLeaderChangeText", "PartyIsEmpty",
            "PartyOfflineText", "PartyOffline", "CanLeaveParty", "CanInvitePartyPlayer", "InvitePartyButtonText", "MatchingPostProblem"])
        {
            OnPropertyChanged(name);
        }
    }

    internal void RefreshPartySectionForTests() => RefreshPartySection();

    /// <summary>Ayarlardaki taksi seçimini temizler; değişiklik olduysa günlüğe yazar.</summary>
    internal bool DisableTaxi(BotSettings settings)
    {
        // Sanitize reports whether anything changed; when it did not, nothing is logged and false
        // is returned.
        if (!TaxiRemoval.Sanitize(settings, out var enabled))
        {
            return false;
        }
        _main.AddManagerLog(LogLevel.Info, Row.ProfileName, TaxiRemoval.LogFor(enabled), false);
        return true;
    }

    /// <summary>Parti seçeneklerine bağlı özellikleri yeniden bildirir.</summary>
    private void RaisePartyOptions()
    {
        // Raised by string name, as in RefreshPartySection; every option-derived property the view
        // binds must appear here.
        foreach (var name in (string[])["PartyAcceptOnlyInArea", "PartyLeaderNotListed", "PartyLeaderInArea", "PartyLeaderOutsideArea",
            "PartyLeaderLegacyVisible", "PartyExpShared", "PartyItemShared", "PartyAnyoneCanInvite", "PartyTypeText", "PartyTypeIndex",
            "MatchingPurposeIndex", "PartyNameTestResult", "PartyAcceptEnabled", "PartyAcceptAll", "PartyAcceptListed", "PartyInviteEnabled",
            "PartyInviteAll", "PartyInviteListed", "PartyLeaveRule", "MatchingPostProblem", "PartyRefuseUnlisted", "AcceptPolicyIndex",
            "InvitePolicyIndex", "MatchingTitle", "MatchingMinLevel", "MatchingMaxLevel"])
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>Oyundaki karakterin adı.</summary>
    private string? MyName => World?.Character?.Name;

    /// <summary>Parti lideri bu karakter mi?</summary>
    public bool AmPartyLeader => World?.Party is { } party
        && party.Members.FirstOrDefault(m => m.MemberId == party.LeaderId) is { } leader
        && string.Equals(leader.Name, MyName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Filled only through Sync in RefreshPartySection; PartyIsEmpty reads its count.
    /// </summary>
    public SnapshotCollection<PartyMemberRow> PartyRows { get; } = new();

    /// <summary>Parti üyelerinden ve yanıtlanmamış gönderilmiş davetlerden tablo satırlarını kurar.</summary>
    internal static IReadOnlyList<PartyMemberRow> BuildPartyRows(WorldSnapshot? w)
    {
        // A null world gives an empty table, not an error.
        if (w is null)
        {
            return Array.Empty<PartyMemberRow>();
        }

        var me = w.Character?.Name;
        // Visible players are keyed by name ignoring case; when two entities share a name only the
        // first is kept.
        var players = w.Entities.Where(e => e.Kind == "Player")
            .GroupBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var extras = w.PartyExtras;
        // Extra per-member data (region name, join time) keyed by MemberId; an empty dictionary
        // stands in when PartyExtras is missing.
        var roster = extras?.Members.ToDictionary(m => m.MemberId) ?? new Dictionary<uint, PartyMemberInfoView>();
        var outgoing = extras?.OutgoingInvites ?? Array.Empty<PartyOutgoingInviteView>();
        var rows = new List<PartyMemberRow>();
        if (w.Party is { } sv)
        {
            foreach (var m in sv.Members)
            {
                var isMe = string.Equals(m.Name, me, StringComparison.OrdinalIgnoreCase);
                var hasEntity = players.TryGetValue(m.Name, out var e);
                string place;
                // Location precedence: own character position, then a visible entity's position,
                // then the member's reported position when Region is non-zero (marked not
                // visible), else unknown.
                if (isMe && w.Character is { } me0)
                {
                    place = Place(me0.RegionName, me0.X, me0.Y);
                }
                else if (hasEntity)
                {
                    place = Place(roster.GetValueOrDefault(m.MemberId)?.RegionName, e!.X, e.Y);
                }
                else if (m.Region != 0)
                {
                    place = Place(roster.GetValueOrDefault(m.MemberId)?.RegionName, m.X, m.Y) + " · görünmüyor";
                }
                else
                {
                    place = "bilinmiyor · görünmüyor";
                }
                // Latest non-pending outgoing invite to this member, matched by name. When found,
                // the role reads as accepted at DoneUtc, or SentUtc when DoneUtc is null.
                var outgoingInvite = outgoing.LastOrDefault(o => o.State != PartyOutgoingInviteState.Pending
                    && string.Equals(o.Player, m.Name, StringComparison.OrdinalIgnoreCase));
                string role;
                if (!isMe)
                {
                    role = outgoingInvite is not null ? "davetimizi kabul etti "
                        + (outgoingInvite.DoneUtc ?? outgoingInvite.SentUtc).ToLocalTime().ToString("HH:mm")
                        : roster.GetValueOrDefault(m.MemberId)?.JoinedUtc is { } joined
                            ? $"katıldı {joined.ToLocalTime():HH:mm:ss}"
                            : "partide";
                }
                else
                {
                    role = "siz";
                }
                // The leader suffix is applied after the role is chosen; for the own character the
                // whole role becomes "you · leader".
                if (m.MemberId == sv.LeaderId)
                {
                    role = isMe ? "siz · lider" : role + " · lider";
                }
                // Visible is true for the own character or when a matching entity was seen; the
                // final false marks a real member row.
                rows.Add(new PartyMemberRow($"m{m.MemberId}", m.MemberId, m.Name, m.Guild ?? string.Empty,
                    m.Level, Percent(m.HpPercent), Percent(m.MpPercent), m.MemberId == sv.LeaderId,
                    isMe, isMe || hasEntity, place, role, false));
            }
        }

        // Pending invites are grouped by player unique id and the last of each group is kept. For
        // example, two pending invites to the same player give one row, using the later one's
        // state text.
        foreach (var invite in outgoing.Where(o => o.State == PartyOutgoingInviteState.Pending).GroupBy(o => o.PlayerUniqueId).Select(g => g.Last()))
        {
            // Skipped when a row with that name already exists, for example a player who already
            // shows as a member.
            if (rows.Any(r => string.Equals(r.Name, invite.Player, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            var player = players.GetValueOrDefault(invite.Player);
            // Invite rows have MemberId 0 and "—" for HP and MP, and take guild, level and
            // position from a visible entity when one exists.
            rows.Add(new PartyMemberRow($"d{invite.PlayerUniqueId}", 0, invite.Player, player?.Guild ?? string.Empty,
                player?.Level ?? 0, "—", "—", false, false, player is not null,
                player is not null ? Place(null, player.X, player.Y) : "bilinmiyor · görünmüyor", invite.StateText, true));
        }
        return rows;
    }

    /// <summary>Yüzde değerini gösterir; bilinmiyor ya da 100'ü aşıyorsa "?".</summary>
    private static string Percent(byte? value) => value is { } v and <= 100 ? $"%{v}" : "?";

    /// <summary>
    /// Uses invariant culture and rounds to whole numbers; a blank region is dropped. For example,
    /// region "X" at (12.6, 3.2) gives "X (13, 3)", and a null region gives "(13, 3)".
    /// </summary>
    private static string Place(string? region, float x, float y)
        => (string.IsNullOrWhiteSpace(region) ? string.Empty : region + " ")
            + FormattableString.Invariant($"({x:0}, {y:0})");

    /// <summary>Parti numarası, üye sayısı, lider ve parti türü özeti.</summary>
    public string PartyStatusText
    {
        get
        {
            var party = World?.Party;
            if (party is null)
            {
                return "Partide değil.";
            }

            var leader = party.Members.FirstOrDefault(m => m.MemberId == party.LeaderId);
            // The member cap comes from the party type in PartyExtras; without that type it shows
            // "?".
            var max = World!.PartyExtras?.PartyType is { } pt ? PartySettings.MaxMembers(pt).ToString(System.Globalization.CultureInfo.InvariantCulture) : "?";
            // The type name falls back to the raw party.Setting when PartyExtras has no party
            // type.
            return $"Parti #{party.PartyId} · {party.Members.Count}/{max} üye · Lider: {(leader is null ? "bilinmiyor" : string.Equals(leader.Name, MyName, StringComparison.OrdinalIgnoreCase) ? leader.Name + " (siz)" : leader.Name)} · {(World.PartyExtras?.PartyType is { } t ? PartyTexts.TypeName(t) : party.Setting)}";
        }
    }

    public string PartyLeaderChangeText
    {
        get
        {
            // Empty when no leader change was recorded.
            var change = World?.PartyExtras?.LeaderChange;
            if (change is null)
            {
                return string.Empty;
            }

            return $"Lider değişti: {change.OldLeader} → {change.NewLeader} ({change.Local:HH:mm:ss})";
        }
    }

    /// <summary>
    /// Correct only after PartyRows has been synced, which RefreshPartySection does before raising
    /// this.
    /// </summary>
    public bool PartyIsEmpty => PartyRows.Count == 0;

    /// <summary>Süresi dolmamış ve henüz yanıtlanmamış bir parti daveti var mı?</summary>
    public bool HasPartyInvite
    {
        get
        {
            var w = World;
            var invite = w?.PartyExtras?.Invite;
            // Age is measured against the world snapshot's clock (w.Utc), not the local clock. An
            // invite that is older, not a party invite, or already answered gives false.
            if (invite is { IsParty: true } && w!.Utc - invite.Utc < PartySettings.InviteLifetime)
            {
                return !InviteAnswered(invite);
            }

            return false;
        }
    }

    public string PartyInviteText
    {
        get
        {
            var extras = World?.PartyExtras;
            var invite = extras?.Invite;
            if (invite is { IsParty: true })
            {
                // Aynı satırın dürüst ömrü: 30 sn sonra sunucu zaten düşürmüş olmalıydı.
                var age = (int)Math.Max(0, (World!.Utc - invite.Utc).TotalSeconds);
                // An answered invite shows as awaiting the result whatever its age.
                if (InviteAnswered(invite))
                {
                    return "Parti daveti: " + invite.Player + " — yanıt gönderildi, sonuç bekleniyor.";
                }
                // The clamped age in whole seconds is compared with the invite lifetime; at or
                // past it the text says the server should have dropped the invite.
                return age < PartySettings.InviteLifetime.TotalSeconds
                    ? $"Bekleyen parti daveti: {invite.Player} · {PartyTexts.Type(invite.Setting ?? 0)} · {age} sn önce"
                    : $"Parti daveti: {invite.Player} ({invite.Local:HH:mm:ss}) — 30 sn geçti, sunucuda düşmüş olmalı.";
            }

            // With no live invite, the time of the last expired one is shown when recorded.
            return extras?.InviteExpiredUtc is { } expired
                ? $"Bekleyen davet yok (son davet {expired.ToLocalTime():HH:mm:ss}'de yanıtsız düştü)."
                : "Bekleyen parti daveti yok.";
        }
    }

    public string PartyDeparturesText
    {
        get
        {
            var departures = World?.PartyExtras?.Departures;
            // The last five departures, latest first, because TakeLast(5) is reversed before
            // joining.
            return departures is { Count: > 0 }
                ? "Son ayrılanlar: " + string.Join(" · ", departures.TakeLast(5).Reverse().Select(x => $"{x.Local:HH:mm} {x.Name} ({x.ReasonText})"))
                : string.Empty;
        }
    }

    /// <summary>
    /// Both the sender's unique id and the invite time must match, so a new invite from the same
    /// player, with a different time, can be answered again.
    /// </summary>
    private bool InviteAnswered(PartyInviteView invite)
        => _answeredPartyInvite is { } answered && answered.Item1 == invite.PlayerUniqueId && answered.Item2 == invite.Utc;

    [RelayCommand]
    private Task AcceptPartyInvite() => AnswerPartyInvite(true);

    [RelayCommand]
    private Task RefusePartyInvite() => AnswerPartyInvite(false);

    /// <summary>Bekleyen parti davetine kabul ya da ret yanıtı gönderir; aynı davete ikinci yanıt gönderilmez.</summary>
    private Task AnswerPartyInvite(bool accept)
    {
        // Checked before HasPartyInvite, which is also false for an answered invite, so the user
        // sees why no second answer is sent.
        if (World?.PartyExtras?.Invite is { IsParty: true } second && InviteAnswered(second))
        {
            return NoSelection("Bu davete zaten yanıt gönderildi; ikinci yanıt gönderilmez.");
        }

        if (!HasPartyInvite)
        {
            return NoSelection("Bekleyen (30 sn içinde gelmiş) parti daveti yok.");
        }

        // Not null here because HasPartyInvite just returned true.
        var invite = World!.PartyExtras!.Invite!;
        var offline = PartyOfflineReason();
        if (offline is not null)
        {
            return NoSelection("Davet yanıtı gönderilmedi — " + offline + ".");
        }
        // Recorded before sending and announced right away, so the invite text and buttons update
        // at once and a repeated click hits the check above.
        _answeredPartyInvite = (invite.PlayerUniqueId, invite.Utc);
        OnPropertyChanged(nameof(HasPartyInvite));
        OnPropertyChanged(nameof(PartyInviteText));
        // Accepting counts as done when the world has party data; refusing has no predicate and
        // sets the flag to true. Both use a 10 s timeout.
        return SendParty(GameAction.RespondInvite, new GameActionArgs { Accept = accept, TargetId = invite.PlayerUniqueId },
            accept ? $"Parti davetini kabul et ({invite.Player})" : $"Parti davetini reddet ({invite.Player})",
            "Parti", accept
                ? new PartyOpCheck(TimeSpan.FromSeconds(10), w => w.Party is null ? null : "partiye katılındı (sunucu parti verisi geldi)", false)
                : new PartyOpCheck(TimeSpan.FromSeconds(10), null, true));
    }

    [RelayCommand]
    private Task KickPartyMember()
    {
        // Checks run in order: a selected row, not an invite row, not the own character, the
        // leader, the connection, and then confirmation.
        var row = SelectedPartyRow;
        if (row is null)
        {
            GameActionMessage = "Önce üye tablosundan bir üye seçin.";
            return Task.CompletedTask;
        }

        if (row.IsInvite)
        {
            return NoSelection(row.Name + " parti üyesi değil (gönderilmiş davet satırı).");
        }

        if (row.IsMe)
        {
            GameActionMessage = "Kendinizi atamazsınız; 'Partiden ayrıl' kullanın.";
            return Task.CompletedTask;
        }

        if (!AmPartyLeader)
        {
            GameActionMessage = "Üyeyi yalnız parti lideri atabilir (lider siz değilsiniz).";
            return Task.CompletedTask;
        }
        var offline = PartyOfflineReason();
        if (offline is not null)
        {
            return NoSelection("Partiden at gönderilmedi — " + offline + ".");
        }

        if (!PartyConfirm("'" + row.Name + "' partiden atılacak (0x7063). Gönderilsin mi?", "Partiden at"))
        {
            return Task.CompletedTask;
        }

        // Success is when party data is still present and no member has this id; if party data
        // disappears the predicate gives null instead of success.
        var memberId = row.MemberId;
        return SendParty(GameAction.KickParty, new GameActionArgs { TargetId = row.MemberId, Text = row.Name },
            "Partiden at: " + row.Name, "Parti",
            new PartyOpCheck(TimeSpan.FromSeconds(10), w => w.Party is not null && w.Party.Members.All(m => m.MemberId != memberId)
                ? row.Name + " artık partide değil (0x3864)"
                : null, false));
    }

    /// <summary>
    /// Disables the leave button when not in a party or when offline, matching the checks in
    /// LeavePartyNow.
    /// </summary>
    public bool CanLeaveParty => World?.Party is not null && !PartyOffline;

    [RelayCommand]
    private Task LeavePartyNow()
    {
        if (World?.Party is null)
        {
            GameActionMessage = "Partide değilsiniz.";
            return Task.CompletedTask;
        }
        var offline = PartyOfflineReason();
        if (offline is not null)
        {
            return NoSelection("Partiden ayrıl gönderilmedi — " + offline + ".");
        }

        if (!PartyConfirm("Partiden ayrılınacak (0x7061). Gönderilsin mi?", "Partiden ayrıl"))
        {
            return Task.CompletedTask;
        }

        // Leaving counts as done once the world's party data becomes null, within 10 s.
        return SendParty(GameAction.LeaveParty, new GameActionArgs(), "Partiden ayrıl", "Parti",
            new PartyOpCheck(TimeSpan.FromSeconds(10), w => w.Party is null ? "sunucu çıkışı bildirdi (parti verisi silindi)" : null, false));
    }

    /// <summary>
    /// Synced in RefreshPartySection by each candidate's UniqueId.
    /// </summary>
    public SnapshotCollection<PartyInviteCandidate> PartyInviteCandidates { get; } = new();
}
