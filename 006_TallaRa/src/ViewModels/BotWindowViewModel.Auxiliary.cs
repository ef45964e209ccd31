/*
 * Backs the union party tab with two editable name lists, invite and accept, whose rows mirror
 * Settings.UnionParty, plus read-only summaries computed from World. Each list command resolves
 * the list key through UnionListOf, hands the edit to UnionNameRules, and then UnionEdited resyncs
 * the visible rows, restores the selection and posts messages. The row collections are filled
 * lazily: the first read of either list property calls EnsureUnionHooks, which subscribes to
 * Settings changes once and does the initial sync. RefreshUnionSection is the outside refresh
 * entry; it spots a replaced UnionParty object by reference and re-raises every derived property.
 * Edits change settings in memory only, and saving is a separate step.
 */
using CommunityToolkit.Mvvm.Input;
using TallaRa.Services;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

// Birlik Partisi sekmesi: davet/kabul listeleri, üyelik, bilet ve gözlem özetleri.
public sealed partial class BotWindowViewModel
{
    // Davet ve kabul listeleri aynı düzenleme yolundan geçer (bkz. UnionNameRules).
    public SnapshotCollection<UnionNameRow> UnionInviteRows { get { EnsureUnionHooks(); return _unionInviteRows; } }
    public SnapshotCollection<UnionNameRow> UnionAcceptRows { get { EnsureUnionHooks(); return _unionAcceptRows; } }
    public bool UnionHasMessage => UnionMessage.Length > 0;

    // Yazılan adın listelere göre denetlenmiş sonucu.
    public string UnionNameTestResult => UnionTexts.NameTest(Settings.UnionParty, UnionNameTest, World);

    [RelayCommand] private void UnionAdd(string? list)
    {
        // A null or unknown list key yields null, so the command does nothing and shows no
        // message.
        if (UnionListOf(list) is not var (names, title)) return;
        // The input is trimmed so surrounding spaces never reach the stored list.
        var input = (list == "accept" ? UnionAcceptInput : UnionInviteInput).Trim();
        var (ok, message) = UnionNameRules.TryAdd(names, input);
        // A successful add clears the input box, while a failed add leaves the typed text for
        // correction.
        UnionEdited(list, title, ok, message, select: null, clearInput: ok);
    }

    [RelayCommand] private void UnionReplace(string? list)
    {
        if (UnionListOf(list) is not var (names, title)) return;
        var chosen = list == "accept" ? SelectedUnionAccept : SelectedUnionInvite;
        var input = (list == "accept" ? UnionAcceptInput : UnionInviteInput).Trim();
        var (ok, message) = UnionNameRules.TryReplace(names, chosen?.Entry, input);
        // On success the replacement entry is selected; on failure the previously chosen entry
        // stays selected.
        UnionEdited(list, title, ok, message, ok ? input : chosen?.Entry, clearInput: false);
    }

    [RelayCommand] private void UnionRemove(string? list)
    {
        if (UnionListOf(list) is not var (names, title)) return;
        var chosen = list == "accept" ? SelectedUnionAccept : SelectedUnionInvite;
        // A null chosen entry is passed through, and UnionNameRules decides the result and the
        // message.
        var (ok, message) = UnionNameRules.Remove(names, chosen?.Entry);
        UnionEdited(list, title, ok, message, select: null, clearInput: ok);
    }

    private (List<string> Names, string Title)? UnionListOf(string? list) => list switch
    {
        "invite" => (Settings.UnionParty.InviteList, "Davet et"),
        "accept" => (Settings.UnionParty.AcceptList, "Kabul"),
        _ => null,
    };

    /// <summary>
    /// Only a successful edit resyncs rows, touches selection and input, and sets the settings-wide
    /// message; the tab message is set in both cases.
    /// </summary>
    private void UnionEdited(string? list, string title, bool ok, string message, string? select, bool clearInput)
    {
        if (ok)
        {
            SyncUnionLists();
            var rows = list == "accept" ? _unionAcceptRows : _unionInviteRows;
            // The selection is found by ordinal string match on Entry after the resync, since the
            // rows may be new instances; a null select clears the selection.
            var row = select is null ? null : rows.FirstOrDefault(r => string.Equals(r.Entry, select, StringComparison.Ordinal));
            if (list == "accept") SelectedUnionAccept = row; else SelectedUnionInvite = row;
            if (clearInput)
            {
                if (list == "accept") UnionAcceptInput = string.Empty; else UnionInviteInput = string.Empty;
            }
            // The name test depends on the lists, so it is re-raised after any change to them.
            OnPropertyChanged(nameof(UnionNameTestResult));
            message += " Kalıcı olması için 'Ayarları Kaydet'.";
            SettingsMessage = "Birlik Partisi › " + title + ": " + message;
        }
        UnionMessage = $"{title}: {message}";
    }

    // Görünen satırları ayarlardaki listelerle eşitler.
    private void SyncUnionLists()
    {
        var union = Settings.UnionParty;
        // Records which UnionParty object the rows reflect; RefreshUnionSection compares against
        // it by reference.
        _unionSettingsSeen = union;
        var world = World;
        // Sync keys rows by Entry, and its result is passed to UiStats under a fixed list tag.
        UiStats.List("birlik-davet", _unionInviteRows.Sync(UnionTexts.Rows(union.InviteList, world), r => r.Entry));
        UiStats.List("birlik-kabul", _unionAcceptRows.Sync(UnionTexts.Rows(union.AcceptList, world), r => r.Entry));
    }

    // Ayarlar bütünüyle değişince listeler ve bağlı özellikler yenilenir
    private void EnsureUnionHooks()
    {
        // The flag is set before subscribing, so the handler is attached only once per instance.
        if (_unionHooked) return;
        _unionHooked = true;
        PropertyChanged += (_, e) =>
        {
            // Only a whole Settings replacement triggers the reset; edits inside the same settings
            // object do not pass here.
            if (e.PropertyName == nameof(Settings)) RaiseUnionSettingProperties();
        };
        SyncUnionLists();
    }

    private void RaiseUnionSettingProperties()
    {
        // Selections are cleared before the resync because they may point to rows from the
        // previous settings.
        SelectedUnionInvite = null;
        SelectedUnionAccept = null;
        SyncUnionLists();
        OnPropertyChanged(nameof(UnionPartyTypeIndex));
        OnPropertyChanged(nameof(UnionNameTestResult));
        OnPropertyChanged(nameof(UnionReturnRuleText));
    }

    // Birlik Partisi sekmesindeki özetleri ve bilet tablosunu tazeler.
    internal void RefreshUnionSection()
    {
        EnsureUnionHooks();
        // If the UnionParty object is the same one, only the rows are resynced. A different object
        // means settings were swapped without notice, so selections are dropped and dependent
        // properties re-raised.
        if (ReferenceEquals(_unionSettingsSeen, Settings.UnionParty)) SyncUnionLists(); else RaiseUnionSettingProperties();
        // Every World-derived summary is recomputed on read, so raising these names is what makes
        // the view refresh them.
        foreach (var name in new[] { nameof(UnionMembershipText), nameof(UnionMembershipToolTip), nameof(UnionPartyLineText), nameof(UnionReadinessText), nameof(UnionTicketText), nameof(UnionReturnRuleText), nameof(UnionObservationsText), nameof(UnionHasObservations), nameof(UnionNameTestResult), nameof(UnionGroup1Members), nameof(UnionGroup2Members), nameof(UnionGroup3Members) }) OnPropertyChanged(name);
        UiStats.List("birlik-bilet", UnionTickets.Sync(GuildTexts.TicketItems(World), i => i.Slot));
    }

    public SnapshotCollection<ItemView> UnionTickets { get; } = [];

    public IReadOnlyList<SocialEvidence> UnionPartyEvidenceRows { get; } = [];

    public string UnionMembershipText => UnionTexts.Membership(World);
    public IReadOnlyList<string> UnionGroup1Members => UnionTexts.Members(World, 1);
    public IReadOnlyList<string> UnionGroup2Members => UnionTexts.Members(World, 2);
    public IReadOnlyList<string> UnionGroup3Members => UnionTexts.Members(World, 3);
    public string UnionMembershipToolTip => UnionPartyNote + Environment.NewLine + Environment.NewLine + GuildTexts.GuildUnion(World?.Guild);
    public string UnionPartyLineText => UnionTexts.PartyLine(World);
    public string UnionReadinessText => UnionTexts.Readiness(World);
    public string UnionReadinessToolTip => UnionPartyGameRules.ToolTip;
    public string UnionTicketText => GuildTexts.Tickets(World);
    public string UnionObservationsText => UnionTexts.Observations(World);
    /// <summary>
    /// True only when World, its union party data and the unknown-invite list all exist and the
    /// list is not empty.
    /// </summary>
    public bool UnionHasObservations => World?.UnionParty?.UnknownInvites is { Count: > 0 };

    // Bilet bitince şehre dön kuralının özeti
    public string UnionReturnRuleText => Settings.Return.GuildPartyTicket
        ? "Bilet bitince şehre dön: AÇIK (Koruma › Dönüş › 'Birlik Parti Ticketi')."
        : "Bilet bitince şehre dön: kapalı (Koruma › Dönüş › 'Birlik Parti Ticketi' ile açılır).";

    // Parti türü seçenekleri; sıra, ayardaki parti türü değerine karşılık gelir
    public IReadOnlyList<string> UnionPartyTypeNames { get; } =
        ["Herkes (mount + blessed + saldırı bileti)", "Mount yok", "Blessed yok", "Mount de blessed de yok"];

    public int UnionPartyTypeIndex
    {
        // The index is the numeric value of the PartyType enum, so UnionPartyTypeNames must stay
        // in that enum order.
        get => (int)Settings.UnionParty.PartyType;
        set
        {
            // Values outside 0–3 are ignored, but the change is still raised so the view re-reads
            // the stored type and drops the invalid choice.
            if (value is >= 0 and <= 3) Settings.UnionParty.PartyType = (UnionPartyType)(byte)value;
            OnPropertyChanged();
        }
    }

    // ---- Dağıt / Ayrıl --------------------------------------------------------
    // İstek bu sürümde gönderilmez; komut devre dışıdır ve yalnız gerekçeyi gösterir.
    [RelayCommand(CanExecute = nameof(CanLeaveUnion))]
    private void UnionLeave()
    {
        // A reason from the protocol takes priority; otherwise a fixed notice is shown. Nothing is
        // sent either way.
        var refusal = UnionPartyProtocol.ClosedReason(UnionPartyOp.Disperse);
        UnionMessage = "Dağıt / Ayrıl: " + (refusal ?? "istek bu sürümde Worker'a bağlı değil; gönderilmedi.");
    }

    /// <summary>
    /// Always false, so bound controls keep the command disabled.
    /// </summary>
    private static bool CanLeaveUnion() => false;
}
