using TallaRa.Data;

namespace TallaRa.ViewModels;

/// <summary>Proxy kütüphanesi listesindeki satır: kayıt, kaç hesaba atandığı ve seçili hesabın onu kullanıp kullanmadığı.</summary>
public sealed record ProxyEntryItem(ProxyLibraryEntry Entry, int AssignedCount, bool IsCurrent)
{
    public Guid Id => Entry.Id;
    public string Name => Entry.Name;
    public string Display => Entry.Display;
    public bool CanLogin => ProxyCapabilities.CanLogin(Entry.Protocol);
    public string LoginNote => ProxyCapabilities.LoginBlockReason(Entry.Protocol);
    public string AssignedText => AssignedCount == 0 ? "atanmamış" : $"{AssignedCount} hesap";

    /// <summary>Süzgeç adda, adreste ya da türde geçiyorsa (büyük/küçük harf ayrımı yok); boş süzgeç hepsini geçirir.</summary>
    public bool Matches(string? filter) =>
        string.IsNullOrWhiteSpace(filter)
        || Entry.Name.Contains(filter.Trim(), StringComparison.CurrentCultureIgnoreCase)
        || Entry.Display.Contains(filter.Trim(), StringComparison.CurrentCultureIgnoreCase);

    public override string ToString() => $"{Name} — {Display}";
}
