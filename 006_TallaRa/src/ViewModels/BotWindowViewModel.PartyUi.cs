/*
 * Drives the Party tab of the bot window. It ranks nearby players as invite candidates, checks and
 * sends an invite, and then tracks one pending party operation in _partyOp. That operation ends
 * when server data confirms it, when an action record closes it, or when its timeout passes. The
 * option properties read and write Settings.Party directly. The accept and invite lists live in
 * two forms: the canonical text boxes, and the merged PartyListRows with a flag pair on each row.
 * Row edits write back into the text. _syncingPartyLists stops that write from rebuilding the rows
 * it came from.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Ipc;
using Alrorex.Shared.Game;

#pragma warning disable 1591

namespace TallaRa.ViewModels
{
    partial class BotWindowViewModel
    {
        // --- Party --------------------------------------------------------

        internal static IReadOnlyList<PartyInviteCandidate> BuildInviteCandidates(
            WorldSnapshot? w)
        {
            // Builds the invite picker from the current snapshot. Without a world or a character
            // it returns an empty list.
            if (w?.Character is not { } me)
            {
                return [];
            }
            // Party member names are compared case-insensitively. With no party the set is empty,
            // so only the character's own name is filtered out below.
            var members = w.Party?.Members
                .Select(m => m.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase)
                ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Keeps named players who are neither in the party nor the character itself. It sorts
            // them by straight-line X/Y distance from the character and keeps the nearest 60.
            // Worked example: a player named Aa at level 12 with no guild, 7.6 away, is shown as
            // "Aa · Sv 12 · 8 m".
            return w.Entities
                .Where(e => e.Kind == "Player"
                         && e.Name.Length > 0
                         && !members.Contains(e.Name)
                         && !string.Equals(e.Name, me.Name, StringComparison.OrdinalIgnoreCase))
                .Select(e => new { Entity = e, Distance = Math.Sqrt(Math.Pow(e.X - me.X, 2)
                                                                     + Math.Pow(e.Y - me.Y, 2)) })
                .OrderBy(x => x.Distance)
                .Take(60)
                .Select(x => new PartyInviteCandidate(
                    x.Entity.UniqueId,
                    x.Entity.Name,
                    $"{x.Entity.Name}{(x.Entity.Level is byte levelValue ? $" · Sv {levelValue}" : "")}"
                        + (x.Entity.Guild is { Length: > 0 } guildName ? $" · {guildName}" : "")
                        + $" · {x.Distance:0} m"))
                .ToList();
        }

        /// <summary>
        /// The invite button is enabled only while the party link is online. Then any one of three
        /// cases is enough: there is no party yet, we lead the party, or the party type has the bit
        /// with value 4 set.
        /// </summary>
        public bool CanInvitePartyPlayer => !PartyOffline
            && (World?.Party is null || AmPartyLeader
                || (World.PartyExtras?.PartyType is { } partyType && (partyType & 4) != 0));
        /// <summary>
        /// Without a party, an invite also creates the party, so the button caption changes to
        /// match.
        /// </summary>
        public string InvitePartyButtonText => World?.Party is null
            ? "Parti kur / davet et"
            : "Partiye davet et";

        [RelayCommand]
        private Task InvitePartyPlayer()
        {
            // Every refusal goes through NoSelection, which only sets GameActionMessage. No
            // request is sent in these cases.
            if (SelectedInviteCandidate is not { } who)
                return NoSelection("Önce davet edilecek oyuncuyu seçin (görüş alanındaki "
                    + "oyuncular).");
            string? offline = PartyOfflineReason();
            if (offline is not null)
                return NoSelection("Parti daveti gönderilmedi — " + offline + ".");
            // name stays null until the user confirms. It is captured by the verification lambda
            // below, which compares pending invites against it.
            string? name = null;
            // The party type always comes from the saved settings, even when a party already
            // exists.
            byte partyType = Settings.Party.PartyType;
            if (World?.Party is { } existing)
            {
                // The member check is case-insensitive, like the candidate filter in
                // BuildInviteCandidates.
                if (existing.Members.Any(m =>
                        m.Name.Equals(who.Name, StringComparison.OrdinalIgnoreCase)))
                    return NoSelection(who.Name + " zaten partide.");
                PartyExtrasView? existingExtras = World.PartyExtras;
                if (!AmPartyLeader && existingExtras?.PartyType is { } existingType
                    && (existingType & 4) == 0)
                    return NoSelection("Lider siz değilsiniz ve parti türü üyelerin "
                        + "davetine izin vermiyor.");
                // The full-party check runs only when the snapshot carries a party type. Worked
                // example: MaxMembers returns 4 for that type and 4 members are present, so the
                // invite is refused with "(4/4)".
                if (existingExtras?.PartyType is { } maximumType
                    && existing.Members.Count >= PartySettings.MaxMembers(maximumType))
                    return NoSelection(
                        $"Parti dolu ({existing.Members.Count}/"
                        + $"{PartySettings.MaxMembers(maximumType)}).");
            }
            // The confirmation text differs for forming a new party and for inviting into an
            // existing one. Only the new-party text names the party type.
            string? confirmation = World?.Party is null
                ? $"'{who.Name}' davet edilecek ve kabul ederse parti kurulacak "
                    + $"(0x7060, tür {partyType}: {PartyTexts.TypeName(partyType)}). "
                    + "Gönderilsin mi?"
                : $"'{who.Name}' partiye davet edilecek (0x7062). Gönderilsin mi?";
            // If the user declines, the command finishes without sending anything and without
            // setting a message.
            if (!PartyConfirm.Invoke(confirmation, "Parti daveti"))
                return Task.CompletedTask;
            name = who.Name;
            // The invite counts as verified once the snapshot's pending-invite entry names this
            // player. The check allows 40 seconds before EvaluatePartyOp reports a timeout.
            return SendParty(GameAction.InviteParty,
                new GameActionArgs { TargetId = who.UniqueId, PartyType = partyType },
                "Parti daveti: " + name!,
                "Parti", new PartyOpCheck(TimeSpan.FromSeconds(40),
                    w => PartyPendingInvite(w) is { Player: var pendingName }
                         && pendingName.Equals(name, StringComparison.OrdinalIgnoreCase)
                            ? "sunucuda henüz yanıtlanmamış parti davetleri arasında"
                            : null,
                    false));
        }

        /// <summary>
        /// Lets guard clauses in the Task-returning commands report a message and return in one
        /// statement.
        /// </summary>
        private Task NoSelection(string message)
        {
            GameActionMessage = message;
            return Task.CompletedTask;
        }

        [RelayCommand]
        private void AddSelectedMemberToList(string list)
        {
            // Rows flagged IsMe are refused, so the character's own name never reaches the lists
            // this way.
            if (SelectedPartyRow is not { IsMe: false } row)
            {
                GameActionMessage = "Önce kendiniz dışında bir üye seçin.";
                return;
            }
            AddNameToList(list, row.Name);
        }

        /// <summary>Appends one name to the accept, invite, both or leader list
        /// unless it is already there.</summary>
        private void AddNameToList(string list, string name)
        {
            // Leaves the text unchanged if any line already holds the name, ignoring case. Lines
            // are split on '\n' and trimmed, so a trailing '\r' from Environment.NewLine does not
            // hide a match. Text that is empty or only whitespace is replaced by the name alone.
            static string Append(string text, string c)
                => text.Split('\n').Any(l => l.Trim().Equals(
                        c,
                        StringComparison.OrdinalIgnoreCase))
                    ? text
                    : string.IsNullOrWhiteSpace(text) ? c : text.TrimEnd() + Environment.NewLine + c;
            switch (list)
            {
                case "accept": AcceptListText = Append(AcceptListText, name); break;
                case "invite": InviteListText = Append(InviteListText, name); break;
                case "both":
                    AcceptListText = Append(AcceptListText, name);
                    InviteListText = Append(InviteListText, name);
                    break;
                case "leader": LeaderListText = Append(LeaderListText, name); break;
                // An unknown list key returns before the message, so nothing is changed or
                // reported.
                default: return;
            }
            // The switch falls back to the leader label because only "leader" can reach this line
            // besides the three keys named in it.
            SettingsMessage = $"'{name}' listeye eklendi ({list switch { "accept" => "kabul", "invite" => "davet", "both" => "kabul ve davet", _ => "lider" }}). Kaydetmeyi unutmayın.";
        }

        internal void AgePartyOpForTests(TimeSpan by)
        {
            var op = _partyOp;
            // Moves SentUtc back with a record copy, so a test can push the operation past its
            // timeout without waiting.
            if (op is not null) _partyOp = op with { SentUtc = op.SentUtc - by };
        }

        private void EvaluatePartyOp(WorldSnapshot? w)
        {
            var op = _partyOp;
            if (op is null) return;
            // Picks the newest action record whose CommandId matches the pending operation's Id.
            // With no snapshot there is none, so only the timeout check below applies.
            var authoritative = w is null ? (ActionView?)null : w.RecentActions.LastOrDefault(
                a => a.CommandId is { } id && id == op.Id);
            if (w is not null)
            {
                // Server evidence is checked before the action record. A confirmed result
                // therefore wins even when the record would read as a failure.
                var verified = op.Check.Verified?.Invoke(w);
                if (verified is not null)
                {
                    string evidence = authoritative is null
                        ? string.Empty
                        : $" (eylem kaydı #{authoritative.Id}: {authoritative.CorrelationText})";
                    PartyOperationText = $"{op.Label}: sunucu verisi doğruladı — {verified}{evidence}.";
                    _partyOp = null;
                    return;
                }
            }
            if (authoritative is not null)
            {
                // Ends the operation on NotSent, Rejected or NoResponse. Accepted ends it only
                // when no server verification is configured; otherwise the operation waits for the
                // evidence. Unmatched ends it only when the check says a send is final. Any other
                // case returns null and keeps waiting.
                string? finalFailure = authoritative.Correlation switch
                {
                    ActionCorrelation.NotSent => "gönderilmedi — " + authoritative.Result,
                    ActionCorrelation.Rejected => "sunucu reddetti — " + authoritative.Result,
                    ActionCorrelation.NoResponse => "yanıt alınamadı — " + authoritative.Result,
                    ActionCorrelation.Accepted when op.Check.Verified is null
                        => ActionTraceText.Outcome(authoritative.Success, authoritative.Correlation)
                            + " — " + authoritative.Result,
                    ActionCorrelation.Unmatched when op.Check.SentIsFinal
                        => "gönderildi; bu işlemin sunucu yanıtı yok — " + authoritative.Result,
                    _ => null,
                };
                // With a verifier configured, a record that is not successful still ends the
                // operation, even if its correlation gave no final text.
                if (finalFailure is null && !authoritative.Success
                    && op.Check.Verified is not null)
                    finalFailure = "başarısız — " + authoritative.Result;
                if (finalFailure is not null)
                {
                    PartyOperationText = $"{op.Label}: {finalFailure} (eylem kaydı #{authoritative.Id}).";
                    _partyOp = null;
                    return;
                }
            }
            // The timeout is measured from SentUtc. Worked example: with a 40 s check sent at
            // 12:00:00, evaluation keeps waiting through 12:00:40 and reports the timeout at the
            // first check after that.
            if (DateTime.UtcNow - op.SentUtc <= op.Check.Timeout) return;
            PartyOperationText = $"{op.Label}: {op.Check.Timeout.TotalSeconds:0} sn içinde sunucu sonucu görülmedi (gönderilmiş olabilir; başarı sayılmadı).";
            _partyOp = null;
        }

        /// <summary>
        /// Evaluates against the current World, so tests can drive the state machine without a new
        /// snapshot.
        /// </summary>
        internal void EvaluatePartyOpForTests() => EvaluatePartyOp(World);

        public bool PartyAcceptOnlyInArea
        {
            get => Settings.Party.AcceptsOnlyInTrainingArea;
            // Unlike most setters here, this one raises only its own property change and not
            // RaisePartyOptions.
            set { Settings.Party.AcceptOnlyInTrainingArea = value; OnPropertyChanged(); }
        }
        public bool PartyAcceptEnabled
        {
            get => Settings.Party.Accept != 0;
            set { Settings.Party.SetAcceptEnabled(value); RaisePartyOptions(); }
        }

        public bool PartyAcceptAll
        {
            get => Settings.Party.AcceptRadio == AcceptPolicy.All;
            // Each radio setter acts only on true. The button being unchecked in the group does
            // not overwrite the policy the newly checked button has set.
            set { if (value) { Settings.Party.SetAcceptRadio(AcceptPolicy.All); RaisePartyOptions(); } }
        }

        public bool PartyAcceptListed
        {
            get => Settings.Party.AcceptRadio == AcceptPolicy.ListOnly;
            set { if (value) { Settings.Party.SetAcceptRadio(AcceptPolicy.ListOnly); RaisePartyOptions(); } }
        }

        public bool PartyInviteEnabled
        {
            get => Settings.Party.Invite != 0;
            set { Settings.Party.SetInviteEnabled(value); RaisePartyOptions(); }
        }

        public bool PartyInviteAll
        {
            get => Settings.Party.InviteRadio == InvitePolicy.All;
            set { if (value) { Settings.Party.SetInviteRadio(InvitePolicy.All); RaisePartyOptions(); } }
        }

        public bool PartyInviteListed
        {
            get => Settings.Party.InviteRadio == InvitePolicy.ListOnly;
            set { if (value) { Settings.Party.SetInviteRadio(InvitePolicy.ListOnly); RaisePartyOptions(); } }
        }

        public bool PartyLeaveRule
        {
            get => Settings.Party.LeaveIfNoLeader;
            set { Settings.Party.LeaveIfNoLeader = value; OnPropertyChanged(); }
        }

        public bool PartyLeaderNotListed
        {
            get => Settings.Party.LeaderMode == PartyLeaderMode.Both;
            // The assignment happens only for true, but RaisePartyOptions runs for either value,
            // so all three leader radios refresh.
            set { if (value) Settings.Party.LeaderMode = PartyLeaderMode.Both; RaisePartyOptions(); }
        }
        public bool PartyLeaderInArea
        {
            get => Settings.Party.LeaderMode == PartyLeaderMode.TrainingArea;
            set { if (value) Settings.Party.LeaderMode = PartyLeaderMode.TrainingArea; RaisePartyOptions(); }
        }
        public bool PartyLeaderOutsideArea
        {
            get => Settings.Party.LeaderMode == PartyLeaderMode.OutsideTrainingArea;
            set { if (value) Settings.Party.LeaderMode = PartyLeaderMode.OutsideTrainingArea; RaisePartyOptions(); }
        }

        public bool PartyLeaderLegacyVisible
        {
            // Uses the same condition as PartyLeaderInArea, but this property is read-only.
            get => Settings.Party.LeaderMode == PartyLeaderMode.TrainingArea;
        }

        public bool PartyExpShared
        {
            get => Settings.Party.ExpShared;
            set { Settings.Party.ExpShared = value; RaisePartyOptions(); }
        }
        public bool PartyItemShared
        {
            get => Settings.Party.ItemShared;
            set { Settings.Party.ItemShared = value; RaisePartyOptions(); }
        }
        public bool PartyAnyoneCanInvite
        {
            get => Settings.Party.AnyoneCanInvite;
            set { Settings.Party.AnyoneCanInvite = value; RaisePartyOptions(); }
        }

        public IReadOnlyList<string> PartyTypeChoices => PartyTexts.TypeChoices;
        public int PartyTypeIndex
        {
            // Packs the two sharing flags into an index: bit 0 is experience and bit 1 is items.
            // Worked example: both shared gives 3, and items only gives 2.
            get => (Settings.Party.ExpShared ? 1 : 0)
                 | (Settings.Party.ItemShared ? 2 : 0);
            set
            {
                // Values outside 0–3, such as the -1 a cleared selection can give, are ignored and
                // leave the settings unchanged.
                if (value is < 0 or > 3) return;
                Settings.Party.ExpShared = (value & 1) != 0;
                Settings.Party.ItemShared = (value & 2) != 0;
                RaisePartyOptions();
            }
        }
        public string PartyTypeText =>
            $"Tür {Settings.Party.PartyType}: {PartyTexts.Type(Settings.Party.PartyType)}";

        public ObservableCollection<string> PartyLeaderRows { get; }
        public ObservableCollection<PartyListRow> PartyListRows { get; }

        /// <summary>Rebuilds the Kabul Et / Davet Et list rows from the canonical text boxes. This
        /// preserves the existing save fields while making one name compatible with both check boxes.</summary>
        private void RebuildPartyLists()
        {
            // Returns early while rows are writing the text, so the rows that caused the change
            // are not replaced under the user.
            if (_syncingPartyLists) return;
            PartySettings settings = Settings.Party;
            // Leader rows are cleared and refilled only when their sequence differs from the
            // settings, so an unchanged list is left alone.
            if (!PartyLeaderRows.SequenceEqual(settings.LeaderList))
            {
                PartyLeaderRows.Clear();
                foreach (string name in settings.LeaderList) PartyLeaderRows.Add(name);
            }
            // Accept entries keep their order and come first, followed by invite-only entries,
            // with case-insensitive deduplication. Worked example: accept [A, B] and invite [b, C]
            // merge to [A, B, C]. Row B then has both flags set.
            var merged = settings.AcceptList.Concat(
                    settings.InviteList.Where(i => !settings.AcceptList.Contains(i,
                        StringComparer.OrdinalIgnoreCase)))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            bool In(List<string> list, string text) => list.Contains(text,
                StringComparer.OrdinalIgnoreCase);
            // When the row texts already match, only the flags are refreshed, so the existing row
            // objects stay in place.
            if (PartyListRows.Select(r => r.Text).SequenceEqual(merged))
            {
                foreach (var row in PartyListRows)
                    row.SetFlags(In(settings.AcceptList, row.Text), In(settings.InviteList, row.Text));
                return;
            }
            // Any change in text or order rebuilds every row and wires each one to
            // OnPartyListRowChanged.
            PartyListRows.Clear();
            foreach (string name in merged)
                PartyListRows.Add(new PartyListRow(name, In(settings.AcceptList, name),
                    In(settings.InviteList, name), OnPartyListRowChanged));
        }

        private void OnPartyListRowChanged(PartyListRow row, string flag)
        {
            if (_syncingPartyLists) return;
            // A row may not end with both flags cleared. The flag that was just turned off is
            // turned back on under the sync guard. Any callback this triggers returns at the guard
            // above.
            if (!row.Accept && !row.Invite)
            {
                PartyListMessage = $"'{row.Text}': Kabul ya da Davet'ten en az biri seçili olmalı; girdiyi silmek için 'S'.";
                _syncingPartyLists = true;
                try { row.SetFlags(flag == "Accept", flag == "Invite"); }
                finally { _syncingPartyLists = false; }
                return;
            }
            // Only a row that keeps at least one flag is written back to the text boxes.
            WritePartyListsFromRows();
            PartyListMessage =
                $"'{row.Text}': {(row.Accept ? "kabul" : "")}{(row.Accept && row.Invite ? " ve " : "")}{(row.Invite ? "davet" : "")} listesinde. Kaydetmeyi unutmayın.";
        }

        private void WritePartyListsFromRows()
        {
            _syncingPartyLists = true;   // the canonical-text change re-enters PartyListRows' own notifications
            try
            {
                // Each text box receives the rows carrying its flag, in row order, one per line. A
                // row with both flags appears in both texts.
                AcceptListText = string.Join(Environment.NewLine,
                    PartyListRows.Where(r => r.Accept).Select(r => r.Text));
                InviteListText = string.Join(Environment.NewLine,
                    PartyListRows.Where(r => r.Invite).Select(r => r.Text));
            }
            finally { _syncingPartyLists = false; }
            // Setting the text under the guard skips the usual rebuild path, so the name test
            // result is refreshed explicitly here.
            OnPropertyChanged(nameof(PartyNameTestResult));
        }

        /// <summary>The shape checks a typed 'Parti Listeleri' entry must pass at the moment
        /// a row is added, so a bad regex/name fails with inline guidance.</summary>
        private static string? ListEntryProblem(string entry,
            IEnumerable<string> existing, string? replacing = null)
        {
            // A bare "re:" is what a blank regex input becomes after NormalizeEntry, so it counts
            // as empty.
            if (entry.Length == 0 || entry == "re:")
                return "Boş girdi eklenmez: bir oyuncu adı (nick) ya da düzenli ifade yazın.";
            // When editing, the entry being replaced is left out. Worked example: changing "Aa" to
            // "aa" is then not reported as a duplicate.
            var list = existing.Where(e => replacing is null ||
                !e.Equals(replacing, StringComparison.OrdinalIgnoreCase)).ToList();
            if (list.Any(e => e.Equals(entry, StringComparison.OrdinalIgnoreCase)))
                return $"'{entry}' zaten listede.";
            // The size limit applies only to additions; an edit keeps the count the same.
            if (replacing is null && list.Count >= PartySettings.MaxListEntries)
                return $"Listede en çok {PartySettings.MaxListEntries} girdi olabilir.";
            // Format problems come last, after the empty, duplicate and size checks.
            string? problem = PartySettings.EntryError(entry);
            return problem is null ? null : "Eklenmedi — " + problem;
        }

        private static string NormalizeEntry(string text, bool regex)
        {
            string value = text.Trim();
            // Trims first, then adds the regex prefix only if it is missing. Worked example: " x "
            // becomes "re:x". A non-regex call keeps a typed "re:" prefix as it is.
            if (regex && !value.StartsWith("re:", StringComparison.Ordinal)) value = "re:" + value;
            return value;
        }

        [RelayCommand]
        private void AddPartyLeader()
        {
            var entry = NormalizeEntry(PartyLeaderEntry, false);
            var problem = ListEntryProblem(entry, Settings.Party.LeaderList);
            if (problem is not null) { PartyListMessage = problem; return; }
            // The leader list is changed only by rewriting LeaderListText, which is the canonical
            // form.
            LeaderListText = string.Join(Environment.NewLine, Settings.Party.LeaderList.Append(entry));
            PartyLeaderEntry = string.Empty;
            // A warning does not block the entry; it is only prefixed to the success message.
            var warning = PartySettings.EntryWarning(entry);
            PartyListMessage = (warning is null ? "" : warning + " ")
                + $"'{entry}' Parti Lideri Listesi'ne eklendi. Kaydetmeyi unutmayın.";
        }

        [RelayCommand]
        private void RemovePartyLeader()
        {
            if (SelectedPartyLeader is not { } selected)
            {
                PartyListMessage = "Silmek için Parti Lideri Listesi'nden bir girdi seçin.";
                return;
            }
            // Drops every entry that matches the selection, ignoring case.
            LeaderListText = string.Join(Environment.NewLine, Settings.Party.LeaderList
                .Where(l => !l.Equals(selected, StringComparison.OrdinalIgnoreCase)));
            PartyListMessage = $"'{selected}' Parti Lideri Listesi'nden silindi. Kaydetmeyi unutmayın.";
        }

        /// <summary>Changes only the selected row. Its siblings are unchanged;
        /// a conflict/format error leaves the whole list untouched.</summary>
        [RelayCommand]
        private void EditPartyLeader()
        {
            if (SelectedPartyLeader is not { } selected)
            {
                PartyListMessage = "Düzenlemek için Parti Lideri Listesi'nden bir girdi seçin, yeni değeri kutuya yazın.";
                return;
            }
            // No regex flag is passed, so a regex edit must carry its own "re:" prefix.
            var entry = NormalizeEntry(PartyLeaderEntry, false);
            var problem = ListEntryProblem(entry, Settings.Party.LeaderList, selected);
            if (problem is not null) { PartyListMessage = problem; return; }
            // Entries matching the selection, ignoring case, are replaced in place, so the list
            // keeps its order.
            LeaderListText = string.Join(Environment.NewLine, Settings.Party.LeaderList
                .Select(l => l.Equals(selected, StringComparison.OrdinalIgnoreCase) ? entry : l));
            var warning = PartySettings.EntryWarning(entry);
            PartyListMessage = (warning is null ? "" : warning + " ")
                + $"'{selected}' → '{entry}'. Kaydetmeyi unutmayın.";
        }

        [RelayCommand]
        private void ClearPartyLeaders()
        {
            int count = Settings.Party.LeaderList.Count;
            if (count == 0) { PartyListMessage = "Parti Lideri Listesi zaten boş."; return; }
            // Clearing asks for confirmation first. A declined prompt returns without setting any
            // message.
            if (!PartyConfirm.Invoke($"Parti Lideri Listesi temizlenecek ({count} girdi). Kaydetmeden önce 'Geri Yükle' ile geri alınabilir. Devam edilsin mi?",
                "Listeyi temizle")) return;
            LeaderListText = string.Empty;
            PartyListMessage = $"Parti Lideri Listesi temizlendi ({count} girdi). Kaydetmeyi unutmayın.";
        }

        [RelayCommand]
        private void AddPartyListPlayer() => AddPartyListEntry(false);   // exact 'Name' entry

        [RelayCommand]
        private void AddPartyListRegex() => AddPartyListEntry(true);     // 're:'-prefixed regex

        private void AddPartyListEntry(bool regex)
        {
            string entry = NormalizeEntry(PartyListEntry, regex);
            // Duplicates are checked against the merged rows, so one name cannot appear in both
            // the accept and invite lists as separate entries.
            string? problem = ListEntryProblem(entry, PartyListRows.Select(r => r.Text));
            if (problem is not null) { PartyListMessage = problem; return; }
                _syncingPartyLists = true;
                try
                {
                    // A new entry starts with both Accept and Invite set. The row is added under
                    // the guard, then WritePartyListsFromRows updates both texts in one step.
                    PartyListRows.Add(new PartyListRow(entry, true, true, OnPartyListRowChanged));
                }
                finally { _syncingPartyLists = false; }
                WritePartyListsFromRows();
            PartyListEntry = string.Empty;
            var warning = PartySettings.EntryWarning(entry);
                PartyListMessage = (warning is null ? "" : warning + " ")
                    + $"'{entry}' Kabul Et / Davet Et listesine eklendi (kabul ve davet). Kaydetmeyi unutmayın.";
        }

        [RelayCommand]
        private void RemovePartyListEntry()
        {
            if (SelectedPartyListRow is not { } selected)
            {
                PartyListMessage = "Silmek için Kabul Et / Davet Et listesinden bir girdi seçin.";
                return;
            }
            _syncingPartyLists = true;
            // The row is removed under the guard, and the text is then rewritten from the
            // remaining rows.
            try { PartyListRows.Remove(selected); } finally { _syncingPartyLists = false; }
            WritePartyListsFromRows();
            PartyListMessage = $"'{selected.Text}' silindi. Kaydetmeyi unutmayın.";
        }

        [RelayCommand]
        private void EditPartyListEntry()
        {
            if (SelectedPartyListRow is not { } selected)
            {
                PartyListMessage = "Düzenlemek için listeden bir girdi seçin, yeni değeri kutuya yazın ('re:' ile düzenli ifade).";
                return;
            }
            string entry = NormalizeEntry(PartyListEntry, false);
            string? problem = ListEntryProblem(entry, PartyListRows.Select(r => r.Text),
                selected.Text);
            if (problem is not null) { PartyListMessage = problem; return; }
            // The row is replaced at the same index with the same flags, so its position and its
            // accept/invite membership stay as they were.
            int index = PartyListRows.IndexOf(selected);
            _syncingPartyLists = true;
            try
            {
                PartyListRows[index] = new PartyListRow(entry, selected.Accept, selected.Invite,
                    OnPartyListRowChanged);
            }
            finally { _syncingPartyLists = false; }
            WritePartyListsFromRows();
            var warning = PartySettings.EntryWarning(entry);
            PartyListMessage = (warning is null ? "" : warning + " ")
                + $"'{selected.Text}' → '{entry}'. Kaydetmeyi unutmayın.";
        }
    }
}

#pragma warning restore 1591
