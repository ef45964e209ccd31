/*
 * Row models for party views: an immutable member or inviter row with computed display text, an
 * invite candidate, and a list rule row whose accept and invite flags report user edits to the
 * owner's callback with the flag name.
 */
using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;

namespace TallaRa.ViewModels;

/// <summary>Party listesi satırı — hem üyeler hem davet edenler (IsInvite) aynı sınıfı kullanır.</summary>
public sealed record PartyMemberRow(
    string Key,
    uint MemberId,
    string Name,
    string Guild,
    byte Level,
    string HpText,
    string MpText,
    bool IsLeader,
    bool IsMe,
    bool Visible,
    string PlaceText,
    string InviteText,
    bool IsInvite = false)
{
    public string Mark => IsLeader ? "★" : string.Empty;

    public string VisibleText => IsMe ? "siz" : (Visible ? "görünüyor" : "görünmüyor");

    public string NameText => IsMe ? Name + " (siz)" : Name;

    /// <summary>
    /// A level of zero shows as a dash, e.g. 0 gives "—" and 45 gives "45".
    /// </summary>
    public string LevelText => Level > 0 ? Level.ToString(CultureInfo.InvariantCulture) : "—";

    public string HpMpText => IsInvite ? "—" : HpText + " / " + MpText;
}

public sealed record PartyInviteCandidate(uint UniqueId, string Name, string Text);

public sealed class PartyListRow : ObservableObject
{
    private readonly Action<PartyListRow, string> _changed;
    private bool _accept;
    private bool _invite;

    public PartyListRow(string text, bool accept, bool invite, Action<PartyListRow, string> changed)
    {
        Text = text;
        _accept = accept;
        _invite = invite;
        _changed = changed;
    }

    public string Text { get; }

    /// <summary>
    /// Ordinal match, so only the lowercase "re:" prefix marks a regex entry.
    /// </summary>
    public bool IsRegex => Text.StartsWith("re:", StringComparison.Ordinal);

    public string KindText => IsRegex ? "düzenli ifade (regex)" : "oyuncu (nick)";

    public bool Accept
    {
        get => _accept;
        // SetProperty returns false for an unchanged value, so the callback fires only on a real
        // change.
        set { if (SetProperty(ref _accept, value)) _changed(this, nameof(Accept)); }
    }

    public bool Invite
    {
        get => _invite;
        set { if (SetProperty(ref _invite, value)) _changed(this, nameof(Invite)); }
    }

    /// <summary>Sunucudan gelen güncellemeyle çift döngü (set → sunucu → set) kurmadan bayrakları uygula.</summary>
    internal void SetFlags(bool accept, bool invite)
    {
        // Raises change notices for bindings but never calls the callback.
        SetProperty(ref _accept, accept, nameof(Accept));
        SetProperty(ref _invite, invite, nameof(Invite));
    }
}
