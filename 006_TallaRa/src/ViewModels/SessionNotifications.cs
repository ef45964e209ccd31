/*
 * Maps session log entries to notification title and text pairs by message prefix, or to null when
 * an entry should not notify. Only the game-entry message is shortened, by cutting a trailing
 * duration.
 */
using System;
using Alrorex.Shared;

namespace TallaRa.ViewModels;

/// <summary>Turns summary log lines of the session into notifications (title and text).</summary>
public static class SessionNotifications
{
    public static (string Title, string Text)? FromLog(LogEntry e)
    {
        // Only summary entries whose origin is the default value can become notifications.
        if (!e.Summary || LogPresenter.OriginOf(e) != default) return null;
        string message = e.Message;
        if (Starts(message, "Karakter seçiliyor: ") || Starts(message, "Karakter seçildi: "))
            return ("Karakter seçimi", message);
        if (Starts(message, "Karakter seçimi bekleniyor"))
            return ("Karakter seçimi", message);
        if (Starts(message, "Oyuna girildi: "))
            return ("Oyuna giriş", WithoutDuration(message));
        // Connection-loss prefixes notify only at Warning level or above.
        if (e.Level >= LogLevel.Warning
            && (Starts(message, "Bağlantı koptu: ") || Starts(message, "Bağlantı kesildi — ")))
            return ("Bağlantı kesildi", message);
        return null;
    }

    /// <summary>Drops a trailing " — … sn" duration from the message.</summary>
    internal static string WithoutDuration(string message)
    {
        int index = message.LastIndexOf(" — ", StringComparison.Ordinal);
        // Needs a separator past the first character and a " sn" ending; "Oyuna girildi: X — 12
        // sn" becomes "Oyuna girildi: X".
        if (index <= 0 || !message.EndsWith(" sn", StringComparison.Ordinal)) return message;
        return message.Substring(0, index);
    }

    private static bool Starts(string text, string prefix) => text.StartsWith(prefix, StringComparison.Ordinal);
}
