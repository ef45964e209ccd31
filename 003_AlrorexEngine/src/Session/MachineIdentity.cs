using System.Net;
using System.Net.NetworkInformation;

namespace Alrorex.Engine.Session;

/// <summary>Yerel makinenin MAC adresi.</summary>
public static class MachineIdentity
{
    /// <summary>
    /// Çalışır (OperationalStatus.Up) durumdaki, geri döngü ve tünel olmayan, altı baytlık ve tamamı
    /// sıfır olmayan bir MAC adresine sahip adaptörlerden birinin MAC adresini döner. Varsayılan ağ
    /// geçidi (gateway) tanımlı olan adaptörler öncelikli olarak seçilir.
    /// </summary>
    public static (byte[] Mac, string Source) GetPrimaryMac()
    {
        // Any NetworkInformationException from the enumeration falls through to the six-zero-byte
        // result below, so callers always get a six-byte value.
        try
        {
            var candidates = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                         && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                         && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .Select(n => new
                {
                    Interface = n,
                    Mac = n.GetPhysicalAddress().GetAddressBytes(),
                    HasGateway = n.GetIPProperties().GatewayAddresses
                        .Any(g => !g.Address.Equals(IPAddress.Any)),
                })
                .Where(x => x.Mac.Length == 6 && x.Mac.Any(b => b != 0))
                .OrderByDescending(x => x.HasGateway)
                .ToList();
            // The sort is stable, so among adapters with the same gateway status the first one
            // enumerated is chosen.
            if (candidates.Count > 0)
                return (candidates[0].Mac, $"ağ bağdaştırıcısı: {candidates[0].Interface.Description}");
        }
        catch (NetworkInformationException) { }
        return ([0, 0, 0, 0, 0, 0], "uygun ağ bağdaştırıcısı bulunamadı; sıfır MAC kullanılıyor");
    }
}
