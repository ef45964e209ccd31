using System.IO;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace TallaRa.Services;

/// <summary>
/// Tek çıkan bir ses olayı: çalınacak tür + görünen neden. Unique için ad da taşır, çünkü her eşya
/// kendi sesine sahip olabilir.
/// </summary>
public sealed record SoundHit(SoundEvent Event, string Detail, string? Name = null);

/// <summary>
/// Ardışık dünya görüntülerini karşılaştırıp ses olaylarını üretir: bildirimlerden gelen türler (Fısıltı, Ölüm, Nadir eşya,
/// Unique, Dönüş, Oyuncu saldırısı), yeni görünen GM / Avcı / Hırsız oyuncular, Titan ve Unique canavarlar ve ölen petler.
/// </summary>
public sealed class SoundMonitor
{
	private WorldSnapshot? _previous;
	private DateTime _lastNotificationUtc = DateTime.MinValue;

	public IReadOnlyList<SoundHit> Observe(WorldSnapshot current, Func<NotificationView, bool>? hidden = null)
	{
		var hits = new List<SoundHit>();
		// The first snapshot, and any snapshot without a character, only sets a baseline and plays
		// nothing. A snapshot without a character clears the baseline, so the next one with a
		// character starts fresh. The notification watermark is set so that existing notifications
		// are never replayed.
		if (_previous is null || current.Character is null)
		{
			_previous = current.Character is not null ? current : null;
			_lastNotificationUtc = current.Notifications is [.., { } last] ? last.Utc : DateTime.MinValue;
			return hits;
		}

		// Hidden notifications are skipped here, but they still advance the watermark below, so
		// they never sound later.
		foreach (var n in current.Notifications.Where(n => n.Utc > _lastNotificationUtc && hidden?.Invoke(n) != true))
		{
			SoundEvent? ev = n.Kind switch
			{
				"Ölüm" => SoundEvent.Death,
				"Fısıltı" => SoundEvent.Whisper,
				"Nadir eşya" => SoundEvent.RareItem,
				"Unique" => SoundEvent.Unique,
				"Dönüş" => SoundEvent.ReturnScroll,
				"Oyuncu saldırısı" => SoundEvent.PlayerAttack,
				_ => null
			};
			if (ev is { } e) hits.Add(new SoundHit(e, n.Text, e == SoundEvent.Unique ? n.Text : null));
		}
		// Max is used rather than the last item, so the order of the list does not matter. If
		// there are no notifications, the watermark is kept.
		if (current.Notifications.Count > 0) _lastNotificationUtc = current.Notifications.Max(n => n.Utc);

		// An entity counts as new only if its UniqueId was absent from the previous snapshot.
		// Entities that are already dead are ignored.
		var seen = _previous.Entities.Select(e => e.UniqueId).ToHashSet();
		foreach (var e in current.Entities.Where(e => !seen.Contains(e.UniqueId) && !e.Dead))
		{
			if (e.Kind == "Player")
			{
				if (e.Gm) hits.Add(new SoundHit(SoundEvent.Gm, "GM: " + e.Name, e.Name));
				if (e.Job == "Avcı") hits.Add(new SoundHit(SoundEvent.Avci, "Avcı: " + e.Name, e.Name));
				if (e.Job == "Hırsız") hits.Add(new SoundHit(SoundEvent.Hirsiz, "Hırsız: " + e.Name, e.Name));
			}
			else if (e.Kind == "Monster")
			{
				if (e.Rarity is "Titan" or "Titan parti") hits.Add(new SoundHit(SoundEvent.Titan, "Titan: " + e.Name, e.Name));
				if (e.Rarity is "Unique" or "Unique parti") hits.Add(new SoundHit(SoundEvent.UniquePass, "Unique: " + e.Name, e.Name));
			}
		}

		// Pet ölümü: önceki görüntüde canlı olan ve şimdi ölü olan
		foreach (var pet in current.Pets.Where(p => p.Dead && p.T4 is 1 or 2))
			if (_previous.Pets.Any(q => q.UniqueId == pet.UniqueId && !q.Dead))
				hits.Add(new SoundHit(SoundEvent.PetDeath, pet.Kind + " öldü: " + pet.Name, pet.Name));

		_previous = current;
		return hits;
	}

	/// <summary>Bir olay için kullanıcının belirlediği ses: unique olaylarında önce ada göre eşleşen özel ses, yoksa genel ses.</summary>
	public static string? ChooseSound(SoundSettings settings, SoundHit hit)
	{
		var rule = settings.Rule(hit.Event);
		if (!rule.Enabled) return null;
		if (hit.Event is SoundEvent.Unique or SoundEvent.UniquePass && hit.Name is { Length: > 0 } name)
		{
			// The first entry whose name is a case-insensitive substring of the hit's name wins,
			// so the order of Uniques matters. Entries with an empty name or path never match.
			var custom = settings.Uniques.FirstOrDefault(u => u.Name.Length > 0 && name.Contains(u.Name, StringComparison.CurrentCultureIgnoreCase) && u.Path.Length > 0);
			if (custom is not null) return custom.Path;
		}
		return rule.Path;
	}

	private readonly Dictionary<SoundEvent, DateTime> _lastPlayed = [];

	/// <summary>Sesi çalar (aynı türü en çok 3 sn'de bir) ve panoya yazılacak durum metnini döndürür.</summary>
	public string? Play(SoundSettings settings, SoundHit hit)
	{
		var path = ChooseSound(settings, hit);
		if (path is null) return null;
		var now = DateTime.UtcNow;
		// The 3-second throttle is per event type. It is checked only after a sound was chosen, so
		// disabled rules never reset the timer.
		if (_lastPlayed.TryGetValue(hit.Event, out var last) && now - last < TimeSpan.FromSeconds(3)) return null;
		// The time is recorded before playback, so a failed play also suppresses that type for 3
		// seconds.
		_lastPlayed[hit.Event] = now;
		try
		{
			if (path.Length > 0 && File.Exists(path))
			{
				using var player = new System.Media.SoundPlayer(path);
				player.Play();
				return $"Ses ({hit.Event}): {Path.GetFileName(path)} — {hit.Detail}";
			}
		}
		catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
		{
			// Seçili dosya gitmiş ya da okunamıyorsa en azından bip çal
			// ve dosyanın neden çalmadığını durum metnine yaz.
			System.Media.SystemSounds.Exclamation.Play();
			return $"Ses dosyası çalınamadı ({ex.Message}); uyarı sesi çalındı — {hit.Detail}";
		}
		// An empty path or a missing file falls through to the system alert sound.
		System.Media.SystemSounds.Exclamation.Play();
		return $"Ses ({hit.Event}): Windows uyarı sesi — {hit.Detail}";
	}
}
