using Alrorex.Shared.Bot;

namespace TallaRa.ViewModels;

/// <summary>One automatic rule a manager page contains.</summary>
/// <param name="Tab">Sub-section inside the manager page the rule is shown under;
/// <c>null</c> when the page has no sub-sections.</param>
public sealed record ModuleAutomation(string Setting, string Effect, Func<BotSettings, bool> IsOn, Action<BotSettings> TurnOff, string? Tab = null);

public sealed record ModuleFeature(string Key, string Section, string Title, ModuleStatus Status, string Evidence, CharacterRace? Race = null);

public sealed record ModuleEntry(
    string Key,
    string Title,
    string Glyph,
    ModuleStatus Status,
    string Evidence)
{
    public string? Owner { get; init; }

    /// <summary><c>false</c> for a module that has no page of its own in the
    /// manager window.</summary>
    public bool HasView { get; init; } = true;

    public CharacterRace? Race { get; init; }

    /// <summary>
    /// Defaults to an empty list, so a module built without tabs or rules can be enumerated without
    /// a null check.
    /// </summary>
    public IReadOnlyList<ModuleTab> Tabs { get; init; } = Array.Empty<ModuleTab>();

    public IReadOnlyList<ModuleAutomation> Automations { get; init; } = Array.Empty<ModuleAutomation>();
}

/// <summary>A rule that a manager page does not show, with the reason why.</summary>
public sealed record HiddenAutomationNotice(string SectionKey, string SectionTitle, ModuleAutomation Rule, string Reason)
{
    /// <summary>
    /// Rebuilt on every read from SectionTitle and Rule, never stored.
    /// </summary>
    public string Text
    {
        get
        {
            string? tab = Rule.Tab;
            // A rule without a tab gives a two-part notice of section and setting, so no empty
            // middle part appears.
            if (tab == null)
                return SectionTitle + " › " + Rule.Setting;

            return $"{SectionTitle} › {tab} › {Rule.Setting}";
        }
    }
}
