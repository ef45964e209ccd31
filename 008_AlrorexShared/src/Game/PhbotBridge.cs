namespace Alrorex.Shared.Game;

/// <summary>
/// Çalışan bir phBot süreci: süreç kimliği, yerel başlangıç zamanı ve exe yolu.
/// </summary>
public sealed record PhbotProcess(int Pid, DateTime StartLocal, string ExePath);

/// <summary>
/// phBot köprüsünün durum raporu: yüklenip yüklenmediği ve rapor satırları.
/// </summary>
public sealed record PhbotBridgeReport(bool Loaded, IReadOnlyList<string> Lines)
{
    /// <summary>
    /// An empty Lines list gives an empty string.
    /// </summary>
    public string Text => string.Join(Environment.NewLine, Lines);
}
