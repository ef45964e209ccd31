/*
 * Backs the bot window's party-search, party-name tester and pet panels with properties that read
 * the current world snapshot (`World`) and the saved party settings (`Settings.Party`), and with
 * commands that send game actions. Party-search commands all go through `Matching`, which checks a
 * production gate and then calls `SendParty` with a 45-second check and an optional callback that
 * reports success once a later snapshot shows the expected change. `SyncMatchingRows` and the
 * `SnapshotCollection` properties are refilled from snapshots. The derived text properties are
 * recomputed on each read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrorex.GameData;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using Alrorex.Shared.Ipc;

namespace TallaRa.ViewModels;

public sealed partial class BotWindowViewModel : ObservableObject, IModuleAvailabilityHost, ISettingsImportHost
{
    /// <summary>Yazılan adın kabul, davet ve lider listelerinden hangisiyle eşleştiğini ve sonucun ne olacağını gösterir.</summary>
    public string PartyNameTestResult
    {
        get
        {
            // A blank or whitespace-only test name returns the hint text, so no list is searched.
            string name = PartyNameTest.Trim();
            if (name.Length == 0)
            {
                return "Ad yazın: kabul, davet ve lider listesinde hangi girdiyle eşleştiği gösterilir.";
            }

            PartySettings p = Settings.Party;
            // One stopwatch and one `incomplete` flag are passed by reference to each
            // `FirstRegexMatch` call. If any call sets the flag, the note about skipped
            // expressions is appended to the result.
            Stopwatch watch = Stopwatch.StartNew();
            bool incomplete = false;
            string accept = FirstRegexMatch(p.AcceptList, name, ref watch, ref incomplete);
            string invite = FirstRegexMatch(p.InviteList, name, ref watch, ref incomplete);
            string leader = FirstRegexMatch(p.LeaderList, name, ref watch, ref incomplete);
            // The same-computer list is searched only when one of the two same-computer options is
            // on. Otherwise `sameComputer` stays null and cannot affect either outcome below.
            string sameComputer = p.AcceptSameComputerAccounts || p.InviteSameComputerAccounts
                ? FirstRegexMatch(p.SameComputerCharacters, name, ref watch, ref incomplete)
                : null;

            // Under `ListOnly`, a match in the leader list also counts for accepting. For example,
            // a name found only in `LeaderList` gives `willAccept` true but leaves `willInvite`
            // false unless it is also in `InviteList`.
            bool willAccept = p.Accept == AcceptPolicy.All
                              || (p.Accept == AcceptPolicy.ListOnly && (accept is not null || leader is not null))
                              || (p.AcceptSameComputerAccounts && sameComputer is not null);
            // Inviting looks only at the invite list and the same-computer rule. Leader-list
            // matches play no part here.
            bool willInvite = p.Invite == InvitePolicy.All
                              || (p.Invite == InvitePolicy.ListOnly && invite is not null)
                              || (p.InviteSameComputerAccounts && sameComputer is not null);

            const string Sep = " · ";
            string[] parts =
            [
                FmtOutcome("Kabul", accept),
                FmtOutcome("Davet", invite),
                FmtOutcome("Lider", leader),
                $"kabul edilir mi: {(willAccept ? "evet" : "hayır")}",
                $"davet edilir mi: {(willInvite ? "evet" : "hayır")}",
            ];
            return string.Join(Sep, parts) + (incomplete ? " · süre sınırı: bazı düzenli ifadeler denenemedi (eşleşme yok sayıldı)" : string.Empty);
        }
    }

    public IReadOnlyList<string> MatchingPurposeNames { get; } = ["Level", "Training Rucksack", "Job Quest", "Monster Hunt", "Fun Quest", "Engineering", "Camping"];

    public int MatchingPurposeIndex
    {
        get => (int)Settings.Party.Matching.Purpose;
        set { if (value is >= 0 and <= 3) Settings.Party.Matching.Purpose = (PartyPurpose)(byte)value; OnPropertyChanged(nameof(MatchingPurposeIndex)); }
    }

    public SnapshotCollection<PartyMatchingEntryView> MatchingRows { get; } = new();

    private void SyncMatchingRows()
    {
        IReadOnlyList<PartyMatchingEntryView> entries = World?.PartyExtras?.MatchingPage?.Entries ?? [];
        // With a non-empty filter, a row is kept when its title contains the filter text, compared
        // through `CompareInfo.IndexOf` with `IgnoreCase`. An empty filter keeps every entry.
        string filter = MatchingTitleFilter.Trim();
        IReadOnlyList<PartyMatchingEntryView> filtered = filter.Length == 0
            ? entries
            : entries.Where(e => Tr.CompareInfo.IndexOf(e.Title, filter, System.Globalization.CompareOptions.IgnoreCase) >= 0).ToList();
        // The rows are synced by entry `Id`, and the result of `Sync` is passed on to
        // `UiStats.List`.
        UiStats.List("parti-arama", MatchingRows.Sync(filtered, e => e.Id));
        // `MatchingFilterText` reads `MatchingRows.Count`, so it has to be raised after the rows
        // change.
        OnPropertyChanged(nameof(MatchingFilterText));
    }

    public string MatchingFilterText
    {
        get
        {
            PartyMatchingPageView page = World?.PartyExtras?.MatchingPage;
            // The count is shown only while a filter is typed and a page exists. For example, 3 of
            // 20 entries kept gives "3/20 ilan gösteriliyor".
            if (page is null || MatchingTitleFilter.Trim().Length == 0) return string.Empty;
            return $"{MatchingRows.Count}/{page.Entries.Count} ilan gösteriliyor";
        }
    }

    public string MatchingPageText
    {
        get
        {
            PartyMatchingPageView page = World?.PartyExtras?.MatchingPage;
            return page is null ? "Liste alınmadı ('Parti Listesi')." : $"Sayfa {page.PageText} · {page.Entries.Count} ilan · {page.Utc.ToLocalTime():HH:mm:ss}";
        }
    }

    public string MatchingStatusText
    {
        get
        {
            PartyExtrasView extras = World?.PartyExtras;
            // Times are stored as UTC and converted to local time only for display. The reply note
            // is appended after the entry text when one exists.
            string own = extras?.MatchingEntry is { } e
                ? $"İlanınız: #{e.Id} '{e.Title}' · {e.PurposeText} · {e.MinLevel}~{e.MaxLevel} · {e.PostedUtc.ToLocalTime():HH:mm}'den beri"
                : "İlanınız yok.";
            var note = extras?.MatchingNote;
            return note is null ? own : $"{own} · Son yanıt: {note}";
        }
    }

    public bool HasMatchingRequest => World?.PartyExtras?.MatchingRequest is not null;

    public string MatchingRequestText
    {
        get
        {
            PartyMatchingRequestView request = World?.PartyExtras?.MatchingRequest;
            return request is null ? "Bekleyen katılım isteği yok." : $"Katılım isteği #{request.RequestId} ({request.Local:HH:mm:ss}); isteyenin adı pakette ayrıştırılmıyor.";
        }
    }

    /// <summary>İlan formu için en yüksek seviye: seviye tablosu 1..N kesintisizse N, değilse 150.</summary>
    private int PartyGameMaxLevel()
    {
        var levels = _refs?.LevelExp;
        // Level keys are distinct integers, so a minimum of 1 together with a count equal to the
        // maximum means the keys run 1..N without gaps. For example, keys 1..120 give 120, while
        // keys {1, 2, 5} give count 3 and maximum 5, so the result falls back to 150.
        return levels is { Count: > 0 } && levels.Keys.Min() == 1 && levels.Count == levels.Keys.Max()
            ? levels.Keys.Max()
            : 150;
    }

    public string MatchingTitle
    {
        get => Settings.Party.Matching.Title;
        // A null title is stored as an empty string. Each of these three setters also raises
        // `MatchingPostProblem`, because that message depends on the title and both level bounds.
        set { Settings.Party.Matching.Title = value ?? string.Empty; OnPropertyChanged(nameof(MatchingTitle)); OnPropertyChanged(nameof(MatchingPostProblem)); }
    }
    public int MatchingMinLevel
    {
        get => Settings.Party.Matching.MinLevel;
        set { Settings.Party.Matching.MinLevel = value; OnPropertyChanged(nameof(MatchingMinLevel)); OnPropertyChanged(nameof(MatchingPostProblem)); }
    }
    public int MatchingMaxLevel
    {
        get => Settings.Party.Matching.MaxLevel;
        set { Settings.Party.Matching.MaxLevel = value; OnPropertyChanged(nameof(MatchingMaxLevel)); OnPropertyChanged(nameof(MatchingPostProblem)); }
    }

    public string MatchingPostProblem
    {
        get
        {
            PartyMatchingSettings m = Settings.Party.Matching;
            // A null result from `PostProblem` becomes an empty string, which `MatchingPost`
            // treats as "no problem".
            return PartyMatchingSettings.PostProblem(m.Title, m.MinLevel, m.MaxLevel, PartyGameMaxLevel()) ?? string.Empty;
        }
    }

    private Task Matching(PartyMatchingCommand command, string label, Func<WorldSnapshot, string> verified = null, bool sentIsFinal = false)
    {
        // While the gate is closed, nothing is sent. Only `PartyOperationText` is set, and a
        // completed task is returned.
        if (!PartyMatchingGate.ProductionAvailable)
        {
            PartyOperationText = label + ": Parti Arama gönderimleri kapalı: OasisBot ALROREX dalındaki biçimler kaynakta var, ancak gerçek ALROREX istek ve yanıt kaydıyla doğrulanmadı.";
            return Task.CompletedTask;
        }

        // The `verified` callback returns non-null text when a snapshot shows the expected result,
        // and null otherwise. `sentIsFinal` is forwarded unchanged in the `PartyOpCheck`.
        return SendParty(GameAction.PartyMatching, new GameActionArgs { Matching = command }, label, "Arama", new PartyOpCheck(
            TimeSpan.FromSeconds(45), verified, sentIsFinal));
    }

    [RelayCommand]
    private Task MatchingList() => Matching(new PartyMatchingCommand { Op = PartyMatchingOp.List, Page = 0 }, "Parti listesi (sayfa 1)");

    [RelayCommand]
    private Task MatchingPreviousPage()
    {
        // `Page` in the packet is zero-based, so the value read here also equals the one-based
        // number of the page to be requested. For example, being on `Page` 2 requests `Page` 1,
        // shown as "sayfa 2".
        byte page = World?.PartyExtras?.MatchingPage?.Page ?? 0;
        return page == 0 ? NoSelection("İlk sayfadasınız.") : Matching(new PartyMatchingCommand { Op = PartyMatchingOp.List, Page = (byte)(page - 1) }, $"Parti listesi (sayfa {page})"); // (UI sayfa numarası)
    }

    [RelayCommand]
    private Task MatchingNextPage()
    {
        PartyMatchingPageView page = World?.PartyExtras?.MatchingPage;
        // With no page loaded yet, the command falls back to requesting the first page.
        if (page is null) return MatchingList();
        // For example, `Page` 2 with `PageCount` 3 gives 3 >= 3, so the command reports the last
        // page. `Page` 0 requests `Page` 1, labelled "sayfa 2".
        return page.Page + 1 >= page.PageCount ? NoSelection("Son sayfadasınız.") : Matching(new PartyMatchingCommand { Op = PartyMatchingOp.List, Page = (byte)(page.Page + 1) }, $"Parti listesi (sayfa {page.Page + 2})"); // paket Page baz-0; ad sayfa numarası
    }

    [RelayCommand]
    private Task MatchingJoinSelected()
    {
        PartyMatchingEntryView entry = SelectedMatchingRow;
        return entry is null ? NoSelection("Önce listeden bir ilan seçin.") : MatchingJoin(entry.Id, $"'{entry.Title}' ({entry.Leader})");
    }

    [RelayCommand]
    private Task MatchingJoinByNumber()
    {
        // One leading '#' is allowed. `NumberStyles.None` rejects signs, inner spaces and
        // separators, and 0 is refused as well. For example, "#1234" parses to 1234, while "-5"
        // and "0" both show the hint.
        if (!uint.TryParse(MatchingJoinNumber.Trim().TrimStart('#'), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out uint id) || id == 0) return NoSelection("İlan numarası yazın (ör. 1234).");
        return MatchingJoin(id, $"#{id}");
    }

    private Task MatchingJoin(uint id, string what)
    {
        // Being in a party at all blocks the join request. Success is confirmed only when a later
        // snapshot has a non-null `Party`.
        if (World?.Party is not null) return NoSelection("Zaten partidesiniz; katılma isteği gönderilmez.");
        return Matching(new PartyMatchingCommand { Op = PartyMatchingOp.Join, EntryId = id }, $"İlana katıl: {what}", w => w.Party is not null ? "partiye katılındı (sunucu parti verisi)" : null);
    }

    [RelayCommand]
    private Task MatchingPost()
    {
        // `PostFrom` builds the command from the party settings, and the title is replaced with
        // its trimmed form before anything is checked or sent.
        PartyMatchingCommand owned = PartyMatchingCommand.PostFrom(Settings.Party) with { Title = Settings.Party.Matching.Title.Trim() };
        // Only validation messages that begin with the party-search prefix block posting. Problems
        // in other sections are ignored here.
        var problems = Settings.Validate().Where(p => p.StartsWith("Parti › Arama", StringComparison.Ordinal)).ToList();
        if (problems.Count > 0) return NoSelection("İlan gönderilmedi — " + string.Join(" ", problems));
        string inadequate = MatchingPostProblem;
        if (inadequate is { Length: > 0 }) return NoSelection("İlan gönderilmedi — " + inadequate);
        // Outside a party anyone may post. Inside one, only the leader may.
        if (World?.Party is not null && !AmPartyLeader) return NoSelection("Partidesiniz ama lider değilsiniz; ilanı yalnız lider verir.");
        // The trimmed title is captured so the callback confirms success only when the listed own
        // entry carries exactly this title.
        string title = owned.Title;
        // The label depends on whether an own entry already exists: create when none exists,
        // update otherwise.
        return Matching(owned, World?.PartyExtras?.MatchingEntry is null ? $"Parti oluştur (ilan): '{owned.Title}'" : $"İlanı güncelle: '{owned.Title}'", w => w.PartyExtras?.MatchingEntry is { } own && own.Title == title ? $"ilan #{own.Id} parti listesinde" : null);
    }

    [RelayCommand]
    private Task MatchingDelete() => World?.PartyExtras?.MatchingEntry is null
        ? NoSelection("Kayıtlı ilan yok.")
        : Matching(new PartyMatchingCommand { Op = PartyMatchingOp.Delete }, "Parti listesinden kaldır", w => w.PartyExtras?.MatchingEntry is null ? "ilan parti listesinden kalktı" : null);

    [RelayCommand]
    private Task MatchingAcceptRequest() => AnswerMatchingRequest(true);
    [RelayCommand]
    private Task MatchingRefuseRequest() => AnswerMatchingRequest(false);
    private Task AnswerMatchingRequest(bool accept)
    {
        PartyMatchingRequestView request = World?.PartyExtras?.MatchingRequest;
        return request is null
            ? NoSelection("Bekleyen katılım isteği yok.")
            : Matching(new PartyMatchingCommand { Op = accept ? PartyMatchingOp.AcceptRequest : PartyMatchingOp.RejectRequest, RequestId = request.RequestId, RequestType = request.RequestType }, $"Katılım isteği #{request.RequestId}: {(accept ? "kabul" : "ret")}", sentIsFinal: true);
    }

    public bool PetPickupRequestSupported => false;
    /// <summary>
    /// This is the first pet whose `T4` is 3, the same value `AttackPetStatus` selects from the
    /// detailed list.
    /// </summary>
    public CosView GrowthPet => World?.Pets.FirstOrDefault(p => p.T4 == 3);
    public SnapshotCollection<CosView> TransportPets { get; } = new();
    public SnapshotCollection<CosView> PickPets { get; } = new();
    public SnapshotCollection<PetItemView> PetItems { get; } = new();
    public SnapshotCollection<PetStatusView> ActivePets { get; } = new();
    public SnapshotCollection<PetStatusView> TransportDetails { get; } = new();
    public SnapshotCollection<PetInventoryItemView> PickPetInventory { get; } = new();
    public SnapshotCollection<PetEventView> PetEvents { get; } = new();

    /// <summary>Kesin detay dizisi varsa odur; yoksa sınırlı transport/pick özetinden protokolle gerçekten bilinen alanlı türetim yapılır.</summary>
    internal static IReadOnlyList<PetStatusView> PetDetailsOf(WorldSnapshot world) =>
        world is null
            ? Array.Empty<PetStatusView>()
            : world.PetDetails.Count > 0 || world.Pets.Count == 0
                ? world.PetDetails
                : world.Pets.Select(c => new PetStatusView(c.UniqueId, c.RefId, c.T4, c.Kind, c.Name, c.Level,
                    c.Hp ?? 0, c.MaxHp ?? 0, c.HgpPercent, c.Dead, true, c.State ?? "yok", null, null, null, null,
                    Array.Empty<PetInventoryItemView>(), null, null)).ToList();

    /// <summary>
    /// Both status properties search the list from `PetDetailsOf`, so they also work when only the
    /// pet summary is available.
    /// </summary>
    public PetStatusView AttackPetStatus => PetDetailsOf(World).FirstOrDefault(p => p.T4 == 3);
    public PetStatusView PickPetStatus => PetDetailsOf(World).FirstOrDefault(p => p.T4 == 4);
    public string GrowthPetText => GrowthPet is { } p ? $"{p.Name} · Lv{p.Level} · HP {p.Hp}/{p.MaxHp} · HGP %{p.HgpPercent}{(p.Dead ? " · ÖLÜ" : string.Empty)}" : "Çağrılmış saldırı peti yok.";
    /// <summary>
    /// With no pick pet status, the text still says whether a pick-pet item is in the bag, based on
    /// `PetItems`.
    /// </summary>
    public string PickPetText => PickPetStatus is { } p ? $"{p.Name} · {p.StatusText} · çanta {p.InventoryText}" : PetItems.Any(i => i.Kind == "Toplama peti") ? "Toplama peti çağrılmamış (çantada toplama peti eşyası var)." : "Toplama peti yok (çantada toplama peti eşyası da yok).";
    /// <summary>
    /// Active pets are counted per `Kind`. For example, two of one kind and one of another give "X
    /// 2 · Y 1".
    /// </summary>
    public string ActivePetsSummary => ActivePets.Count == 0 ? "Çağrılmış pet/binek yok." : string.Join(" · ", ActivePets.GroupBy(p => p.Kind).Select(g => $"{g.Key} {g.Count()}"));

    /// <summary>Çantadaki çağrılabilir ilk toplama peti eşyası; canlı toplama peti çağrılmışsa null.</summary>
    public PetItemView ReadyPickPetItem => PickPetStatus is { Dead: true } || PickPetStatus is null
        ? PetItems.Where(i => i.Kind == "Toplama peti" && i.State is not 2 and not 4).OrderBy(i => i.Slot).FirstOrDefault()
        : null;

    [RelayCommand]
    private Task SummonPet()
    {
        PetItemView item = SelectedPetItem;
        if (item is null) { GameActionMessage = "Önce listeden pet eşyasını seçin."; return Task.CompletedTask; }
        // Both the slot and the expected item id are sent. The pet name is used for the label when
        // present, and the item name otherwise.
        return SendItemActionAsync(GameAction.SummonPet, new GameActionArgs { Slot = item.Slot, ExpectedItemId = item.ItemId }, $"Pet çağır: {item.PetName ?? item.Name} (yer {item.Slot})", "Manager › Pet (Çağır)");
    }

    [RelayCommand]
    private Task SummonPickPet()
    {
        PetItemView item = ReadyPickPetItem;
        if (item is null)
        {
            // `ReadyPickPetItem` is null either because a living pick pet is out or because no
            // usable item exists. This check tells the two cases apart for the message.
            GameActionMessage = PickPetStatus is { Dead: false } ? "Toplama peti zaten çağrılmış." : "Çantada çağrılabilir toplama peti eşyası yok (çağrılmış ya da ölü).";
            return Task.CompletedTask;
        }
        return SendItemActionAsync(GameAction.SummonPet, new GameActionArgs { Slot = item.Slot, ExpectedItemId = item.ItemId }, $"Toplama peti çağır: {(string.IsNullOrEmpty(item.PetName) ? item.Name : item.PetName)} (yer {item.Slot})", "Manager › Pet › Toplama (Çağır)");
    }

    [RelayCommand]
    private Task UnsummonPet(CosView pet)
    {
        // A null command parameter falls back to the growth pet found by `GrowthPet`.
        pet ??= GrowthPet;
        if (pet is null) { GameActionMessage = "Geri gönderilecek pet yok."; return Task.CompletedTask; }
        return SendGame(GameAction.UnsummonPet, new GameActionArgs { TargetId = pet.UniqueId }, "Geri gönder: " + pet.Name);
    }

    [RelayCommand]
    private Task UnsummonPetStatus(PetStatusView pet)
    {
        if (pet is null) { GameActionMessage = "Önce listeden geri gönderilecek peti seçin."; return Task.CompletedTask; }
        return SendGame(GameAction.UnsummonPet, new GameActionArgs { TargetId = pet.UniqueId }, "Geri gönder: " + pet.Kind + " " + pet.Name);
    }

    [RelayCommand]
    private Task UnsummonPickPet()
    {
        // Uses the same status lookup as `PickPetText`, so the command and the displayed text
        // agree on which pet is meant.
        PetStatusView pet = PickPetStatus;
        if (pet is null) { GameActionMessage = "Çağrılmış toplama peti yok."; return Task.CompletedTask; }
        return SendGame(GameAction.UnsummonPet, new GameActionArgs { TargetId = pet.UniqueId }, "Geri gönder: " + pet.Kind + " " + pet.Name);
    }
}
