/*
 * Builds the nearby-players table and its side panel from world snapshots. Each refresh keeps only
 * `Player` entities, one per UniqueId. While the session key stays the same, it reuses a row whose
 * id and name still match, and updates each row against the own character. Rows are sorted by
 * distance and synced into `Rows` while `Syncing` is set, so selection events raised during the
 * sync are ignored. The selection is then found again by id and name, or cleared along with the
 * panel. `Select` records the id and name that later refreshes look up.
 */
using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.ComponentModel;
using TallaRa.Services;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>Görünme paketlerinden gelen bir oyuncu (<c>Kind: Player</c>) — tablodaki bir satır.</summary>
public sealed class PlayerRow : ObservableObject
{
    public PlayerRow(uint uniqueId, string name)
    {
        UniqueId = uniqueId;
        Name = name;
    }

    public uint UniqueId { get; }
    public string Name { get; }
    /// <summary>
    /// Stays null when `Update` gets no own character, so the row has no distance.
    /// </summary>
    public double? Distance { get; private set; }
    public float X { get; private set; }
    public float Y { get; private set; }
    public string Guild { get; private set; } = string.Empty;
    public string GuildNickname { get; private set; } = string.Empty;
    public string Job { get; private set; } = string.Empty;
    public string Stall { get; private set; } = string.Empty;

    /// <summary>Seçiliyken sağ panelde gösterilen varlık.</summary>
    public EntityView Entity { get; private set; }

    /// <summary>Satırın açıklama metni (<see cref="Describe"/>).</summary>
    public string ToolTipText => Describe();

    /// <summary>
    /// Returns nothing. The tooltip change is raised when the equipment looks different (parsed
    /// flag or item count only), a text field changed, or the distance changed. A position-only
    /// change raises `X`/`Y` alone.
    /// </summary>
    internal void Update(EntityView e, CharacterView me)
    {
        // Ekipman listesi değiştiyse açıklama da yeniden bildirilir.
        var equipmentChanged = Entity is null ||
                               Entity.EquipmentParsed != e.EquipmentParsed ||
                               Entity.EquipmentItems.Count != e.EquipmentItems.Count;
        Entity = e;

        var changed = equipmentChanged;
        changed |= Set(nameof(Guild), Guild, e.Guild ?? string.Empty, value => Guild = value);
        changed |= Set(nameof(GuildNickname), GuildNickname, e.GuildNickname ?? string.Empty, value => GuildNickname = value);
        var job = e.Job;
        // `Gm` true with job "Trader" gives "GM, Trader", with an empty job just "GM"; when `Gm`
        // is false the job passes through unchanged.
        var gm = e.Gm ? "GM" + (job.Length > 0 ? ", " + job : string.Empty) : job;
        changed |= Set(nameof(Job), Job, gm, value => Job = value);
        changed |= Set(nameof(Stall), Stall, e.Stall ?? string.Empty, value => Stall = value);

        // Plain Euclidean distance on X/Y, rounded to one decimal. For example, dx 3 and dy 4 give
        // 5.0.
        double? distance = me is null ? null : Math.Round(Math.Sqrt(Math.Pow(e.X - me.X, 2) + Math.Pow(e.Y - me.Y, 2)), 1);
        if (Distance != distance)
        {
            Distance = distance;
            OnPropertyChanged(nameof(Distance));
            changed = true;
        }
        // Coordinates are not part of `Describe`, so moving alone does not mark the tooltip
        // changed.
        if (X != e.X || Y != e.Y)
        {
            X = e.X;
            Y = e.Y;
            OnPropertyChanged(nameof(X));
            OnPropertyChanged(nameof(Y));
        }
        if (changed)
        {
            OnPropertyChanged(nameof(ToolTipText));
        }
    }

    /// <summary>
    /// Expects `Update` to have run first, since it reads `Entity.EquipmentItems`.
    /// </summary>
    internal string Describe()
    {
        var lines = new List<string> { Name };
        if (Guild.Length > 0)
        {
            lines.Add("Guild: " + Guild + (GuildNickname.Length > 0 ? " · lakap: " + GuildNickname : string.Empty));
        }
        if (Job.Length > 0)
        {
            lines.Add("İş: " + Job);
        }
        if (Stall.Length > 0)
        {
            lines.Add("Tezgâh: " + Stall);
        }
        if (Distance is { } d)
        {
            lines.Add($"Uzaklık: {d:0.0} birim");
        }
        var visual = Entity.EquipmentItems;
        lines.Add($"Görünme paketinden: {visual.Count(i => !i.Avatar)} eşya, {visual.Count(i => i.Avatar)} avatar" +
                  (Entity.EquipmentParsed ? string.Empty : " (liste eksik)"));
        lines.Add($"Kimlik (UniqueId): {UniqueId}");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Compares ordinally, assigns and notifies only on a difference, and returns whether it
    /// changed so callers can OR the result into their flag.
    /// </summary>
    private bool Set(string name, string current, string value, Action<string> assign)
    {
        if (string.Equals(current, value, StringComparison.Ordinal))
        {
            return false;
        }
        assign(value);
        OnPropertyChanged(name);
        return true;
    }
}

/// <summary><see cref="NearbyPlayersModel.Refresh"/> sonucu: liste senkronu, sorun metni, seçimin durumu
/// ve önceki seçili ad.</summary>
internal sealed record PlayerRefreshResult(
    ListSync Sync,
    string? Problem,
    PlayerSelectionChange Selection,
    string? PreviousName);

/// <summary>Gelen oyuncular listesi ve sağ paneli süren model.</summary>
public sealed class NearbyPlayersModel
{
    /// <summary>
    /// Null until the first successful refresh, so that first refresh never counts as a session
    /// change.
    /// </summary>
    private string? _sessionKey;

    /// <summary>Seçili satırın kimliği ve adı; yenilemeden sonra seçim bunlarla yeniden bulunur.</summary>
    private uint? _selectedId;
    private string? _selectedName;

    public NearbyPlayersModel(PlayerEquipmentPanel panel)
    {
        Rows = new SnapshotCollection<PlayerRow>();
        Panel = panel;
    }

    public SnapshotCollection<PlayerRow> Rows { get; }

    /// <summary>Sağ panel; seçili oyuncuyu <see cref="PlayerEquipmentPanel.Show"/> ile gösterir.</summary>
    public PlayerEquipmentPanel Panel { get; }

    /// <summary>Tablodaki şu anki seçim.</summary>
    public PlayerRow? SelectedRow { get; private set; }

    /// <summary>Seçili satırın UniqueId'si. Yalnız okunur: atama <see cref="Select"/> ile yapılır.</summary>
    public uint? SelectedId => _selectedId;

    /// <summary>Liste senkronu sürerken true; bu sırada gelen seçim değişiklikleri yok sayılır.</summary>
    public bool Syncing { get; private set; }

    /// <summary>Oturum anahtarı (sunucu|ad|UniqueId) — değişince eski satırlar devralınmaz ve seçim düşer.</summary>
    public string? SessionKey => _sessionKey;

    /// <summary>Tamamlanan yenileme sayısı.</summary>
    public int Refreshes { get; private set; }

    /// <summary>
    /// A server "S", name "N" and id 7 give "S|N|7".
    /// </summary>
    public static string? SessionKeyOf(CharacterView? c) =>
        c is null ? null : $"{c.Server}|{c.Name}|{c.UniqueId}";

    /// <summary>Canlı veri yoksa ya da ışınlanma sürüyorsa nedenini döner; aksi halde null.</summary>
    public static string? SnapshotProblem(WorldSnapshot? world)
    {
        var c = world?.Character;
        if (c is null)
        {
            return "canlı veri yok";
        }
        return c.Teleporting ? "ışınlanma/yükleme sürüyor" : null;
    }

    /// <summary>Anlık görüntüden oyuncu listesini kurar; aynı kimlik ve adla süren satırlar yeniden kullanılır.</summary>
    internal PlayerRefreshResult Refresh(WorldSnapshot world)
    {
        // On a problem the rows, selection and `Refreshes` are left as they were, and the sync is
        // reported as unchanged.
        var problem = SnapshotProblem(world);
        if (problem is not null)
        {
            return new(ListSync.Unchanged, problem, PlayerSelectionChange.None, null);
        }
        var me = world!.Character;

        var sessionKey = SessionKeyOf(me);
        // True only when an earlier key exists and differs; a null-to-key transition is not a new
        // session.
        var newSession = _sessionKey is not null && !string.Equals(sessionKey, _sessionKey, StringComparison.Ordinal);
        _sessionKey = sessionKey;

        // Mevcut satırlar yalnız aynı oturum sürerken devralınır.
        var existing = new Dictionary<uint, PlayerRow>();
        // On a new session the dictionary stays empty, so every row is built fresh. `TryAdd` keeps
        // the first row if ids repeat.
        if (!newSession)
        {
            foreach (var r in Rows)
            {
                existing.TryAdd(r.UniqueId, r);
            }
        }

        var next = new List<PlayerRow>();
        var seen = new HashSet<uint>();
        foreach (var e in world.Entities)
        {
            // Non-players are skipped. A repeated UniqueId is dropped after its first occurrence
            // within this snapshot.
            if (e.Kind != "Player" || !seen.Add(e.UniqueId))
            {
                continue; // UniqueId üzerinden tekilleştir
            }
            // A known id that now carries a different name gets a new row rather than inheriting
            // the old one.
            var player = existing.TryGetValue(e.UniqueId, out var old) && string.Equals(old.Name, e.Name, StringComparison.Ordinal)
                ? old
                : new PlayerRow(e.UniqueId, e.Name);
            player.Update(e, me);
            next.Add(player);
        }

        // Yakınlar üstte. Mesafesiz en sonda.
        next.Sort(CompareRows);

        // The rows are now sorted nearest-first by `CompareRows`.
        ListSync sync;

        // Held across the sync so that `Select` calls triggered by collection changes are dropped.
        // The `finally` resets it even if the sync throws.
        Syncing = true;
        try
        {
            // Rows are keyed by UniqueId, and equality is by reference, so a freshly built row
            // differs from the old instance with the same id.
            sync = Rows.Sync(next, r => r.UniqueId, ReferenceEqualityComparer.Instance);
        }
        finally
        {
            Syncing = false;
        }
        // Counts only refreshes that reached the sync.
        Refreshes++;

        // Seçili oyuncu listeden çıktıysa (mapten çıkma/ölüm) seçim ve panel temizlenir.
        if (_selectedId is not { } id)
        {
            return new(sync, problem, PlayerSelectionChange.None, null);
        }
        var previous = _selectedName;

        // On a new session the lookup is skipped, so the selection is always dropped and reported
        // as `Session`. Otherwise it is `Missing` when no row matches both id and name.
        var row = newSession ? null : Rows.FirstOrDefault(r => r.UniqueId == id && string.Equals(r.Name, previous, StringComparison.Ordinal));
        if (row is null)
        {
            ClearSelection();
            return new(sync, problem, newSession ? PlayerSelectionChange.Session : PlayerSelectionChange.Missing, previous);
        }
        // The panel is shown again with the refreshed entity and description.
        SelectedRow = row;
        Panel.Show(row.Entity, row.ToolTipText);
        return new(sync, problem, PlayerSelectionChange.Kept, previous);
    }

    internal static int CompareRows(PlayerRow a, PlayerRow b)
    {
        // A missing distance sorts as `double.MaxValue`, so distances 2.5, none and 1.0 order as
        // 1.0, 2.5, none. Ties fall back to a case-insensitive current-culture name, then to
        // UniqueId.
        var byDistance = (a.Distance ?? double.MaxValue).CompareTo(b.Distance ?? double.MaxValue);
        if (byDistance != 0)
        {
            return byDistance;
        }
        var byName = StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name);
        return byName != 0 ? byName : a.UniqueId.CompareTo(b.UniqueId);
    }

    /// <summary>Satıra tıklayınca sağ paneli gösterir.</summary>
    public void Select(PlayerRow? row)
    {
        // While syncing, every call is ignored, including a null that would otherwise clear.
        if (Syncing)
        {
            return; // senkron sırasında seçim değişmez
        }
        if (row is null)
        {
            ClearSelection();
            return;
        }
        // A row not in `Rows` leaves the current selection untouched.
        if (!Rows.Contains(row))
        {
            return; // tabloda olmayan satır seçilmez
        }
        // Both id and name are stored, because `Refresh` re-finds the selection only by this pair.
        _selectedId = row.UniqueId;
        _selectedName = row.Name;
        SelectedRow = row;
        Panel.Show(row.Entity, row.ToolTipText);
    }

    /// <summary>
    /// Resets the stored id and name too, so later refreshes report no selection.
    /// </summary>
    private void ClearSelection()
    {
        _selectedId = null;
        _selectedName = null;
        SelectedRow = null;
        Panel.Clear();
    }
}
