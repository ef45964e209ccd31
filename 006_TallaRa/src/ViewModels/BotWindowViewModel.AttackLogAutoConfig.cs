/*
 * Drives the bot window's attack-log panel and its auto-configuration choices. Log entries come
 * from the current World snapshot. RefreshAttackLog filters them, takes the newest page in reverse
 * order, syncs it into AttackLogRows and writes a status summary, but skips all of this when a
 * hash of the log's tail has not changed. Export writes the whole log as semicolon-separated UTF-8
 * CSV under the application's reports folder. The Selected* properties keep no state of their own:
 * they read and write Settings.AutoConfig directly, drop writes while _autoChoiceSync is positive,
 * and NotifyAutoConfigSelection re-raises all of them at once.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrorex.GameData;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using Alrorex.Shared.Ipc;

namespace TallaRa.ViewModels;

public sealed partial class BotWindowViewModel : ObservableObject, IModuleAvailabilityHost, ISettingsImportHost
{
	/// <summary>
	/// Rows bound to the list view; they change only through the Sync call in RefreshAttackLog,
	/// which matches entries by Id.
	/// </summary>
	public SnapshotCollection<AttackLogView> AttackLogRows { get; }

	/// <summary>
	/// Each named filter keeps one AttackLogKind, except the rejected filter, which drops Decision
	/// entries and keeps those correlated as Rejected, NoResponse or Unmatched. Any other label
	/// returns the input unchanged. The result is lazy and is enumerated by the caller.
	/// </summary>
	public static System.Collections.Generic.IEnumerable<AttackLogView> FilterAttackLog(System.Collections.Generic.IEnumerable<AttackLogView> all, string filter) => filter switch
	{
		"Benim eylemlerim" => all.Where(e => e.Kind == AttackLogKind.MyAction),
		"Bana yapılanlar" => all.Where(e => e.Kind == AttackLogKind.Received),
		"Başka oyuncular" => all.Where(e => e.Kind == AttackLogKind.OtherPlayer),
		"Ölümler" => all.Where(e => e.Kind == AttackLogKind.Death),
		"Ret / yanıtsız" => all.Where(e => e.Kind != AttackLogKind.Decision && e.Correlation is ActionCorrelation.Rejected or ActionCorrelation.NoResponse or ActionCorrelation.Unmatched),
		"Kararlar" => all.Where(e => e.Kind == AttackLogKind.Decision),
		_ => all,
	};

	/// <summary>
	/// Assumes the input is ordered oldest first. For example, with 250 matches and max 100,
	/// GetRange(150, 100) takes indexes 150–249, and reversing puts 249 on top.
	/// </summary>
	public static List<AttackLogView> AttackLogPage(IReadOnlyList<AttackLogView> all, string filter, int max = AttackLogShown)
	{
		var matching = FilterAttackLog(all, filter).ToList();
		var newest = (matching.Count > max ? matching.GetRange(matching.Count - max, max) : matching);
		// Reverse runs on either the GetRange copy or the fresh ToList result, so the caller's
		// list is never reordered.
		newest.Reverse();
		return newest;
	}

	/// <summary>
	/// Rebuilds rows and status only when the change key differs from the stored one, or when force
	/// is true.
	/// </summary>
	private void RefreshAttackLog(bool force = false)
	{
		var world = World;
		var all = world?.AttackLog ?? System.Array.Empty<AttackLogView>();
		// Anahtara son 60 kaydın içeriği de girer.
		var key = System.HashCode.Combine(world == null, all.Count, AttackLogFilter);
		// Only the count reflects entries older than the last 60, so an edit to such an entry
		// alone does not trigger a refresh.
		foreach (var raw in all.Count > 60
			? all.Skip(all.Count - 60)
			: all)
			key = System.HashCode.Combine(key, raw.Id, raw.Damage, raw.Killed, raw.Server, raw.Note.Length, raw.Request.Length);
		// _attackLogKey persists between calls; a forced call still stores the new key so the next
		// unforced call can skip.
		if (!force && key == _attackLogKey) return;
		_attackLogKey = key;
		UiStats.List("saldiri-kaydi", AttackLogRows.Sync(AttackLogPage(all, AttackLogFilter, AttackLogShown), e => e.Id));
		// Rows are synced before this early return, so a missing world leaves the list empty
		// rather than stale.
		if (world == null) { AttackLogStatus = "Canlı veri yok: kayıt oturum dünyaya girince başlar."; return; }
		var filtered = FilterAttackLog(all, AttackLogFilter).Count();
		// The shown count is the smaller of the page size and the filtered count. For example,
		// with 500 entries, 30 filtered and a page of 100, the status reports 30 shown. The
		// filtered count is printed only when a filter other than AttackFilterAll is active.
		AttackLogStatus = all.Count > 0
			? $"{all.Count} kayıt (worker en çok {AttackLogCapacity} tutar){(AttackLogFilter == AttackFilterAll ? string.Empty : $", süzgeçte {filtered}")}, gösterilen {System.Math.Min(AttackLogShown, filtered)} (en yeni üstte) · benim {all.Count(e => e.Kind == AttackLogKind.MyAction)} · bana {all.Count(e => e.Kind == AttackLogKind.Received)} · " +
			  $"başka oyuncu {all.Count(e => e.Kind == AttackLogKind.OtherPlayer)} · ölüm {all.Count(e => e.Kind == AttackLogKind.Death)} · karar {all.Count(e => e.Kind == AttackLogKind.Decision)}"
			: "Henüz kayıt yok: bot ya da Manager'dan gönderilen saldırı/beceri istekleri, bana yapılan saldırılar ve ölümler burada görünür.";
	}

	/// <summary>
	/// Sends a clear request through SendGame and does not touch AttackLogRows itself.
	/// </summary>
	[RelayCommand]
	private Task ClearAttackLog()
		=> SendGame(GameAction.ClearAttackLog, new GameActionArgs(), "Saldırı Kaydı'nı temizle", "Manager › Saldırı › Saldırı Kaydı (Temizle)");

	[RelayCommand]
	private void ExportAttackLog()
	{
		// With no World the log is empty, so only the status message is set and no file is
		// written.
		var all = World?.AttackLog ?? [];
		if (all.Count == 0) { AttackLogStatus = "Dışa aktarılacak kayıt yok."; return; }
		var dir = Path.Combine(AppPaths.Root, "reports", "saldiri-kaydi");
		Directory.CreateDirectory(dir);
		// Every character that is not a letter or digit becomes an underscore, so "My Bot.1"
		// becomes "My_Bot_1".
		var safe = new string(Row.ProfileName.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray());
		// The timestamp has one-second resolution, and WriteAllText overwrites, so two exports
		// within the same second share a path.
		var path = Path.Combine(dir, $"saldiri-kaydi-{safe}-{DateTime.Now:yyyyMMdd-HHmmss}.csv");
		// UTF8Encoding(true) writes a byte-order mark, which lets Excel read the non-ASCII headers
		// as UTF-8.
		File.WriteAllText(path, AttackLogCsv(all), new UTF8Encoding(true));
		AttackLogStatus = $"{all.Count} kayıt dışa aktarıldı: {path}";
	}

	/// <summary>
	/// Excel uyumu: ; ayracı. Yerel saat milisaniye ile: aynı saniye içindeki birden çok
	/// olay ayrıştırılabilir.
	/// </summary>
	public static string AttackLogCsv(IEnumerable<AttackLogView> rows)
	{
		var sb = new StringBuilder();
		// The header has 21 columns, and each row below writes 21 cells in the same order; add or
		// move a column in both places together.
		sb.AppendLine("Saat;Tür;Yapan;Hedef;Hedef kimliği;Beceri;Beceri kimliği;İstek;Sunucu;İlişki;Ham kod;Ret gerekçesi;Hasar;İsabet;Kritik;Blok;Ölüm;Kaynak;Sunucu eylem;Eylem kaydı;Not");
		foreach (var e in rows)
			sb.AppendLine(string.Join(';',
				Cell($"{e.Local:yyyy-MM-dd HH:mm:ss.fff}"), Cell(e.KindText), Cell(e.Actor), Cell(e.Target), Cell(e.TargetId), Cell(e.Skill), Cell(e.SkillId), Cell(e.Request), Cell(e.Server), Cell(ActionTraceText.Correlation(e.Correlation)), Cell(e.ErrorCode is { } code ? $"0x{code:X}" : ""), Cell(e.Reason), Cell(e.Damage), Cell(e.Hits),
				Cell(e.Critical ? "evet" : ""), Cell(e.Blocked ? "evet" : ""), Cell(e.Killed ? "evet" : ""),
				Cell(e.Origin), Cell(e.ServerActionId), Cell(e.ActionRecordId), Cell(e.Note)));
		return sb.ToString();
	}

	internal System.Func<string, string, bool>? ConfigConfirm { get; set; }

	/// <summary>
	/// The Selected* getters search these lists by value, so a saved value missing from a list
	/// reads as null while Settings still keeps it.
	/// </summary>
	public ObservableCollection<Choice<uint>> WeaponChoices { get; }
	public ObservableCollection<Choice<byte>> PrimaryWeaponChoices { get; }
	public IReadOnlyList<Choice<ChineseBuild>> ChineseBuildChoices { get; }
	public ObservableCollection<Choice<ForceElement>> ForceChoices { get; }
	public ObservableCollection<Choice<uint>> EuPrimaryMasteryChoices { get; }
	public ObservableCollection<Choice<uint>> EuSecondaryMasteryChoices { get; }
	public ObservableCollection<AutoConfigFactRow> AutoConfigCharacterRows { get; }
	public ObservableCollection<AutoConfigFactRow> AutoConfigSettingsRows { get; }
	public ObservableCollection<AutoConfigChangeRow> AutoConfigChanges { get; }
	public ObservableCollection<string> AutoConfigPlanNotes { get; }

	/// <summary>
	/// A null selection stores 0u, and the getter then returns whichever choice has value 0, if
	/// any.
	/// </summary>
	public Choice<uint>? SelectedWeapon
	{
		get => WeaponChoices.FirstOrDefault(w => w.Value == Settings.AutoConfig.WeaponMastery);
		set
		{
			// While _autoChoiceSync is positive, any value a binding pushes is ignored and
			// Settings stays unchanged.
			if (_autoChoiceSync > 0) return;
			Settings.AutoConfig.WeaponMastery = value?.Value ?? 0u;
			OnPropertyChanged(nameof(SelectedWeapon));
			OnPropertyChanged(nameof(AutoConfigSelectionText));
		}
	}

	public Choice<byte>? SelectedPrimaryWeapon
	{
		get => PrimaryWeaponChoices.FirstOrDefault(w => w.Value == Settings.AutoConfig.PrimaryWeapon);
		set
		{
			if (_autoChoiceSync > 0) return;
			Settings.AutoConfig.PrimaryWeapon = value != null ? value.Value : (byte)0;
			OnPropertyChanged(nameof(SelectedPrimaryWeapon));
			OnPropertyChanged(nameof(AutoConfigSelectionText));
		}
	}

	public Choice<ChineseBuild>? SelectedChineseBuild
	{
		get => ChineseBuildChoices.FirstOrDefault(b => b.Value == Settings.AutoConfig.Build);
		set
		{
			if (_autoChoiceSync > 0) return;
			Settings.AutoConfig.Build = value?.Value ?? default;
			OnPropertyChanged(nameof(SelectedChineseBuild));
			OnPropertyChanged(nameof(AutoConfigSelectionText));
		}
	}

	public Choice<ForceElement>? SelectedForce
	{
		get => ForceChoices.FirstOrDefault(b => b.Value == Settings.AutoConfig.Force);
		set
		{
			if (_autoChoiceSync > 0) return;
			Settings.AutoConfig.Force = value?.Value ?? default;
			OnPropertyChanged(nameof(SelectedForce));
			OnPropertyChanged(nameof(AutoConfigSelectionText));
		}
	}

	/// <summary>
	/// A non-zero primary equal to the current secondary clears the secondary. For example,
	/// secondary 5 and new primary 5 leave the secondary at 0. SelectedEuSecondaryMastery is then
	/// notified because it may have changed, and the primary weapon choices are rebuilt from the
	/// new primary.
	/// </summary>
	public Choice<uint>? SelectedEuPrimaryMastery
	{
		get => EuPrimaryMasteryChoices.FirstOrDefault(m => m.Value == Settings.AutoConfig.EuPrimaryMastery);
		set
		{
			if (_autoChoiceSync > 0) return;
			Settings.AutoConfig.EuPrimaryMastery = value?.Value ?? 0u;
			if (Settings.AutoConfig.EuSecondaryMastery == Settings.AutoConfig.EuPrimaryMastery && Settings.AutoConfig.EuPrimaryMastery != 0u)
				Settings.AutoConfig.EuSecondaryMastery = 0u;
			RebuildPrimaryWeaponChoices();
			OnPropertyChanged(nameof(SelectedEuPrimaryMastery));
			OnPropertyChanged(nameof(SelectedEuSecondaryMastery));
			OnPropertyChanged(nameof(AutoConfigSelectionText));
		}
	}

	public Choice<uint>? SelectedEuSecondaryMastery
	{
		get => EuSecondaryMasteryChoices.FirstOrDefault(m => m.Value == Settings.AutoConfig.EuSecondaryMastery);
		set
		{
			if (_autoChoiceSync > 0) return;
			var mastery = value?.Value ?? 0u;
			// The secondary may never equal a non-zero primary; choosing the same mastery stores
			// 0u instead.
			Settings.AutoConfig.EuSecondaryMastery = mastery != 0u && mastery == Settings.AutoConfig.EuPrimaryMastery ? 0u : mastery;
			OnPropertyChanged(nameof(SelectedEuSecondaryMastery));
			OnPropertyChanged(nameof(AutoConfigSelectionText));
		}
	}

	/// <summary>
	/// With no analysis both race flags are true, so both option sets show; a known Chinese or
	/// European race turns off the other set.
	/// </summary>
	public bool AutoConfigIsChinese => _autoAnalysis is not { } analysis || analysis.Race != SkillRace.European;

	public bool AutoConfigIsEuropean => _autoAnalysis is not { } analysis || analysis.Race != SkillRace.Chinese;

	/// <summary>
	/// These three flags are true only when their list holds at least two entries.
	/// </summary>
	public bool HasForceChoices => ForceChoices.Count > 1;

	public bool HasEuSecondaryChoices => EuSecondaryMasteryChoices.Count > 1;

	public bool HasEuMasteryChoices => EuPrimaryMasteryChoices.Count > 1;

	/// <summary>
	/// Each non-zero setting adds one part. Names fall back to numeric text when _refs or the name
	/// lookup is null. For example, only Build set to PureStr gives "Kayıtlı: tür: STR"; any other
	/// non-default build prints INT.
	/// </summary>
	public string AutoConfigSelectionText
	{
		get
		{
			var auto = Settings.AutoConfig;
			var parts = new List<string>();
			if (auto.WeaponMastery != 0u)
				parts.Add("Çin silahı: " + (_refs?.MasteryName(auto.WeaponMastery) ?? $"uzmanlık {auto.WeaponMastery}"));
			if (auto.Build != default)
				parts.Add("tür: " + (auto.Build == ChineseBuild.PureStr ? "STR" : "INT"));
			if (auto.Force != default)
				parts.Add("Güç öğesi: " + AutoConfigurator.ForceElementName(auto.Force));
			if (auto.EuPrimaryMastery != 0u)
				parts.Add("Avrupa birincil uzmanlık: " + (_refs?.MasteryName(auto.EuPrimaryMastery) ?? $"uzmanlık {auto.EuPrimaryMastery}"));
			if (auto.EuSecondaryMastery != 0u)
				parts.Add("ikincil: " + (_refs?.MasteryName(auto.EuSecondaryMastery) ?? $"uzmanlık {auto.EuSecondaryMastery}"));
			if (auto.PrimaryWeapon != 0)
			{
				var refs = _refs;
				parts.Add("Avrupa birincil silah: " + (refs != null ? AutoConfigurator.WeaponTypeName(refs, auto.PrimaryWeapon) : $"silah türü {auto.PrimaryWeapon}"));
			}
			if (auto.Applied is { Sections.Count: > 0 } applied)
				parts.Add($"son yapılandırma {applied.Utc.ToLocalTime():dd.MM HH:mm} ({applied.Sections.Count} bölüm)");
			return parts.Count != 0 ? "Kayıtlı: " + string.Join(" · ", parts) : "Kayıtlı seçim yok.";
		}
	}

	/// <summary>
	/// Prefers the analysed race and class, then the live character, then a no-data message.
	/// </summary>
	public string RaceText
	{
		get
		{
			if (_autoAnalysis is { } analysis)
				return "Irk: " + analysis.RaceText + " · " + analysis.ClassText;
			var character = World?.Character;
			if (character == null)
				return "Canlı karakter verisi yok (beceriler oyundayken okunur).";
			return $"Irk: {character.Race} · Lv{character.Level} · bilinen beceri {World!.Skills.Count}";
		}
	}

	/// <summary>
	/// Returns null when there is no character or no reference data, each with its own message; a
	/// null from FromSnapshot returns null without setting one.
	/// </summary>
	private async Task<(RefData, AutoConfigFacts)?> AutoConfigInputsAsync()
	{
		var world = World;
		if (world?.Character == null)
		{
			AutoConfigMessage = "Önce oyuna girin: beceriler canlı veriden okunur.";
			return null;
		}
		var refs = await RefsAsync();
		if (refs == null)
		{
			AutoConfigMessage = "Media.pk2 referans verisi yüklenemedi.";
			return null;
		}
		var facts = AutoConfigFacts.FromSnapshot(refs, world);
		if (facts == null) return null;
		return (refs, facts);
	}

	/// <summary>
	/// Raises every auto-config property together, for use after the settings or analysis change
	/// outside the individual setters.
	/// </summary>
	private void NotifyAutoConfigSelection()
	{
		OnPropertyChanged(nameof(SelectedWeapon));
		OnPropertyChanged(nameof(SelectedPrimaryWeapon));
		OnPropertyChanged(nameof(SelectedChineseBuild));
		OnPropertyChanged(nameof(SelectedForce));
		OnPropertyChanged(nameof(SelectedEuPrimaryMastery));
		OnPropertyChanged(nameof(SelectedEuSecondaryMastery));
		OnPropertyChanged(nameof(AutoConfigIsChinese));
		OnPropertyChanged(nameof(AutoConfigIsEuropean));
		OnPropertyChanged(nameof(HasForceChoices));
		OnPropertyChanged(nameof(HasEuSecondaryChoices));
		OnPropertyChanged(nameof(HasEuMasteryChoices));
		OnPropertyChanged(nameof(AutoConfigSelectionText));
		OnPropertyChanged(nameof(RaceText));
	}

	/// <summary>
	/// Does nothing once detached. It refreshes the settings rows on every show, but reruns the
	/// weapon analysis without awaiting it only when the world revision differs from the last
	/// analysed one.
	/// </summary>
	public void AutoConfigSectionShown()
	{
		if (_detached) return;
		RefreshAutoConfigSettingsRows();
		var world = World;
		if (world?.Character != null && world.Revision != _autoAnalysisRevision)
			_ = RefreshWeaponsCommand.ExecuteAsync(null);
	}
}
