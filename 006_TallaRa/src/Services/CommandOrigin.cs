using System;
using System.Threading;

namespace TallaRa.Services;

/// <summary>
/// Bir komutun hangi arayüz noktasından üretildiğini taşır. Değer <see cref="AsyncLocal{T}"/>
/// üzerinde tutulur; böylece <see cref="Push"/> ile açılan blok içinde (await'ler dâhil)
/// çağrılan her kod aynı etiketi görür.
/// </summary>
public static class CommandOrigin
{
    public const string BotWindow   = "Manager › Bot penceresi";
    public const string MainWindow  = "Manager › Ana pencere";

    /// <summary>Geçerli etiket; hiçbir blok açılmamışsa null.</summary>
    public static string? Current => Ambient.Value;

    /// <summary>Bir blok süresince kaynağı <paramref name="origin"/> yapar; blok kapanınca
    /// önceki değere döner.</summary>
    public static IDisposable Push(string? origin)
    {
        // The old value is captured before it is overwritten so the scope can restore it; nested
        // pushes must be disposed innermost first, or an outer value comes back too early.
        var previous = Ambient.Value;
        Ambient.Value = origin;
        return new Scope(previous);
    }

    /// <summary>
    /// Geçerli etiketi döndürür; yoksa açıkça verilen kaynağı, o da boşsa eylem adıyla
    /// kurulan ve arayüz yolunun belirtilmediğini söyleyen bir etiketi.
    /// </summary>
    public static string Resolve(string? explicitOrigin, string actionLabel)
        => Current ?? (string.IsNullOrWhiteSpace(explicitOrigin)
            ? "Manager › " + actionLabel + " (arayüz yolu belirtilmedi)"
            : explicitOrigin!);

    /// <summary>Bot penceresindeki bir düğmenin ürettiği komutun etiketi.</summary>
    public static string BotButton(string button) => BotWindow + " › " + button + " (düğme)";

    /// <summary>Klavye kısayoluyla tetiklenen eylemin etiketi.
    /// Ör: <c>"Manager › Kısayol (Ctrl+F2 → Radz5)"</c>.</summary>
    public static string Hotkey(string keys, string action) => $"Manager › Kısayol ({keys} → {action})";

    /// <summary>
    /// AsyncLocal values flow into awaited continuations and started tasks, but a change made
    /// inside those does not flow back to the caller.
    /// </summary>
    private static readonly AsyncLocal<string?> Ambient = new();

    private sealed class Scope : IDisposable
    {
        private string? _previous;
        private bool _disposed;

        public Scope(string? previous) => _previous = previous;

        public void Dispose()
        {
            // A second Dispose stops here, so it cannot overwrite a value set by a later Push.
            if (_disposed) return;
            _disposed = true;
            Ambient.Value = _previous;
        }
    }
}
