using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>
/// NPC üzerine sağ tıkta açılan hazır-komut menüsünün bir öğesi. Her öğe
/// ya Enabled ya da ToolTip'te kapalı olma nedenini taşır.
/// </summary>
public sealed record TeleportMenuEntry(string Text, bool Enabled, string ToolTip, TeleportCommand? Command, string Label);

/// <summary>NPC için kurulan menünün öğe seti.</summary>
public sealed record TeleportMenu(
    string Title,
    IReadOnlyList<string> CommonReasons,
    TeleportMenuEntry Teleport,
    IReadOnlyList<TeleportMenuEntry> Destinations,
    TeleportMenuEntry Designate,
    string MapNote,
    EntityView Npc);
