using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Alrorex.Protocol;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

/// <summary>Geliştirici paket günlüğü halkası. Alınan ve gönderilen her paket bir kayıt olur; yük baytları
/// kopyalanır (gönderenin tamponu sonradan yeniden kullanılabilir).
///
/// Kayıt kuralları:
/// • Hassas opcode'lar (<see cref="PacketNames.Sensitive"/>) yük olmadan, yalnız uzunluklarıyla kaydedilir.
/// • Yük en çok <see cref="MaxPayload"/> bayt tutulur; fazlası kesilir ve kayıt kesik olarak işaretlenir.
/// • Kayıt sayısı ve toplam yük baytı sınırlıdır; aşılınca en eski kayıtlar atılır.
/// </summary>
public sealed class PacketTap
{
    public const int MaxRecords = 20000;
    /// <summary>Halkadaki toplam yük baytı sınırı; aşılınca en eski kayıtlar atılır (en yeni kayıt her zaman kalır).
    /// </summary>
    public const int MaxBytes = 16 * 1024 * 1024;
    /// <summary>Bir kaydın en fazla yakaladığı payload baytı.</summary>
    public const int MaxPayload = 64 * 1024;

    private readonly Entry[] _ring;
    private readonly int _maxBytes;
    private int _head, _count;
    private long _bytes, _seq, _dropped;
    private readonly object _gate = new();

    /// <summary>Örnek kimliği — her örnekte yenidir.</summary>
    public Guid Id { get; } = Guid.NewGuid();

    public PacketTap(int capacity = MaxRecords, int maxBytes = MaxBytes)
    {
        // Capacity is floored at 16 records and the byte limit at 1024.
        _ring = new Entry[Math.Max(16, capacity)];
        _maxBytes = Math.Max(1024, maxBytes);
    }

    /// <summary>Son verilen sıra numarası (hiç kayıt yoksa 0).</summary>
    public long LastSeq { get { lock (_gate) return _seq; } }

    /// <summary>Kapasite ya da bayt sınırı yüzünden atılan kayıt sayısı.</summary>
    public long Dropped { get { lock (_gate) return _dropped; } }

    /// <summary>Bir paketi halkaya kaydeder.</summary>
    public void Record(Packet p, bool fromServer)
    {
        bool redacted = PacketNames.Sensitive.Contains(p.Opcode);
        int length; byte[]? data = null;
        // Redacted packets keep their length but no data. Otherwise at most MaxPayload bytes are
        // kept.
        if (p.Locked) { length = p.Length; if (!redacted) data = p.PayloadSpan[..Math.Min(length, MaxPayload)].ToArray(); }
        else { var full = p.GetBytes(); length = full.Length; if (!redacted) data = full.Length > MaxPayload ? full[..MaxPayload] : full; }
        // A record is truncated only when data was captured and is shorter than the packet, so
        // redacted records never count as truncated.
        Add(new Entry(0, DateTime.UtcNow, fromServer, p.Opcode, p.Encrypted, p.Massive, length, data, redacted, data is not null && data.Length < length, null));
    }

    /// <summary>Halkaya paket olmayan bir metin notu ekler.</summary>
    public void Note(string text) => Add(new Entry(0, DateTime.UtcNow, false, 0, false, false, 0, null, false, false, text));

    private void Add(Entry e)
    {
        lock (_gate)
        {
            // The sequence number is assigned under the lock, so it rises by one with no gaps and
            // starts at 1. After relies on this.
            e = e with { Seq = ++_seq };
            // When the ring is full, the oldest record is evicted first so the write slot is free.
            if (_count == _ring.Length) DropOldest();
            _ring[(_head + _count) % _ring.Length] = e;
            _count++;
            // Bytes are trimmed after insertion, but the count > 1 check keeps the newest record
            // even if it alone exceeds the limit.
            _bytes += e.Data?.Length ?? 0;
            while (_bytes > _maxBytes && _count > 1) DropOldest();
        }
    }

    private void DropOldest()
    {
        var old = _ring[_head];
        _bytes -= old.Data?.Length ?? 0;
        // Clearing the slot releases the evicted payload array.
        _ring[_head] = default;
        _head = (_head + 1) % _ring.Length;
        _count--;
        _dropped++;
    }

    /// <summary><paramref name="afterSeq"/>'den sonraki en fazla <paramref name="max"/> kayıt (sırayla); halkadan atılmış
    /// olanlar atlanır. <paramref name="max"/> ≤ 0 ise hiç kayıt dönmez.</summary>
    public IReadOnlyList<PacketRecord> After(long afterSeq, int max)
    {
        lock (_gate)
        {
            if (_count == 0) return Array.Empty<PacketRecord>();
            long firstSeq = _ring[_head].Seq;          // halkadaki en eski sıra (≥ 1, seq ilk = 1)
            // Sequence numbers in the ring are contiguous. With firstSeq 100 and afterSeq 104,
            // skip is 5; if afterSeq is below 100, reading starts at the oldest record.
            int skip = afterSeq < firstSeq ? 0 : (int)Math.Min(_count, afterSeq - firstSeq + 1);
            // If max ≤ 0 or nothing is newer, take ≤ 0 and the loop does not run. Math.Max keeps
            // the list capacity non-negative.
            int take = Math.Min(max, _count - skip);
            var result = new List<PacketRecord>(Math.Max(0, take));
            for (int i = 0; i < take; i++) result.Add(ToRecord(_ring[(_head + skip + i) % _ring.Length]));
            return result;
        }
    }

    /// <summary>Son <paramref name="count"/> kayıt (sırayla), eskiden yeniye — küçük görüntüleme.</summary>
    public IReadOnlyList<PacketRecord> Last(int count)
    {
        lock (_gate)
        {
            // A negative count is treated as 0.
            int take = Math.Min(Math.Max(0, count), _count);
            var result = new List<PacketRecord>(take);
            for (int i = _count - take; i < _count; i++) result.Add(ToRecord(_ring[(_head + i) % _ring.Length]));
            return result;
        }
    }

    private static PacketRecord ToRecord(Entry e) => new(
        e.Seq, e.Utc, e.FromServer, e.Opcode, e.Encrypted, e.Massive, e.Length,
        e.Data is null ? (e.Redacted || e.Note is not null ? null : string.Empty) : Convert.ToHexString(e.Data),
        e.Redacted, e.Truncated, e.Note);

    private readonly record struct Entry(long Seq, DateTime Utc, bool FromServer, ushort Opcode, bool Encrypted, bool Massive, int Length, byte[]? Data, bool Redacted, bool Truncated, string? Note);
}
