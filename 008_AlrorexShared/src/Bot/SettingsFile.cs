using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Alrorex.Shared.Game;

namespace Alrorex.Shared.Bot;

/// <summary>Stall (player shop) settings for one character. Off by default.</summary>
public sealed record StallSettings
{
	public const int MaxRules = 50;

	public string Title { get; set; } = string.Empty;
	public List<StallRule> Items { get; set; } = [];
	public bool AutoEnabled { get; set; }
	public bool ReopenWhenClosed { get; set; } = true;
	public int ReopenDelaySeconds { get; set; } = 60; // before opening the shop again
						  // Stall QoLs: honour a manual close (the shopkeeper chose to seal for the day), ping when a
						  // sale lands, and own up when every item sold so nobody waits on an empty shop.
	public bool RespectManualClose { get; set; } = true;
	public bool NotifyOnSale { get; set; } = true;
	public bool NotifyWhenSoldOut { get; set; } = true;
	public int ReopenMaxTimes { get; set; } = 5; // auto-reopen attempts per auto-close episode (0 = unlimited)

	/// <summary>Why a rule cannot be listed, or null when it can. A unit price may be at most
	/// 1,000,000,000 gold (SilkroadDoc limit).</summary>
	public static string? RuleProblem(StallRule rule)
	{
		// Checks run in order and return the first problem, so each rule reports at most one
		// issue.
		if (rule.ItemId == 0)
			return "eşya seçilmedi";
		if (rule.Amount < 1)
			return "adet en az 1 olmalı";
		if (rule.Price < 1)
			return "birim fiyat en az 1 altın olmalı (varsayılan fiyat yok)";
		if (rule.Price > StallMath.MaxSlotPrice)
			return $"birim fiyat {StallMath.Gold(rule.Price)}; bir yer en çok {StallMath.Gold(StallMath.MaxSlotPrice)} altın olabilir (SilkroadDoc sınırı)";
		return null;
	}

	/// <summary>
	/// Errors are appended to the list and checking never stops early, so one call reports every
	/// problem found.
	/// </summary>
	public void Validate(List<string> errors)
	{
		if (Title.Length > 0)
		{
			var titleError = StallMath.TitleProblem(Title);
			if (titleError is not null)
				errors.Add("Tezgâh: " + titleError + ".");
		}
		// Trim makes a whitespace-only title count as empty for automatic opening.
		if (AutoEnabled && Title.Trim().Length == 0)
			errors.Add("Tezgâh › Otomatik: tezgâh başlığı boş (otomatik tezgâh başlıksız açılmaz).");
		if (Items.Count > MaxRules)
			errors.Add($"Tezgâh: satış listesinde en çok {MaxRules} eşya olabilir.");
		// A rule with ItemId 0 is reported here as unselected and is left out of the duplicate
		// check below, so it gets only one message.
		foreach (var rule in Items)
			if (RuleProblem(rule) is { } ruleIssue)
				errors.Add($"Tezgâh: {(rule.Name.Length > 0 ? rule.Name : $"eşya {rule.ItemId}")} — {ruleIssue}.");
		// Each item may be listed only once.
		foreach (var duplicate in Items.Where(r => r.ItemId != 0).GroupBy(r => r.ItemId).Where(g => g.Count() > 1))
			errors.Add($"Tezgâh: {duplicate.First().Name} listede {duplicate.Count()} kez var (her eşya bir kez).");
		if (ReopenDelaySeconds is < 5 or > 3600)
			errors.Add("Tezgâh › Otomatik: yeniden açma gecikmesi 5–3600 sn olmalı.");
		if (ReopenMaxTimes is < 0 or > 1000)
			errors.Add("Tezgâh › Otomatik: yeniden açma sınırı 0–1000 olmalı (0 = sınırsız).");
	}
}

/// <summary>Taxi service: party time is sold for gold paid by exchange, and members are kicked when their
/// time runs out. Off by default.</summary>
public sealed record TaxiSettings
{
	public const long MaxCostPerHour = 1_000_000_000_000L;
	public const int MaxMessageBytes = 200;

	/// <summary>
	/// Under tr-TR the N0 format groups digits with periods, so 1000000 is written "1.000.000".
	/// </summary>
	private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

	public bool Enabled { get; set; }
	/// <summary>Priced per hour.</summary>
	public long CostPerHour { get; set; } = 1_000_000;
	public bool KickWhenTimeUp { get; set; } = true;
	/// <summary>Let players who join the party on their own keep their time (off = only the booked member is timed).</summary>
	public bool AddJoiners { get; set; }
	/// <summary>Ban players who keep missing their payment (kicked that many times). Off = kick and forget.</summary>
	public bool BlacklistAfterKicks { get; set; }
	public int BlacklistKicks { get; set; } = 1;
	public List<string> Blacklist { get; set; } = [];
	public string ExchangeMessage { get; set; } = "Taxi için benimle takas yapıp %0 altın ödeyin.";
	public string KickMessage { get; set; } = "Ödemek için %0 dakikanız var; sonra partiden çıkarılacaksınız.";
	public int DelayMinutes { get; set; } = 5;
	public bool SendMessages { get; set; }
	public bool Advertise { get; set; }
	/// <summary>Advert text; %0 is replaced by the hourly rate.</summary>
	public string AdTitle { get; set; } = "Taxi: saati %0 altın";

	/// <summary>
	/// Derived values are left out of the saved JSON.
	/// </summary>
	[JsonIgnore]
	public bool AnyEnabled => Enabled;
	public bool IsBlacklisted(string name) => PartySettings.Matches(Blacklist, name);

	[JsonIgnore]
	public string ExchangeText => Fill(ExchangeMessage, CostPerHour.ToString("N0", Tr));
	[JsonIgnore]
	public string KickText => Fill(KickMessage, DelayMinutes.ToString(Tr));
	[JsonIgnore]
	public string AdText => Fill(AdTitle, CostPerHour.ToString("N0", Tr));

	/// <summary>The owner's %0, filled in and tidied (a trailing placeholder would otherwise leave a
	/// trailing space).</summary>
	public static string Fill(string? template, string value)
		=> (template ?? string.Empty).Replace("%0", value, StringComparison.Ordinal).Trim();

	/// <summary>Whole minutes a given gold payment buys.</summary>
	public int MinutesFor(long gold) => CostPerHour > 0 && gold > 0
		? (int)Math.Min(int.MaxValue, gold * 60m / CostPerHour) : 0;

	internal void Validate(List<string> errors)
	{
		if (CostPerHour is < 1 or > MaxCostPerHour)
			errors.Add("Taxi: saatlik ücret 1 – 1.000.000.000.000 altın olmalı.");
		if (DelayMinutes is < 1 or > 120)
			errors.Add("Taxi: atma gecikmesi 1–120 dk olmalı.");
		// BlacklistKicks is range-checked only while BlacklistAfterKicks is on; otherwise any
		// value passes.
		if (BlacklistAfterKicks && (BlacklistKicks is < 1 or > 100))
			errors.Add("Taxi: kara liste için atılma sayısı 1–100 olmalı.");
		foreach (var entry in Blacklist)
			if (PartySettings.EntryError(entry) is { } entryError)
				errors.Add("Taxi kara listesi: " + entryError);
		// The filled-in texts are checked, not the templates, so the formatted rate or delay
		// counts toward the limits. With the defaults, %0 becomes "1.000.000" or "5".
		foreach (var (text, label) in new[] { (ExchangeText, "ödeme iletisi"), (KickText, "atma iletisi") })
		{
			// The limit is in UTF-8 bytes, and Turkish letters such as ş, ğ and ı take two bytes
			// each, so 200 bytes can hold fewer than 200 characters.
			if (Encoding.UTF8.GetByteCount(text) > MaxMessageBytes)
				errors.Add($"Taxi: {label} {MaxMessageBytes} bayttan uzun.");
			if (SendMessages && text.Length == 0)
				errors.Add("Taxi: fısıltı açık ama " + label + " boş.");
		}
		// The advert limit counts characters, not bytes. The default fills to "Taxi: saati
		// 1.000.000 altın", which is 27 characters.
		if (Advertise && (AdText.Length is 0 or > 60))
			errors.Add("Taxi: ilan başlığı 1–60 karakter olmalı (ücret yazıldıktan sonra).");
	}
}
