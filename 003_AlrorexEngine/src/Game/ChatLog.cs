using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

/// <summary>Son sohbet iletileri (gelen ve bizim gönderdiklerimiz), en eskisi önce. Çağıran kilitlidir.</summary>
internal sealed class ChatLog
{
    public const int MaxItems = 300;

    private readonly List<ChatView> _items = [];

    public void Add(ChatView view)
    {
        _items.Add(view);
        if (_items.Count > MaxItems) _items.RemoveRange(0, _items.Count - MaxItems);
    }

    /// <summary>Kopya liste.</summary>
    public IReadOnlyList<ChatView> Items => [.. _items];

    /// <summary>Denetim karakterleri boşluğa çevrilir, baştaki/sondaki boşluk atılır.</summary>
    public static string Clean(string text)
        => string.Concat(text.Select(ch => char.IsControl(ch) ? ' ' : ch)).Trim();

    /// <summary>Sohbet türünün (0x3026/0x7025 tür baytı) gösterim adı.</summary>
    public static string TypeName(byte type) => ChatView.TypeName(type);
}
