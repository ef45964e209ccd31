/*
 * Parses and formats hotkey text such as Ctrl+Shift+F5. TryParse splits on plus signs, maps every
 * part but the last to a canonical modifier name, and checks the last part as a key. Format joins
 * modifiers and key back with plus signs.
 */
namespace Alrorex.Shared.Bot;

public static class HotkeyText
{
    public static bool TryParse(string text, out string[] modifiers, out string key)
    {
        modifiers = Array.Empty<string>();
        key = string.Empty;
        var parts = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0) return false;

        var mods = new List<string>();
        foreach (var p in parts[..^1])
        {
            var mod = p.ToLowerInvariant() switch
            {
                "ctrl" or "control" => "Ctrl",
                "shift" => "Shift",
                "alt" => "Alt",
                "win" or "windows" => "Win",
                _ => null,
            };
            // Unknown modifiers fail, and so do repeated ones. For example, "ctrl+control+A" fails
            // because both parts map to Ctrl.
            if (mod == null || mods.Contains(mod)) return false;
            mods.Add(mod);
        }

        var k = parts[^1];
        bool isFKey = k.Length is >= 2 and <= 3 && (k[0] == 'F' || k[0] == 'f')
                      && int.TryParse(k[1..], out var f) && f is >= 1 and <= 24;
        bool isCharacter = k.Length == 1 && char.IsLetterOrDigit(k[0]);
        bool isNavigation = k.StartsWith("NumPad", StringComparison.OrdinalIgnoreCase)
                            || k is "Home" or "End" or "Insert" or "Delete"
                                or "PageUp" or "PageDown" or "Pause";

        // A key with no modifier passes only if it is a function key, so "F5" passes but "A" and
        // "Home" fail.
        if (!(isFKey || isCharacter || isNavigation) || (mods.Count == 0 && !isFKey)) return false;

        modifiers = mods.ToArray();
        key = isCharacter ? k.ToUpperInvariant()
            : isFKey ? k.ToUpperInvariant()
            : k;
        return true;
    }

    public static string Format(IEnumerable<string> modifiers, string key)
        => string.Join("+", modifiers.Append(key));
}
