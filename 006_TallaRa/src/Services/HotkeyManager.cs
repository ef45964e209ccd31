/*
 * Registers system-wide hotkeys for one window through user32 and turns the window's WM_HOTKEY
 * messages into Pressed events. Apply first clears the old registrations. It then parses each
 * configured text with TryToNative into modifier bits and a virtual key, and registers it under a
 * fresh id that keys both _registered and _keyTexts. Hook finds the action by the id carried in
 * wParam and calls Dispatch. Dispatch runs the handler inside a CommandOrigin scope, so code
 * reached from the handler reads a hotkey label as the command origin. Dispose unregisters every
 * id and then detaches the hook.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Alrorex.Shared.Bot;

namespace TallaRa.Services;

/// <summary>
/// Sistem genelinde geçerli kısayolları <c>RegisterHotKey</c> ile kaydeder ve gelen
/// <c>WM_HOTKEY</c> iletilerini ilgili <see cref="KeyAction"/> olarak yayınlar.
/// </summary>
public sealed class HotkeyManager : IDisposable
{
    /// <summary>
    /// WM_HOTKEY message id, plus the standard RegisterHotKey modifier flags; MOD_NOREPEAT stops
    /// repeated messages while the combination is held down.
    /// </summary>
    private const int WmHotkey = 0x0312;
    private const uint ModAlt = 0x0001, ModControl = 0x0002, ModShift = 0x0004, ModWin = 0x0008;
    private const uint ModNoRepeat = 0x4000;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint hwnd, int id);

    private readonly nint _hwnd;
    private readonly HwndSource? _source;
    private readonly Dictionary<int, KeyAction> _registered = new();
    private readonly Dictionary<int, string> _keyTexts = new();
    /// <summary>
    /// Ids only ever increase, and Clear does not reset this counter, so each Apply call registers
    /// under ids never used before.
    /// </summary>
    private int _nextId = 0x5100;

    public HotkeyManager(nint hwnd)
    {
        _hwnd = hwnd;
        // FromHwnd returns null when the handle has no WPF HwndSource. In that case no hook is
        // attached, so registrations still succeed but Pressed is never raised.
        _source = HwndSource.FromHwnd(hwnd);
        _source?.AddHook(Hook);
    }

    /// <summary>
    /// Eylemi, komut kaynağı kısayol etiketiyle işaretlenmiş bir blok içinde çağırır.
    /// </summary>
    internal static void Dispatch(Action<KeyAction>? handler, KeyAction action, string keyText)
    {
        // Builds the same text as CommandOrigin.Hotkey, e.g. keys "Ctrl+F2" give "Manager ›
        // Kısayol (Ctrl+F2 → <action>)". Disposing the scope after the handler returns restores
        // the previous label. With no subscribers the scope is still opened and closed.
        using (CommandOrigin.Push("Manager › Kısayol (" + keyText + " → " + action + ")"))
            handler?.Invoke(action);
    }

    public event Action<KeyAction>? Pressed;

    /// <summary>Geçerli kısayol ayarlarını kaydeder. Önce var olan kayıtların hepsi kaldırılır;
    /// okunamayan ya da kaydedilemeyen tuşlar hata olarak döner. Ayarlar kapalıysa hiçbir tuş
    /// kaydedilmez.</summary>
    public IReadOnlyList<string> Apply(KeyBindingSettings settings)
    {
        // Clearing comes before the Enabled check, so turning the settings off also removes every
        // hotkey registered earlier, and an empty error list is returned.
        Clear();
        var errors = new List<string>();
        if (!settings.Enabled) return errors;

        // Entries with a blank text are skipped without being reported as errors.
        foreach (var (action, text) in settings.Keys.Where(k => !string.IsNullOrWhiteSpace(k.Value)))
        {
            if (!TryToNative(text, out var modifiers, out var key))
            {
                errors.Add($"{text}: okunamadı");
                continue;
            }

            // The id is used up even when registration fails, so ids can have gaps.
            var id = _nextId++;
            if (RegisterHotKey(_hwnd, id, modifiers | ModNoRepeat, key))
            {
                _registered[id] = action;
                _keyTexts[id] = text;
            }
            else
            {
                // The last Win32 error must be read right after the failed call; SetLastError =
                // true on the import is what makes it available.
                errors.Add($"{text}: kaydedilemedi (başka bir uygulama ya da pencere kullanıyor olabilir; Windows hata {Marshal.GetLastWin32Error()})");
            }
        }

        return errors;
    }

    public int Count => _registered.Count;

    /// <summary>Okunan kısayolu Win32 değerlerine (değiştirici bit alanı + sanal tuş kodu) çevirir.
    /// Metin <see cref="HotkeyText"/> ile ayrıştırılır.</summary>
    public static bool TryToNative(string? text, out uint modifiers, out uint vk)
    {
        // Both outputs are zeroed first, so every false return leaves them at 0.
        modifiers = vk = 0;
        if (!HotkeyText.TryParse(text, out var parts, out var keyName)) return false;

        // Unrecognised modifier names add 0, so they are ignored rather than failing the parse.
        foreach (var part in parts)
            modifiers |= part switch
            {
                "Ctrl" => ModControl,
                "Shift" => ModShift,
                "Alt" => ModAlt,
                "Win" => ModWin,
                _ => 0u,
            };

        // Tek haneli rakamlar WPF Key numaralandırmasında "D" önekiyle (D0–D9) adlandırılır.
        var gameName = keyName.Length == 1 && char.IsDigit(keyName[0]) ? "D" + keyName : keyName;
        // Parsing is case-insensitive and Key.None is rejected. Example: "5" becomes "D5" and
        // parses to Key.D5.
        if (!Enum.TryParse<Key>(gameName, true, out var key) || key == Key.None) return false;

        // Keys that have no virtual-key mapping give 0, and then the whole conversion fails.
        vk = (uint)KeyInterop.VirtualKeyFromKey(key);
        return vk != 0;
    }

    public void Clear()
    {
        // Return values of UnregisterHotKey are ignored; both dictionaries are emptied regardless.
        foreach (var id in _registered.Keys) UnregisterHotKey(_hwnd, id);

        _registered.Clear();
        _keyTexts.Clear();
    }

    public void Dispose()
    {
        Clear();
        _source?.RemoveHook(Hook);
    }

    private nint Hook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Other messages, and ids not in _registered (e.g. those cleared by a later Apply), are
        // left unhandled.
        if (msg != WmHotkey || !_registered.TryGetValue(wParam.ToInt32(), out var action)) return 0;

        handled = true;
        // "?" is used only if no text was stored for the id.
        Dispatch(Pressed, action, _keyTexts.GetValueOrDefault(wParam.ToInt32(), "?"));
        return 0;
    }
}
