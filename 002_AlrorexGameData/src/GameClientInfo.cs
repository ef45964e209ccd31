using System.Globalization;
using System.Text;

namespace Alrorex.GameData;

/// <summary>Bir bölüm (division) ve gateway adresleri.</summary>
public sealed record Division(string Name, IReadOnlyList<string> Hosts);

/// <summary>
/// Oyun istemcisinin bağlantı bilgisi: sürüm (SV.T), locale ve bölümler (DIVISIONINFO.TXT),
/// gateway portu (GATEPORT.TXT). Önbellek dosyasına JSON olarak yazılır.
/// </summary>
public sealed record GameClientInfo(
    int Version,
    byte Locale,
    IReadOnlyList<Division> Divisions,
    ushort GatePort,
    DateTime MediaPk2LastWriteUtc);

/// <summary>
/// Media.pk2 kökündeki istemci dosyalarını okur. SV.T sürümü düz metin sayı olarak taşır;
/// GATEPORT.TXT portu düz metin taşır; DIVISIONINFO.TXT ikilidir: bayt locale, bayt bölüm sayısı,
/// her bölüm için int32 uzunluk + ad + 0 baytı, bayt adres sayısı, her adres için int32 uzunluk +
/// adres + 0 baytı (tamsayılar little-endian, metin ASCII).
/// </summary>
public static class GameClientInfoReader
{
    public const string VersionFile = "SV.T";
    public const string DivisionFile = "DIVISIONINFO.TXT";
    public const string GatePortFile = "GATEPORT.TXT";

    public static GameClientInfo Read(string silkroadDirectory, string pk2Password)
    {
        var media = Path.Combine(silkroadDirectory, "Media.pk2");
        using var archive = Pk2Archive.Open(media, pk2Password);
        var version = ParseVersion(archive.ReadFile(VersionFile));
        var (locale, divisions) = ParseDivisions(archive.ReadFile(DivisionFile));
        var portText = Text(archive.ReadFile(GatePortFile));
        if (!ushort.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out var port))
            throw new InvalidDataException($"{GatePortFile} geçerli bir port taşımıyor: '{portText}'.");
        return new GameClientInfo(version, locale, divisions, port, File.GetLastWriteTimeUtc(media));
    }

    public static int ReadVersion(string silkroadDirectory, string pk2Password)
    {
        using var archive = Pk2Archive.Open(Path.Combine(silkroadDirectory, "Media.pk2"), pk2Password);
        return ParseVersion(archive.ReadFile(VersionFile));
    }

    private static int ParseVersion(byte[] data)
    {
        var text = Text(data);
        return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var version)
            ? version
            : throw new InvalidDataException($"{VersionFile} geçerli bir sürüm taşımıyor: '{text}'.");
    }

    private static (byte Locale, IReadOnlyList<Division> Divisions) ParseDivisions(byte[] data)
    {
        try
        {
            using var reader = new BinaryReader(new MemoryStream(data), Encoding.ASCII);
            var locale = reader.ReadByte();
            var divisions = new List<Division>();
            for (int d = reader.ReadByte(); d > 0; d--)
            {
                var name = String(reader);
                var hosts = new List<string>();
                for (int h = reader.ReadByte(); h > 0; h--)
                    hosts.Add(String(reader));
                divisions.Add(new Division(name, hosts));
            }
            return (locale, divisions);
        }
        catch (EndOfStreamException)
        {
            throw new InvalidDataException($"{DivisionFile} beklenenden kısa.");
        }

        // Uzunluk önekli metin, ardından bir 0 baytı.
        static string String(BinaryReader reader)
        {
            var length = reader.ReadInt32();
            if (length < 0 || length > reader.BaseStream.Length - reader.BaseStream.Position)
                throw new InvalidDataException($"{DivisionFile} içinde geçersiz metin uzunluğu ({length}).");
            var text = Encoding.ASCII.GetString(reader.ReadBytes(length));
            reader.ReadByte();
            return text;
        }
    }

    /// <summary>Baştaki/sondaki boşluk, satır sonu ve 0 baytları atılmış ASCII metin.</summary>
    private static string Text(byte[] data) => Encoding.ASCII.GetString(data).Trim('\0', ' ', '\t', '\r', '\n');
}
