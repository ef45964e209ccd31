using System.Collections.ObjectModel;
using Alrorex.Shared;
using Alrorex.Shared.Bot;

namespace TallaRa.ViewModels;

/// <summary><see cref="LogPresenter.Add"/> sonucu: satır gösterilmedi, yeni satır eklendi ya da son satır tekrar olarak güncellendi.</summary>
public enum LogAddResult { NotVisible, Added, Repeated }

/// <summary>
/// Bot penceresinin oturum günlüğü görünümü. Özet görünümde yalnız özet satırları, uyarı/hatalar ve Manager/Agent
/// notları gösterilir; kullanıcının açtığı süzgeçler (<see cref="LogFilterSettings"/>) yalnız özet görünümü süzer
/// (süzülen kategorinin ret/hata satırları <see cref="LogFilterSettings.HideFailures"/> açıksa gizlenir),
/// ayrıntılı görünüm her satırı gösterir. Art arda aynı ileti tek satırda sayılır; görünüm en çok
/// <c>maxLines</c> satır tutar, fazlası baştan düşer.
/// </summary>
public sealed class LogPresenter
{
    /// <summary>Süzgeç kategorilerinin özet satırlarındaki başlangıçları (NotificationCatalog.LogFilters'taki satır listesi).</summary>
    private static readonly (LogFilterCategory Category, string[] Markers)[] Rules =
    [
        (LogFilterCategory.Walk, ["Yürüyüş başladı", "Yürüyüş durduruldu", "Yürüyüş: ", "Yürüyüş isteği çalışan bota iletildi", "rotasıyla", "rotası bitti", "Eylem yürü: "]),
        (LogFilterCategory.SkillUp, ["Uzmanlık ", "Beceri öğrenildi", "Beceri yükseltildi", "Otomatik uzmanlık: ", "Eylem uzmanlık yükselt", "Eylem beceri öğren"]),
        (LogFilterCategory.ReturnReason, ["Dönüş kuralı tetiklendi: ", "Dönüş: ", "dönüş parşömeniyle şehre dönülüyor"]),
        (LogFilterCategory.Technical, ["Sunucuya bağlanıyor", "Bağlandı", "Giriş gönderiliyor", "Giriş kabul edildi", "İkincil şifre", "Gateway", "Kimlik doğrulandı",
            "Karakter listesi", "Karakter seçiliyor", "Karakter verisi", "Sunucu kapasitesi", "Işınlanma/yükleme başladı", "Bot döngüsü başladı: "]),
    ];

    private readonly ObservableCollection<LogLine> _rows;
    private readonly bool _details;
    private readonly int _maxLines;

    public LogPresenter(ObservableCollection<LogLine> rows, bool details, int maxLines, LogFilterSettings? filters)
    {
        _rows = rows;
        _details = details;
        _maxLines = Math.Max(1, maxLines);
        // Süzgeçlerin bir kopyası tutulur: ayar yerinde değiştirilince fark görülsün.
        Filters = filters is null ? null : filters with { };
    }

    /// <summary>Bu görünümün kurulduğu süzgeçler.</summary>
    public LogFilterSettings? Filters { get; }
    public LogPresenterStats Stats { get; } = new();
    public long RowsAdded { get; private set; }
    public long RowsDropped { get; private set; }

    /// <summary>Worker (aşamalı oturum satırı), Agent (aşamasız) ya da Manager'ın kendi notu.</summary>
    public static LogOrigin OriginOf(LogEntry entry) =>
        entry.Computer == "Manager" ? LogOrigin.Manager
        : entry.Stage is null ? LogOrigin.Agent
        : LogOrigin.Worker;

    /// <summary>Görünümü verilen kayıtlardan baştan kurar.</summary>
    public void Rebuild(IEnumerable<LogEntry> entries)
    {
        _rows.Clear();
        foreach (var entry in entries) Add(entry);
    }

    public LogAddResult Add(LogEntry entry)
    {
        Stats.Entries++;
        if (!Visible(entry))
        {
            Stats.Hidden++;
            return LogAddResult.NotVisible;
        }

        if (_rows.Count > 0 && _rows[^1] is { } last && last.Entry.Message == entry.Message
            && last.Entry.Level == entry.Level && last.Entry.Profile == entry.Profile)
        {
            Stats.Repeats++;
            _rows[^1] = last with { Repeat = last.Repeat + 1, LastUtc = entry.TimestampUtc };
            return LogAddResult.Repeated;
        }

        _rows.Add(new LogLine(entry));
        Stats.Rows++;
        RowsAdded++;
        while (_rows.Count > _maxLines)
        {
            _rows.RemoveAt(0);
            Stats.Dropped++;
            RowsDropped++;
        }
        return LogAddResult.Added;
    }

    private bool Visible(LogEntry entry)
    {
        if (_details) return true;
        var failure = entry.Level >= LogLevel.Warning;
        if (!entry.Summary && !failure && OriginOf(entry) == LogOrigin.Worker) return false;
        if (Filters is null) return true;
        foreach (var (category, markers) in Rules)
        {
            if (!Filters.Hides(category) || !markers.Any(m => entry.Message.Contains(m, StringComparison.Ordinal))) continue;
            // Süzülen kategorinin ret/hata satırları "Ret/hata satırlarını da gizle" açık değilse kalır.
            if (failure && !Filters.HideFailures)
            {
                Stats.KeptFailures++;
                return true;
            }
            Stats.Filtered++;
            Stats.Rule(category.ToString());
            return false;
        }
        return true;
    }
}
