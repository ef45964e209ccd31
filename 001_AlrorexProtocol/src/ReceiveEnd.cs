namespace Alrorex.Protocol;

/// <summary>Alma döngüsünün nasıl sonlandığı; sıfır değer döngünün hâlâ çalıştığını gösterir.</summary>
public enum ReceiveEnd
{
    Running = 0,
    /// <summary>Uzak taraf bağlantıyı kapattı.</summary>
    RemoteClosed,
    /// <summary>Bağlantı bu taraftan kapatıldı (iptal ya da dispose).</summary>
    LocalClosed,
    /// <summary>Döngü bir hatayla sona erdi.</summary>
    Faulted,
}
