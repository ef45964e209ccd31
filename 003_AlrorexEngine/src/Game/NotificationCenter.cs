using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

/// <summary>
/// Kullanıcıya gösterilen oyun bildirimleri (ölüm, fısıltı, nadir eşya...), en eskisi önce. Aynı tür ve
/// metin kısa süre içinde yinelenirse yeniden eklenmez. Çağıran kilitlidir.
/// </summary>
internal sealed class NotificationCenter
{
    public const int MaxItems = 200;
    public static readonly TimeSpan RepeatWindow = TimeSpan.FromSeconds(5);

    private readonly List<NotificationView> _items = [];

    /// <summary>Eklendiyse <c>true</c>; yineleme olarak atlandıysa <c>false</c>.</summary>
    public bool Add(string kind, string text, string character, DateTime utc)
    {
        if (_items.Any(n => n.Kind == kind && n.Text == text && utc - n.Utc < RepeatWindow)) return false;
        _items.Add(new NotificationView(utc, kind, text, character));
        if (_items.Count > MaxItems) _items.RemoveRange(0, _items.Count - MaxItems);
        return true;
    }

    public void Clear() => _items.Clear();

    /// <summary>Kopya liste.</summary>
    public IReadOnlyList<NotificationView> Items => [.. _items];
}
