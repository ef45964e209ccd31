/*
 * Display-side view models for the manager UI. Records turn proxy choices, proxy protocols and
 * proxy test steps into labelled items, and they override ToString so controls that show items
 * directly display that label. ComputerItemViewModel formats one ComputerState into connection and
 * resource text. LogLine renders a LogEntry in several forms and can carry grouped related entries
 * with repeat and update counts. TreeNodeViewModel is the abstract base for nodes in the manager
 * tree. Computer items and tree nodes read their values live, so they expose Refresh for bindings
 * to pick up in-place changes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using TallaRa.Data;
using TallaRa.Services;
using Alrorex.Shared;
using Alrorex.Shared.Ipc;

namespace TallaRa.ViewModels;

public sealed record ProxyChoiceItem(
    ProxyChoiceKind Kind,
    string Key,
    string Text,
    Guid? EntryId)
{
    /// <summary>
    /// Direct and Keep use fixed keys and no entry id. ForEntry keys by "entry:" plus the id in "N"
    /// format, which is 32 hex digits without hyphens, so every library entry gets its own key.
    /// </summary>
    public static ProxyChoiceItem Direct { get; } =
        new(ProxyChoiceKind.Direct, "direct", "Doğrudan bağlantı (proxy yok)", null);

    public static ProxyChoiceItem Keep(string text) => new(ProxyChoiceKind.Keep, "keep", text, null);

    public static ProxyChoiceItem ForEntry(ProxyLibraryEntry e) =>
        new(ProxyChoiceKind.Entry, "entry:" + e.Id.ToString("N"), $"{e.Name} — {e.Display}", e.Id);

    public override string ToString() => Text;
}

public sealed record ProxyProtocolOption(ProxyProtocol Value, string Text)
{
    public override string ToString() => Text;
}

public sealed record ProxyTestStepItem(
    string Icon,
    string StageText,
    string StatusText,
    string DurationText,
    string Detail,
    ProxyTone Tone)
{
    /// <summary>
    /// Each status maps to an icon, a Turkish label and a tone. Any other status shows as not
    /// performed with an empty duration, so its ElapsedMs is ignored.
    /// </summary>
    public static ProxyTestStepItem From(ProxyTestStep step) => step.Status switch
    {
        ProxyTestStepStatus.Passed =>
            new ProxyTestStepItem("✓", step.StageText, "Geçti", Ms(step.ElapsedMs), step.Detail, ProxyTone.Good),
        ProxyTestStepStatus.NotRequired =>
            new ProxyTestStepItem("–", step.StageText, "Gerekmedi", Ms(step.ElapsedMs), step.Detail, ProxyTone.Neutral),
        ProxyTestStepStatus.Failed =>
            new ProxyTestStepItem("✗", step.StageText, "Başarısız", Ms(step.ElapsedMs), step.Detail, ProxyTone.Bad),
        _ =>
            new ProxyTestStepItem("·", step.StageText, "Yapılmadı", string.Empty, step.Detail, ProxyTone.Dim)
    };

    /// <summary>
    /// Invariant culture keeps locale separators out of the number, so 1234 gives "1234 ms".
    /// </summary>
    private static string Ms(long ms) =>
        ms.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ms";
}

public sealed class ComputerItemViewModel(ComputerState state) : ObservableObject
{
    /// <summary>
    /// The other properties read the held ComputerState on every access, so after that state
    /// changes the caller must call Refresh for bindings to update.
    /// </summary>
    public ComputerState State { get; } = state;
    public Guid Id => State.ComputerId;
    public string Name => State.Name;
    public bool IsLocal => State.Kind == ComputerKind.Local;
    public string KindText => IsLocal ? "Bu bilgisayar" : "Uzak";
    public bool Connected => State.Connected;

    /// <summary>
    /// A connected computer always shows its transport. Otherwise a last-seen time is appended only
    /// when LastSeenUtc has a value.
    /// </summary>
    public string ConnectionText => State.Connected
        ? $"Bağlı ({State.Transport})"
        : State.LastSeenUtc is { } lastSeen
            ? $"Bağlantı yok — son haberleşme {lastSeen.ToLocalTime():dd.MM HH:mm:ss}"
            : "Bağlantı yok";

    public string DetailText
    {
        get
        {
            string version = State.AgentVersion is null ? "Agent sürümü bilinmiyor" : "Agent " + State.AgentVersion;
            AgentStatsMessage? stats = State.Stats;
            // RAM is shown with integer division: 157,286,400 bytes shows as 150 MB, and anything
            // under 1 MB shows as 0.
            string resources = stats is null
                ? "kaynak bilgisi yok"
                : $"{stats.InGameCount} oyunda / {stats.WorkerCount} worker · CPU %{stats.CpuPercent:0.#} · RAM {stats.WorkingSetBytes / 1024 / 1024} MB";
            return version + " · " + resources;
        }
    }

    /// <summary>
    /// An empty property name tells bindings that every property changed.
    /// </summary>
    public void Refresh() => OnPropertyChanged(string.Empty);
}

public sealed record LogLine(LogEntry Entry)
{
    public string Text => Entry.Format();

    /// <summary>
    /// A Display set through init replaces both the brief and the timestamped format.
    /// </summary>
    public string ShortText => Display ?? (Entry.Summary
        ? Entry.BriefFormat()
        : $"[{Entry.TimestampUtc.ToLocalTime():HH:mm:ss}] {Entry.Context}{Entry.Message}");

    public string PanelText => Entry.Summary
        ? $"[{Entry.TimestampUtc.ToLocalTime():HH:mm:ss}] [{Entry.Profile}] {Entry.Message}"
        : Entry.Format();

    /// <summary>
    /// These init defaults come from the entry, so an initializer or a with-expression can override
    /// them when building grouped lines.
    /// </summary>
    public LogLevel Level { get; init; } = Entry.Level;
    public string? Display { get; init; }
    public string? Tip { get; init; }
    public IReadOnlyList<LogEntry> Related { get; init; } = Array.Empty<LogEntry>();
    public int Repeat { get; init; } = 1;
    public int Updates { get; init; }
    public DateTime FirstUtc { get; init; } = Entry.TimestampUtc;
    public DateTime LastUtc { get; init; } = Entry.TimestampUtc;
    public LogOrigin Origin { get; init; } = LogPresenter.OriginOf(Entry);
    internal LogKind Kind { get; init; }

    /// <summary>Rapor kopyası: ana satır + varsa gerekçe/adım satırları.</summary>
    public string CopyText
    {
        get
        {
            // A line with no related entries, no repeats and no updates copies as Text alone.
            if (Related.Count == 0 && Repeat == 1 && Updates == 0)
            {
                return Text;
            }
            List<string> lines = new(Related.Count + 2) { Text };
            lines.AddRange(Related.Select(r => r.Format()));
            if (Repeat > 1)
            {
                lines.Add($"(ardışık aynı satır ×{Repeat}; son {LastUtc.ToLocalTime():HH:mm:ss})");
            }
            if (Updates > 0)
            {
                // Updates counts changes after the first one, so 2 updates print "3 güncelleme".
                lines.Add($"({Updates + 1} güncelleme; ilk {FirstUtc.ToLocalTime():HH:mm:ss})");
            }
            return string.Join(Environment.NewLine, lines);
        }
    }
}

/// <summary>
/// Manager UI ağacındaki bir düğüm.
/// </summary>
public abstract partial class TreeNodeViewModel : ObservableObject
{
    public abstract string Header { get; }
    public virtual RowTone Tone => RowTone.Neutral;
    public virtual bool IsAccount => false;
    public virtual int TotalCount => 0;
    public virtual int OnlineCount => 0;
    public virtual string ToolTipText => Header;
    public ObservableCollection<TreeNodeViewModel> Children { get; } = new();

    /// <summary>
    /// Nodes start expanded, and the source generator turns these fields into change-notifying
    /// IsExpanded and IsSelected properties.
    /// </summary>
    [ObservableProperty] private bool _isExpanded = true;
    [ObservableProperty] private bool _isSelected;

    public void Refresh() => OnPropertyChanged(string.Empty);
}
