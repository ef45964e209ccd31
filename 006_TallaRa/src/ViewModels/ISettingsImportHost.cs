using System.Collections.Generic;
using Alrorex.GameData;
using Alrorex.Shared.Bot;

namespace TallaRa.ViewModels;

/// <summary>What an open command tab offers as an import source: other settings to import from into the
/// dialog draft, and an undo of the last import.</summary>
internal interface ISettingsImportHost
{
    /// <summary>The target profile's settings.</summary>
    BotSettings ImportTarget { get; }

    /// <summary>The game reference data.</summary>
    RefData ImportRefs { get; }

    /// <summary>The settings that can be imported, and a plain explanation for each file that failed to load.</summary>
    (IReadOnlyList<SettingsImportSource> Sources, IReadOnlyList<string> Unreadable) LoadImportSources();

    /// <summary>The state <see cref="ApplyImportUndo"/> would restore, if any.</summary>
    SettingsImportUndo? ImportUndo { get; }

    /// <summary>Loads <paramref name="next"/> into the draft and records <paramref name="undo"/> as what an
    /// undo restores; <paramref name="message"/> is the one-line outcome.</summary>
    void ApplyImported(BotSettings next, SettingsImportUndo undo, string message);

    /// <summary>Restores <paramref name="next"/> as the pre-import value; <paramref name="message"/> is the
    /// one-line outcome.</summary>
    void ApplyImportUndo(BotSettings next, string message);
}
