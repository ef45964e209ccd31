using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Alrorex.Shared;
using Alrorex.Shared.Game;

namespace TallaRa.Data;

/// <summary>
/// Karakterin özetinin profil başına tek kayıt dosyası.
///
/// Kayıt atomik yazılır (geçici dosya → asıl dosya). Okunamayan dosya silinmez; yok sayılır ya da
/// **.bozuk** uzantılı yan dosyaya alınır.
/// </summary>
public sealed record CharacterSummaryRecord
{
	/// <summary>
	/// A file without a Version field reads as 1.
	/// </summary>
	public int Version { get; init; } = 1;
	public Guid ProfileId { get; init; }
	public CharacterSummary Summary { get; init; } = new();
	public int Disconnects { get; init; }
	public DateTime? LastDisconnectUtc { get; init; }
	public DateTime SeenUtc { get; init; }
}

public sealed record CharacterSummaryLoad(CharacterSummaryRecord? Record, string? Problem);

public sealed class CharacterSummaryStore
{
	public const int FormatVersion = 1;

	private static readonly JsonSerializerOptions Json = new()
	{
		WriteIndented = true,
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
	};

	public CharacterSummaryStore(string? folder = null)
	{
		Folder = folder ?? DefaultFolder;
	}

	public static string DefaultFolder => Path.Combine(AppPaths.Manager, "karakter-ozeti");

	public string Folder { get; }

	public string PathFor(Guid profileId) => Path.Combine(Folder, $"ozet-{profileId:N}.json");

	/// <summary>
	/// Profil kimliği boşsa ya da dosya yoksa kayıt da sorun da dönmez. Dosya okunamıyor ya da tutarsızsa kayıt yok sayılır
	/// ve nedeni **Problem** olarak döner; dosya silinmez.
	/// </summary>
	public CharacterSummaryLoad Load(Guid profileId)
	{
		if (profileId == Guid.Empty) return new(null, null);
		var path = PathFor(profileId);
		if (!File.Exists(path)) return new(null, null);
		try
		{
			var record = JsonSerializer.Deserialize<CharacterSummaryRecord>(File.ReadAllText(path, Encoding.UTF8), Json);
			if (record is null) return new(null, "kayıtlı özet dosyası boş; yok sayıldı");
			if (record.Version != FormatVersion) return new(null, $"kayıtlı özet dosyasının sürümü {record.Version} tanınmıyor; yok sayıldı");
			// This rejects a file that was copied or renamed from another profile.
			if (record.ProfileId != profileId) return new(null, "kayıtlı özet dosyası başka bir profile ait (kimlik uyuşmuyor); yok sayıldı");
			// An explicit null in the JSON overrides the initializer, so Summary can still be
			// null.
			if (record.Summary is null) return new(null, "kayıtlı özet dosyasında özet yok; yok sayıldı");
			return new(record, null);
		}
		catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
		{
			return new(null, "kayıtlı özet dosyası okunamadı (" + ex.GetType().Name + "); yok sayıldı, dosya silinmedi");
		}
	}

	/// <summary>Atomik: geçici dosyaya yaz, varsa eskisinin yerine al. Yarım kalan yazı kayıtlı dosyanın üstüne gelmez.</summary>
	public void Save(CharacterSummaryRecord record)
	{
		if (record.ProfileId == Guid.Empty) throw new ArgumentException("Profil kimliği boş özet kaydedilmez.", nameof(record));
		Directory.CreateDirectory(Folder);
		var path = PathFor(record.ProfileId);
		// A unique temp name in the same folder keeps concurrent saves apart and lets the move be
		// a rename.
		var temp = $"{path}.{Guid.NewGuid():N}.tmp";
		// This writes UTF-8 without a byte order mark.
		File.WriteAllText(temp, JsonSerializer.Serialize(record, Json), new UTF8Encoding(false));
		File.Move(temp, path, overwrite: true);
	}

	/// <summary>Okunamayan dosyayı silmez, yan dosyaya alır: veri yok olmaz.</summary>
	public void SetAside(Guid profileId)
	{
		var path = PathFor(profileId);
		// Only the latest unreadable copy is kept; an earlier .bozuk file is replaced.
		if (File.Exists(path)) File.Move(path, path + ".bozuk", overwrite: true);
	}
}
