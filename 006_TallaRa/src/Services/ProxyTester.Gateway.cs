using System.IO;
using Alrorex.GameData;

namespace TallaRa.Services;

// 002'nin istemci bilgisi okuyucusuna dayanan parça; o derlenince ProxyTester.cs'e katılır.
public sealed partial class ProxyTester
{
    /// <summary>
    /// Hesabın gateway adreslerini ve portunu oyun klasöründeki Media.pk2'den okur. Oturumun
    /// kendisi gibi: aralık dışı bölüm sırası ilk bölüme düşer.
    /// </summary>
    public static GatewayTarget ReadGateway(string silkroadDirectory, int divisionIndex)
    {
        var info = GameClientInfoReader.Read(silkroadDirectory, "169841");
        var division = info.Divisions.ElementAtOrDefault(divisionIndex) ?? info.Divisions.FirstOrDefault()
            ?? throw new InvalidDataException("Media.pk2'de gateway bölümü yok (DIVISIONINFO.TXT boş).");
        return new GatewayTarget(division.Hosts, info.GatePort,
            $"{Path.Combine(silkroadDirectory, "Media.pk2")} — bölüm {division.Name}, port {info.GatePort}");
    }
}
