using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Bot;

/// <summary>
/// Taxi defteri: partideki müşteriler, ödedikleri süre, uyarı ve atılma kayıtları. Worker ömrü boyunca tutulur
/// (bot yeniden başlayınca silinmez); satırları <see cref="TaxiCustomerView"/>.
/// </summary>
public sealed class TaxiLedger
{
    private const int MaxHistory = 20;
    private readonly object _gate = new();
    private readonly Dictionary<string, TaxiCustomerView> _rows = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<TaxiCustomerView> Views()
    {
        lock (_gate) return _rows.Values.OrderBy(r => r.AddedUtc).ToList();
    }

    public bool Contains(string name)
    {
        lock (_gate) return _rows.ContainsKey(name.Trim());
    }

    public TaxiCustomerView? Find(string name)
    {
        lock (_gate) return _rows.GetValueOrDefault(name.Trim());
    }

    public bool IsAutoBlacklisted(string name) => Find(name)?.AutoBlacklisted == true;

    public (bool Added, string Message) Add(string name, string reason, DateTime utc, TaxiSettings settings)
    {
        var key = name.Trim();
        lock (_gate)
        {
            if (key.Length == 0) return (false, "Taxi: ad boş; deftere eklenmedi.");
            if (_rows.ContainsKey(key)) return (false, $"Taxi: {key} zaten defterde.");
            _rows[key] = new TaxiCustomerView(key, utc, null, 0, 0, null, null, false, reason, [Line(utc, "eklendi: " + reason)]);
        }
        return (true, $"Taxi: {key} deftere eklendi ({reason}); saati {settings.CostPerHour:N0} altın.");
    }

    public void MarkWarned(string name, DateTime utc, string how) => Change(name, r => r with { WarnedUtc = utc }, utc, "uyarıldı: " + how);

    /// <summary>Atılma sayılır; <paramref name="blacklistAfter"/> doluysa o kadar atılan otomatik kara listeye girer.</summary>
    public (int Kicks, bool Blacklisted) MarkKicked(string name, DateTime utc, int? blacklistAfter)
    {
        var row = Change(name, r => r with
        {
            Kicks = r.Kicks + 1, LastKickUtc = utc, WarnedUtc = null,
            AutoBlacklisted = r.AutoBlacklisted || blacklistAfter is { } n && r.Kicks + 1 >= n,
        }, utc, "partiden atıldı");
        return row is null ? (0, false) : (row.Kicks, row.AutoBlacklisted);
    }

    /// <summary>Manager'dan elle düzenleme: ekle, sil, ödeme yaz (ödenen altın kadar süre uzar).</summary>
    public (bool Success, string Message) Edit(TaxiEditCommand command, TaxiSettings settings, DateTime utc)
    {
        var name = command.Name.Trim();
        switch (command.Kind)
        {
            case TaxiEditKind.Add:
                return Add(name, command.Note ?? "elle eklendi", utc, settings);
            case TaxiEditKind.Remove:
                lock (_gate) return _rows.Remove(name) ? (true, $"Taxi: {name} defterden silindi.") : (false, $"Taxi: {name} defterde yok.");
            case TaxiEditKind.Pay:
                int minutes = settings.MinutesFor(command.Amount);
                if (minutes <= 0) return (false, $"Taxi: {command.Amount:N0} altın süre almıyor (saati {settings.CostPerHour:N0}).");
                var row = Change(name, r => r with
                {
                    PaidGold = r.PaidGold + command.Amount, WarnedUtc = null,
                    PaidUntilUtc = (r.PaidUntilUtc is { } until && until > utc ? until : utc).AddMinutes(minutes),
                }, utc, $"ödedi: {command.Amount:N0} altın ({minutes} dk)");
                return row is null ? (false, $"Taxi: {name} defterde yok.") : (true, $"Taxi: {name} {minutes} dk ödedi; kalan {TaxiCustomerView.Duration(row.RemainingSeconds(utc))}.");
            default:
                return (false, $"Taxi: bilinmeyen düzenleme ({command.Kind}).");
        }
    }

    private TaxiCustomerView? Change(string name, Func<TaxiCustomerView, TaxiCustomerView> change, DateTime utc, string what)
    {
        lock (_gate)
        {
            if (!_rows.TryGetValue(name.Trim(), out var row)) return null;
            row = change(row);
            return _rows[row.Name] = row with { History = [.. row.History.TakeLast(MaxHistory - 1), Line(utc, what)] };
        }
    }

    private static string Line(DateTime utc, string what) => $"{utc.ToLocalTime():dd.MM HH:mm} {what}";
}
