/*
 * Holds the local sound rules, per-name unique sounds and key bindings, and runs hotkey actions.
 * RefreshLocalTools normalizes the sound settings and rebuilds all three bound collections from
 * Settings. It then raises HotkeysChanged, and each command that edits these settings calls it
 * afterwards. ObserveSounds plays sounds for the hits the monitor finds in each world snapshot and
 * reports only playback errors.
 */
using System.Collections.ObjectModel;
using Microsoft.Win32;
using System.IO;
using System.Media;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.Input;
using TallaRa.Services;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using Alrorex.Shared.Ipc;

namespace TallaRa.ViewModels;

partial class BotWindowViewModel
{
    public ObservableCollection<SoundRuleRow> SoundRows { get; }
    public ObservableCollection<UniqueSoundRule> UniqueSoundRows { get; }
    public ObservableCollection<KeyBindingRow> KeyBindingRows { get; }
    public event Action? HotkeysChanged;

    private void RefreshLocalTools()
    {
        // Normalizing runs before the rows are copied, so the rows reflect the corrected rules.
        Settings.Sound.Normalize();
        SoundRows.Clear();
        foreach (SoundRule rule in Settings.Sound.Rules)
            SoundRows.Add(new SoundRuleRow(rule, SoundLabels.GetValueOrDefault(rule.Event, rule.Event.ToString())));
        UniqueSoundRows.Clear();
        foreach (UniqueSoundRule rule in Settings.Sound.Uniques)
            UniqueSoundRows.Add(rule);
        KeyBindingRows.Clear();
        foreach ((KeyAction action, string label) in KeyLabels)
            KeyBindingRows.Add(new KeyBindingRow(Settings.KeyBindings, action, label));
        HotkeysChanged?.Invoke();
    }

    private void ObserveSounds(WorldSnapshot? world)
    {
        if (world is null) return;
        // The predicate lets the monitor skip notifications that the chat settings hide.
        foreach (SoundHit hit in _soundMonitor.Observe(world, n => Settings.Chat.HidesNotification(n.Kind, n.Text)))
        {
            string? error = _soundMonitor.Play(Settings.Sound, hit);
            if (error is not null)
                SoundMessage = $"{DateTime.Now:HH:mm:ss} {error}";
        }
        ObservePickupSounds(world);
    }

    [RelayCommand]
    private void BrowseSound(SoundRuleRow? row)
    {
        if (row is null) return;
        var dialog = new OpenFileDialog
        {
            Title = "Ses dosyası: " + row.Label,
            Filter = "WAV ses (*.wav)|*.wav",
        };
        // Cancelling the dialog leaves the rule unchanged.
        if (dialog.ShowDialog() != true) return;
        row.Rule.Path = dialog.FileName;
        // Picking a file also enables the rule.
        row.Rule.Enabled = true;
        RefreshLocalTools();
    }

    [RelayCommand]
    private void TestSound(SoundRuleRow? row)
    {
        if (row is null) return;
        try
        {
            // An empty path or a missing file falls back to the system exclamation sound, with a
            // message that says which case it was.
            if (row.Rule.Path.Length > 0 && File.Exists(row.Rule.Path))
            {
                using var player = new SoundPlayer(row.Rule.Path);
                player.Play();
                SoundMessage = "Çalındı: " + Path.GetFileName(row.Rule.Path);
            }
            else
            {
                SystemSounds.Exclamation.Play();
                SoundMessage = row.Rule.Path.Length == 0
                    ? "Dosya seçilmedi: Windows uyarı sesi çalındı."
                    : "Dosya yok: " + row.Rule.Path + "; uyarı sesi çalındı.";
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            SoundMessage = "Çalınamadı: " + ex.Message;
        }
    }

    [RelayCommand]
    private void AddUniqueSound()
    {
        // A blank name is ignored before any dialog opens.
        string name = NewUniqueSoundName.Trim();
        if (name.Length == 0) return;
        var dialog = new OpenFileDialog
        {
            Title = "'" + name + "' için ses dosyası",
            Filter = "WAV ses (*.wav)|*.wav",
        };
        if (dialog.ShowDialog() != true) return;
        // Any existing rule with the same name, ignoring case under the current culture, is
        // replaced, so each name keeps one rule.
        Settings.Sound.Uniques.RemoveAll(u => string.Equals(u.Name, name, StringComparison.CurrentCultureIgnoreCase));
        Settings.Sound.Uniques.Add(new UniqueSoundRule { Name = name, Path = dialog.FileName });
        NewUniqueSoundName = string.Empty;
        RefreshLocalTools();
        SoundMessage = "'" + name + "' için özel ses eklendi. Kaydetmeyi unutmayın.";
    }

    [RelayCommand]
    private void RemoveUniqueSound()
    {
        if (SelectedUniqueSound is null) return;
        Settings.Sound.Uniques.Remove(SelectedUniqueSound);
        RefreshLocalTools();
    }

    public async Task ExecuteHotkeyAsync(KeyAction action)
    {
        switch (action)
        {
            case KeyAction.StartBot: await StartBot(); break;
            case KeyAction.StopBot: await StopBot(); break;
            case KeyAction.StartTrace: await StartTrace(); break;
            case KeyAction.StopTrace: await StopTrace(); break;
            case KeyAction.LastingEnabled:
            case KeyAction.LastingDisabled:
                // Both actions share this branch. Raising Settings also reaches
                // OnImbueHostChanged, and the change is saved at once.
                Settings.Conditions.Enabled = action == KeyAction.LastingEnabled;
                OnPropertyChanged(nameof(Settings));
                await SaveSettings();
                break;
            case KeyAction.CopyCoordinates:
                // With no character nothing is copied, but the hotkey status below is still set.
                if (World?.Character is { } ch)
                {
                    string text = $"{ch.RegionName} X:{ch.X:0.0} Y:{ch.Y:0.0} (bölge {ch.Region})";
                    System.Windows.Clipboard.SetText(text);
                    GameActionMessage = "Konum panoya kopyalandı: " + text;
                }
                break;
        }
        // Every action passed in must have a KeyLabels entry, or First throws.
        HotkeyStatus = DateTime.Now.ToString("HH:mm:ss") + " kısayol: "
            + KeyLabels.First(k => k.Action == action).Label;
    }
}
