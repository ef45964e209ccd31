/*
 * Holds hotkey text for each action. Only when enabled, it adds an error to the shared list for
 * each hotkey given to more than one action, compared trimmed and case-insensitively. It also adds
 * one for each hotkey that HotkeyText.TryParse rejects.
 */
namespace Alrorex.Shared.Bot;

public sealed record KeyBindingSettings
{
    public bool Enabled { get; set; }

    public Dictionary<KeyAction, string> Keys { get; set; } = new();

    public string Key(KeyAction a)
        => Keys.GetValueOrDefault(a) ?? string.Empty;

    internal void Validate(List<string> e)
    {
        if (!Enabled) return;

        foreach (var d in Keys
            .Where(k => !string.IsNullOrWhiteSpace(k.Value))
            .GroupBy(k => k.Value.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1))
            e.Add($"Kısayol '{d.Key}' birden çok eyleme atanmış.");

        foreach (var (a, t) in Keys)
            if (!string.IsNullOrWhiteSpace(t) && !HotkeyText.TryParse(t, out _, out _))
                e.Add($"Kısayol '{t}' ({a}) okunamadı: biçim ör. Ctrl+Shift+F5.");
    }
}
