/*
 * Keeps the client's view of one game session: the player, the entities seen around them, party,
 * pets, storage, chat, stats and notices, all guarded by the single lock _gate. Incoming packets
 * enter through Handle, which switches on the opcode while holding the lock. Multi-packet
 * transfers are gathered into MemoryStream buffers between a begin opcode and an end opcode, then
 * parsed in one pass. Handlers report changes through a raise delegate that only queues WorldEvent
 * values, and the queue is published to Event after the lock is released. Readers take the same
 * lock through Read, PartySnapshot, Pets or Ready, and _revision grows with every applied change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Alrorex.GameData;
using Alrorex.Protocol;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

/// <summary>
/// Oyun durumu. Tüm dinleyici iş parçacıkları bunu besler; tüm okuyanlar
/// <see cref="Read{T}"/> üzerinden okur.
/// </summary>
public sealed partial class GameWorld
{
    /// <summary>Avatar sandığındaki 5 yer (0–4).</summary>
    public const byte AvatarCapacity = 5;

    /// <summary>
    /// The two operation values are the type bytes that OnAvatarOperation accepts. The two chain
    /// types are the value a chained second move must carry for each direction; on a mismatch the
    /// rest of the packet is left unread.
    /// </summary>
    public const byte AvatarToBagOperation = 0x23; // 35: avatar → çanta
    public const byte BagToAvatarOperation = 0x24; // 36: çanta → avatar
    public const byte AvatarToBagChainType = 0x23; // 35
    public const byte BagToAvatarChainType = 0x00; // 0

    /// <summary>
    /// Every private handler assumes its caller already holds this lock. Handle and
    /// LoadCharacterData take it, and each public reader and mutator below does too.
    /// </summary>
    private readonly object _gate = new();
    private readonly RefData _refs;
    private readonly string _server;
    /// <summary>
    /// Entities other than the player, keyed by unique id; the player is kept separately in
    /// _player. The dictionary is emptied whenever character data is applied again.
    /// </summary>
    private readonly Dictionary<uint, EntityData> _entities = [];
    /// <summary>
    /// Rolling list of time-stamped warnings, trimmed to the newest 50 by AddWarning.
    /// </summary>
    private readonly List<string> _warnings = [];
    private readonly List<ActionView> _actions = [];
    private readonly Dictionary<uint, CosData> _pets = [];
    private readonly SortedDictionary<byte, ItemData> _storage = [];
    private readonly StatsTracker _stats = new();
    private readonly ChatLog _chat = new();
    private readonly NotificationCenter _notes = new();
    private readonly AttackLog _attackLog = new();
    private readonly DurabilityBook _durability = new();
    private readonly SocialState _social = new();
    private readonly SortedDictionary<byte, ItemData> _guildStorage = [];
    private readonly List<PartyDepartureView> _departures = [];
    private readonly Dictionary<uint, (string Name, DateTime? At)> _observedMembers = [];
    /// <summary>
    /// A chunk buffer is non-null only between its begin and end opcodes; chunk packets that arrive
    /// with no buffer open are dropped by the null-conditional Write.
    /// </summary>
    private MemoryStream? _characterChunks;
    private MemoryStream? _spawnChunks;
    private MemoryStream? _storageChunks;
    private byte _storageCapacity;
    private ulong _storageGold;
    /// <summary>
    /// Set by OnGroupSpawnBegin and used by OnGroupSpawnEnd to decide how to read the gathered
    /// records and how many to read.
    /// </summary>
    private byte _spawnType;
    private int _spawnAmount;
    private PlayerData? _player;
    private PartyData? _party;
    /// <summary>
    /// Goes up by one after every handled packet and after every public change made under the lock.
    /// </summary>
    private long _revision;
    private long _actionSeq;
    private bool _inventoryFullNoted;

    /// <summary>
    /// Slot numbers below this value do not belong to the bag. The bag size shown is capacity minus
    /// 17, clamped at zero; for example, a capacity of 45 shows 28.
    /// </summary>
    public const byte InventoryFirstSlot = 17;
    private RepairCheck? _repairCheck;
    public const int MaxRecentActions = 60;
    public const int MaxLateNote = 300;
    public const int SnapshotMaxPlayers = 200;
    private const int MaxSocialInvites = 20;
    private MemoryStream? _guildStorageChunks;
    private byte _guildStorageCapacity;
    private ulong _guildStorageGold;
    private bool _guildStorageLoaded;

    public const int MaxOutgoingInvites = 10;
    private readonly List<OutgoingInvite> _outgoingInvites = [];
    private const int MaxPetEvents = 30;
    private readonly Dictionary<uint, PetInventoryData> _petInventories = [];
    private readonly Dictionary<uint, string> _petInventoryErrors = [];
    private readonly Dictionary<uint, DateTime> _petSummonedUtc = [];
    private readonly List<PetEventView> _petEvents = [];

    public const int PickupGroundMax = 100;

    public const int StallMaxSales = 200;
    private readonly StallBook _stall = new();
    private const string SourceOnly = "SilkroadDoc biçimi, ALROREX'da doğrulanmadı";
    private const string LogVerified = "biçim ALROREX kayıtlarıyla doğrulandı";

    /// <summary>
    /// Defaults to Production; it is internal and settable, so code in the same assembly can swap
    /// the trade formats.
    /// </summary>
    internal TradeWireFormats TradeFormats { get; set; } = TradeWireFormats.Production;

    private readonly List<TradeRequestView> _tradeRequests = [];

    public const int MaxUnknownInvites = 10;
    private readonly List<UnknownInviteView> _unknownInvites = [];

    /// <summary>
    /// Only the reference data and server name are stored here. There is no player until character
    /// data is applied, so Ready is false at first.
    /// </summary>
    public GameWorld(RefData refs, string server)
    {
        _refs = refs;
        _server = server;
    }

    public RefData Refs => _refs;

    public AttackLog AttackLog => _attackLog;

    public event Action<WorldEvent>? Event;

    public DateTime? WorldLoadedUtc { get; private set; }

    public PendingInvite? PendingInvite { get; private set; }

    public uint? PlayerUniqueId
    {
        get
        {
            lock (_gate) return _player?.UniqueId;
        }
    }

    /// <summary>
    /// The reader runs under the lock and receives the live player and entity dictionary. Anything
    /// it needs later must be taken out inside the delegate, and a slow reader holds up packet
    /// handling.
    /// </summary>
    public T Read<T>(Func<PlayerData?, IReadOnlyDictionary<uint, EntityData>, T> reader)
    {
        lock (_gate) return reader(_player, _entities);
    }

    public PartyData? PartySnapshot()
    {
        lock (_gate) return _party;
    }

    /// <summary>
    /// ToList builds a new list under the lock, so the caller can enumerate it after the lock is
    /// released even while pets are being added or removed.
    /// </summary>
    public IReadOnlyList<CosData> Pets()
    {
        lock (_gate) return _pets.Values.ToList();
    }

    /// <summary>
    /// The caller must hold _gate. The stamp uses local time. Adding a 51st entry removes the
    /// oldest, so the list stays at 50.
    /// </summary>
    private void AddWarning(string text)
    {
        _warnings.Add($"{DateTime.Now:HH:mm:ss} {text}");
        if (_warnings.Count > 50) _warnings.RemoveAt(0);
    }

    private bool OnAvatarPacket(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        return false;
    }

    /// <summary>Zincirli işlemin aracı. Biçimi ve işlem türleri OasisBot'tan alındı; ALROREX'da doğrulanmadı.</summary>
    private bool OnAvatarOperation(byte type, Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        // False passes other operation types on. True means the packet is consumed, even when no
        // player is loaded yet and nothing is changed.
        if (type is not AvatarToBagOperation and not BagToAvatarOperation) return false;
        if (_player is not { } oplayer) return true;
        bool toBag = type == AvatarToBagOperation; // 35: avatar → çanta, 36: çanta → avatar
        // The first move is applied before any optional trailing field is read, so a packet that
        // stops after the two slot bytes still moves the item.
        byte src = p.ReadByte();
        byte dst = p.ReadByte();
        MoveAvatar(oplayer, toBag, src, dst, chained: false, raise);

        // Each trailing field is optional: a missing count, chain flag, chain type or chained slot
        // pair ends handling with true, after any warning.
        if (p.Remaining < 2) { AddWarning($"Avatar taşıma (0xB034 tür 0x{type:X2}): adet alanı yok (OasisBot biçimi; ALROREX'da doğrulanmadı). Taşıma uygulandı."); return true; }
        // The count is read only to advance past it; its value is not used.
        p.ReadUShort(); // adet
        if (p.Remaining < 1) return true;
        if (!p.ReadBool()) return true; // zincir bayrağı yok
        if (p.Remaining < 1) { AddWarning($"Avatar taşıma (0xB034 tür 0x{type:X2}): zincir bayrağı var ama tür baytı yok."); return true; }
        byte chainType = p.ReadByte();
        // Moving to the bag expects 0x23 and moving to the avatar expects 0x00. Any other value
        // stops before the chained slot bytes, which are not read.
        byte expected = toBag ? AvatarToBagChainType : BagToAvatarChainType;
        if (chainType != expected)
        {
            AddWarning($"Avatar taşıma (0xB034 tür 0x{type:X2}): zincirli işlem türü 0x{chainType:X2} tanınmıyor " +
                       $"(OasisBot 0x{expected:X2} bekler); kalan baytlar okunmadı. Avatar/çanta bir sonraki karakter verisine (0x3013) kadar eksik olabilir.");
            return true;
        }
        if (p.Remaining < 2) { AddWarning($"Avatar taşıma (0xB034 tür 0x{type:X2}): zincirli taşımanın yer baytları eksik."); return true; }
        byte chainedSrc = p.ReadByte();
        byte chainedDst = p.ReadByte();
        // The chained move uses the same direction as the first one, with its own source and
        // destination slots.
        MoveAvatar(oplayer, toBag, chainedSrc, chainedDst, chained: true, raise);
        return true;
    }

    /// <summary>
    /// Direction selects the maps. For toBag the item goes from Avatars to Inventory, otherwise the
    /// reverse. For example, toBag with src 2 and dst 20 removes avatar slot 2 and stores that item
    /// at bag slot 20 with its Slot set to 20.
    /// </summary>
    private void MoveAvatar(PlayerData player, bool toBag, byte src, byte dst, bool chained, Action<WorldEventKind, string, uint?, object?> raise)
    {
        var srcMap = toBag ? player.Avatars : player.Inventory;
        var dstMap = toBag ? player.Inventory : player.Avatars;
        var direction = toBag ? $"avatar yeri {src} → çanta yeri {dst}" : $"çanta yeri {src} → avatar yeri {dst}";
        string chain = chained ? " (zincirli)" : string.Empty;
        // With no item at the source slot, nothing changes and no event is raised; only a warning
        // is left.
        if (!srcMap.Remove(src, out var moved))
        {
            AddWarning($"Avatar taşıma{chain}: {direction} — kaynak yerde eşya yok (Worker'ın {(toBag ? "avatar listesi" : "çantası")} eski olabilir); değişiklik yapılmadı.");
            return;
        }
        // Yanlış türdeki bir kaynak ayrı bir uyarı bırakır; sunucu onaylamış, taşıma yine de uygulanır.
        var movedRef = moved.Ref;
        if (movedRef is not null && !movedRef.IsAvatar) AddWarning($"Avatar taşıma{chain}: {direction} — taşınan eşya avatar türünde değil ({movedRef.Name}, tür {movedRef.T1}/{movedRef.T2}/{movedRef.T3}/{movedRef.T4}); sunucu yanıtı yine uygulandı.");
        // The avatar-side slot is src when moving to the bag and dst otherwise. A value of 5 or
        // more only warns, and the move still happens.
        byte avatarSlot = toBag ? src : dst; // avatar tarafı
        if (avatarSlot >= AvatarCapacity) AddWarning($"Avatar taşıma{chain}: avatar yeri {avatarSlot} beklenen 0–{AvatarCapacity - 1} aralığında değil.");
        // An occupied destination is overwritten, and the item that was there is no longer in
        // either map.
        if (dstMap.TryGetValue(dst, out var clobbered))
        {
            AddWarning($"Avatar taşıma{chain}: {direction} — hedef yer doluydu ({clobbered.Ref?.Name ?? clobbered.ItemId.ToString(CultureInfo.InvariantCulture)}); yanıt eski eşyanın nereye gittiğini söylemiyor. Avatar/çanta bir sonraki karakter verisine (0x3013) kadar eksik olabilir.");
        }
        moved.Slot = dst;
        dstMap[dst] = moved;
        var name = moved.Ref?.Name ?? moved.ItemId.ToString(CultureInfo.InvariantCulture);
        // The payload is the bag-side slot in both directions: toBag passes dst and the reverse
        // passes src. Avatar 2 to bag 20 and bag 20 to avatar 2 both carry 20.
        raise(WorldEventKind.Inventory,
            toBag
                ? $"Avatar çıkarıldı{chain}: {name} ({direction})"
                : $"Avatar giyildi{chain}: {name} ({direction})", null, toBag ? dst : src);
    }

    private void OnCharacterDataBegin()
    {
        // A begin that arrives before the previous transfer ended throws away the partial buffer.
        _characterChunks?.Dispose();
        _characterChunks = new MemoryStream();
        // Marks the current player as not moving, so motion estimates do not advance while new
        // character data is loading.
        if (_player is not null) _player.Motion.Moving = false;
    }

    private void OnCharacterDataEnd(Action<WorldEventKind, string, uint?, object?> raise)
    {
        // An end with no matching begin is ignored. The buffer is cleared before parsing, so a
        // parse failure cannot leave it open for the next transfer.
        if (_characterChunks is null) return;
        byte[] data = _characterChunks.ToArray();
        _characterChunks.Dispose();
        _characterChunks = null;
        ApplyCharacterData(data, raise, null);
    }

    /// <summary>
    /// Applies a whole character blob outside the packet stream and returns the parser's warnings;
    /// those warnings also go into the rolling list. Parse exceptions are not caught here, unlike
    /// in Handle. Queued events are published only after the lock is released.
    /// </summary>
    public IReadOnlyList<string> LoadCharacterData(byte[] data)
    {
        List<WorldEvent>? events = null;
        var warnings = new List<string>();
        lock (_gate)
        {
            ApplyCharacterData(data, (kind, text, uid, payload) => (events ??= []).Add(new WorldEvent(kind, text, uid, payload)), warnings);
            _revision++;
        }
        if (events is not null)
        {
            // The delegate is copied to a local so that an unsubscribe on another thread between
            // the null check and the call cannot leave it null.
            var handler = Event;
            if (handler is not null)
            {
                foreach (var e in events) handler(e);
            }
        }
        return warnings;
    }

    /// <summary>Karakter verisi okundu; eylemler ve anlık görüntüler ancak bundan sonra anlamlıdır.</summary>
    public bool Ready
    {
        get
        {
            lock (_gate) return _player is not null;
        }
    }

    /// <summary>
    /// Sunucudan gelen bir oyun paketini işleyicisine yönlendirir. Durum kilit altında değişir; olaylar kilit
    /// bırakıldıktan sonra yayımlanır (<see cref="LoadCharacterData"/> gibi). Ayrıştırılamayan paket uyarı olarak
    /// kaydedilir, oturumu düşürmez.
    /// </summary>
    public void Handle(Packet p)
    {
        List<WorldEvent>? events = null;
        // The event list is created only when the first event is raised, so packets that raise
        // nothing allocate nothing and publish nothing.
        Action<WorldEventKind, string, uint?, object?> raise = (kind, text, uid, payload) => (events ??= []).Add(new WorldEvent(kind, text, uid, payload));
        lock (_gate)
        {
            try
            {
                switch (p.Opcode)
                {
                    // 0x34A5, 0x3013 and 0x34A6 form one character-data transfer: open the buffer,
                    // append chunks, then parse. The spawn opcodes 0x3017/0x3019/0x3018 and the
                    // storage opcodes 0x3047/0x3049/0x3048 work the same way.
                    case 0x34B5: if (_player is not null) _player.Teleporting = true; break;
                    case 0x34A5: OnCharacterDataBegin(); break;
                    case 0x3013: _characterChunks?.Write(p.PayloadSpan); break;
                    case 0x34A6: OnCharacterDataEnd(raise); break;
                    case 0x3017: OnGroupSpawnBegin(p); break;
                    case 0x3019: _spawnChunks?.Write(p.PayloadSpan); break;
                    case 0x3018: OnGroupSpawnEnd(raise); break;
                    case 0x3015: OnSingleSpawn(p, raise); break;
                    case 0x3016: OnDespawn(p.ReadUInt(), raise); break;
                    case 0xB021: OnMovement(p, raise); break;
                    case 0xB023: OnPositionStop(p, raise); break;
                    case 0x3028: OnSourcePosition(p); break;
                    case 0x30D0: OnSpeed(p); break;
                    case 0x3057: OnStatus(p, raise); break;
                    case 0x30BF: OnStateUpdate(p, raise); break;
                    case 0x3056: OnExperience(p, raise); break;
                    case 0x304E: OnPoints(p, raise); break;
                    // An accepted STR/INT point spends one free point; 0x304E carries no stat-point kind.
                    case 0xB050 or 0xB051: if (p.ReadByte() == 1 && _player is { StatPoints: > 0 }) _player.StatPoints--; break;
                    case 0x303D: OnStats(p, raise); break;
                    case 0xB0BD: OnBuffAdd(p, raise); break;
                    case 0xB072: OnBuffRemove(p, raise); break;
                    case 0xB045: OnSelect(p, raise); break;
                    case 0xB070: OnSkillBegin(p, raise); break;
                    case 0xB071: OnSkillEnd(p, raise); break;
                    case 0xB04C: OnItemUse(p, raise); break;
                    case 0xB034: OnInventoryOperation(p, raise); break;
                    case 0x3052: OnDurability(p, raise); break;
                    case 0x3201: OnAmmo(p); break;
                    case 0x3047: OnStorageBegin(p); break;
                    case 0x3049: _storageChunks?.Write(p.PayloadSpan); break;
                    case 0x3048: OnStorageEnd(raise); break;
                    case 0x3065: OnPartyData(p, raise); break;
                    case 0x3864: OnPartyUpdate(p, raise); break;
                    case 0x3080: OnInviteRequest(p, raise); break;
                    case 0x30C8: OnCosData(p, raise); break;
                    case 0x30C9: OnCosUpdate(p, raise); break;
                    case 0x3026: OnChat(p, raise); break;
                    case 0xB0A1: OnSkillLearned(p, raise); break;
                    case 0xB0A2: OnMasteryLearned(p, raise); break;
                    case 0x34B3 or 0x3101 or 0x34B4 or 0x30FF or 0x38F5 or 0x3C81: OnGuildFamily(p, raise); break;
                    case 0x3253 or 0x3254 or 0x3255: OnGuildStoragePacket(p, raise); break;
                    // The guard is checked only after all the constant cases above, so an opcode
                    // listed there never reaches OnPartyExtras. Anything left falls through to
                    // OnExtraPacket.
                    case var extra when IsPartyExtraOpcode(extra): OnPartyExtras(p, raise); break;
                    default: OnExtraPacket(p, raise); break;
                }
            }
            catch (Exception ex) when (ex is PacketReadException or GameParseException)
            {
                // Only packet-read and game-parse exceptions become warnings. Any other exception
                // leaves Handle after the lock is released, skipping the revision increment and
                // dropping the queued events.
                var text = $"0x{p.Opcode:X4} ({PacketNames.Describe(p.Opcode, true)}) ayrıştırılamadı: {ex.Message}";
                AddWarning(text);
                raise(WorldEventKind.ParseWarning, text, null, null);
            }
            // The revision is incremented once per handled packet, even when the handler changed
            // nothing.
            _revision++;
        }
        if (events is not null)
        {
            var handler = Event;
            if (handler is not null)
            {
                foreach (var e in events) handler(e);
            }
        }
    }

    private void ApplyCharacterData(byte[] data, Action<WorldEventKind, string, uint?, object?> raise, List<string>? warningsOut = null)
    {
        // When the caller passes warningsOut, the parser writes into the caller's list, and those
        // same entries are then copied into the rolling list.
        var warnings = warningsOut ?? [];
        var previous = _player;
        var player = AlrorexParsers.ReadCharacterData(data, _refs, warnings);
        // When the new data has no MaxHp or MaxMp, the previous player's values are kept.
        if (previous is not null)
        {
            player.MaxHp ??= previous.MaxHp;
            player.MaxMp ??= previous.MaxMp;
        }
        // PvpState is copied into State so that code reading the state object sees the same value
        // as the player record.
        player.State.PvpState = player.PvpState;
        _player = player;
        // Known entities are cleared on every load; they come back only through later spawn
        // packets.
        _entities.Clear();
        ObserveLoadedDurability(player, raise);
        foreach (var w in warnings) AddWarning(w);
        WorldLoadedUtc = DateTime.UtcNow;
        // The bag count uses the slots from InventoryFirstSlot upward; with capacity 45 and 10
        // items it reads 10/28.
        raise(WorldEventKind.CharacterLoaded,
            $"Karakter verisi ayrıştırıldı: {player.Name} Lv{player.Level}, {_refs.ZoneName(player.Motion.Source.Region)} {player.Motion.Source}, HP {player.Hp} MP {player.Mp}, envanter {player.Inventory.Count}/{Math.Max(0, player.InventoryCapacity - InventoryFirstSlot)}, beceri {player.Skills.Count}",
            player.UniqueId, null);
    }

    private void OnGroupSpawnBegin(Packet p)
    {
        _spawnType = p.ReadByte();
        // The 64-bit count is clamped to 10,000, which bounds the loop in OnGroupSpawnEnd.
        _spawnAmount = (int)Math.Min(p.ReadULong(), 10_000UL);
        _spawnChunks?.Dispose();
        _spawnChunks = new MemoryStream();
    }

    private void OnGroupSpawnEnd(Action<WorldEventKind, string, uint?, object?> raise)
    {
        if (_spawnChunks is null) return;
        byte[] data = _spawnChunks.ToArray();
        _spawnChunks.Dispose();
        _spawnChunks = null;
        // The gathered chunks are wrapped in one packet and read in sequence, with each record
        // starting where the previous one ended.
        var packet = new Packet(0x3019, false, false, data, 0, data.Length).Lock();
        var warnings = new List<string>();
        for (int i = 0; i < _spawnAmount; i++)
        {
            try
            {
                // Type 1 records are spawns and type 2 records are unique ids to despawn. For any
                // other type nothing is read and the loop does nothing.
                if (_spawnType == 1)
                {
                    var entity = AlrorexParsers.ReadSpawn(packet, _refs, true, warnings);
                    if (entity is not null) AddEntity(entity, raise);
                }
                else if (_spawnType == 2)
                {
                    OnDespawn(packet.ReadUInt(), raise);
                }
            }
            catch (Exception ex) when (ex is PacketReadException or GameParseException)
            {
                // The first failure stops the loop, because the start of the next record is
                // unknown after it. Records already applied are kept.
                AddWarning($"Grup görünmesi {i + 1}/{_spawnAmount} ayrıştırılamadı: {ex.Message}");
                break;
            }
        }
        foreach (var w in warnings) AddWarning(w);
    }

    private void OnSingleSpawn(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        var warnings = new List<string>();
        var entity = AlrorexParsers.ReadSpawn(p, _refs, false, warnings);
        foreach (var w in warnings) AddWarning(w);
        if (entity is not null) AddEntity(entity, raise);
    }

    /// <summary>
    /// An entity with a known id is replaced and Spawned is raised again. Notices are posted only
    /// for ids not seen before, so a repeated spawn does not repeat them.
    /// </summary>
    private void AddEntity(EntityData e, Action<WorldEventKind, string, uint?, object?> raise)
    {
        bool added = !_entities.ContainsKey(e.UniqueId);
        _entities[e.UniqueId] = e;
        raise(WorldEventKind.Spawned, $"{e.Kind} {e.Name}", e.UniqueId, e.Kind);
        if (!added) return;
        // Monsters with one of the listed rarity values post a Unique notice and skip the
        // rare-item check.
        if (e.Kind == EntityKind.Monster && e.Rarity is 3 or 8 or 19 or 24)
        {
            Note("Unique", "Unique göründü: " + e.Name);
            return;
        }
        if (e.Kind == EntityKind.Item && _refs.Item(e.RefId) is { IsRare: true } item)
        {
            // A positive option level is appended, so a level of 5 adds " +5" to the name.
            Note("Nadir eşya", "Yerde nadir eşya: " + item.Name + (e.OptLevel > 0 ? $" +{e.OptLevel}" : string.Empty));
        }
    }

    private void Note(string kind, string text)
    {
        // The revision goes up only when the notification center accepts the entry.
        if (_notes.Add(kind, text, _player?.Name ?? string.Empty, DateTime.UtcNow)) _revision++;
    }

    private void OnChat(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        byte type = p.ReadByte();
        string sender, message;
        // Types 1 and 3 carry a sender id, resolved first to the player, then to a named entity,
        // and otherwise to eight hex digits, so 0x1234 shows as #00001234. Type 7 has no sender.
        // Type 13 is skipped with a warning, and every other type reads a sender string and then
        // the message.
        switch (type)
        {
            case 1:
            case 3:
                uint uid = p.ReadUInt();
                sender = _player is not null && uid == _player.UniqueId
                    ? _player.Name
                    : _entities.TryGetValue(uid, out var entity) && entity.Name.Length > 0 ? entity.Name : $"#{uid:X8}";
                message = p.ReadString();
                break;
            case 7:
                sender = string.Empty;
                message = p.ReadString();
                break;
            case 13:
                AddWarning("NPC sohbeti (0x3026 tür 13) biçimi kaynakta yok; ileti gösterilmedi.");
                return;
            default:
                sender = p.ReadString();
                message = p.ReadString();
                break;
        }
        var view = new ChatView(DateTime.UtcNow, type, ChatLog.TypeName(type), sender, ChatLog.Clean(message),
            _player is not null && sender == _player.Name && type != 2);
        _chat.Add(view);
        raise(WorldEventKind.Chat, $"[{view.Type}] {(sender.Length > 0 ? sender + ": " : string.Empty)}{view.Message}", null, view);
        // Type 2 posts a whisper notice, type 3 a GM notice and type 7 an announcement. Each type
        // posts at most one notice.
        if (type == 2)
        {
            Note("Fısıltı", sender + ": " + view.Message);
            return;
        }
        if (type == 3)
        {
            Note("GM", "GM " + sender + ": " + view.Message);
            return;
        }
        if (type == 7) Note("Duyuru", view.Message);
    }

    private void OnSkillLearned(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        // Nothing changes unless the result byte is 1. A success that carries no skill id only
        // warns.
        if (_player is null || p.Remaining < 1 || p.ReadByte() != 1) return;
        if (p.Remaining < 4)
        {
            AddWarning("0xB0A1 başarı yanıtı kısa (beceri kimliği yok); beceri listesi değiştirilmedi.");
            return;
        }
        uint skillId = p.ReadUInt();
        var skill = _refs.Skill(skillId);
        if (skill is null)
        {
            AddWarning($"0xB0A1: beceri {skillId} SkillData'da yok; beceri listesi değiştirilmedi.");
            return;
        }
        // A skill with a group id replaces the known skill of the same group in place and keeps
        // its Enabled flag. A group id of 0 never matches, so such skills are always appended as
        // enabled.
        int index = skill.GroupId > 0 ? _player.Skills.FindIndex(s => s.Ref?.GroupId == skill.GroupId) : -1;
        uint? replaced = null;
        if (index >= 0)
        {
            replaced = _player.Skills[index].Id;
            _player.Skills[index].Id = skillId;
            _player.Skills[index].Ref = skill;
        }
        else
        {
            _player.Skills.Add(new SkillData { Id = skillId, Enabled = true, Ref = skill });
        }
        raise(WorldEventKind.SkillLearned,
            $"Beceri {(replaced is null ? "öğrenildi" : "yükseltildi")}: {skill.Name} sv{skill.Level} (0xB0A1)",
            null, new SkillLearnedInfo(skillId, skill.GroupId, skill.Level, replaced));
    }

    private void OnMasteryLearned(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        if (_player is null || p.ReadByte() != 1) return;
        uint id = p.ReadUInt();
        byte level = p.ReadByte();
        // Masteries are upserted by id: an existing entry gets the new level, otherwise a new
        // entry is added.
        int index = _player.Masteries.FindIndex(m => m.Item1 == id);
        if (index >= 0) _player.Masteries[index] = (id, level);
        else _player.Masteries.Add((id, level));
        raise(WorldEventKind.MasteryChanged, $"Uzmanlık {_refs.MasteryName(id)} seviye {level}", null, (id, level));
    }

    public void RecordOutgoingChat(byte type, string receiver, string message)
    {
        lock (_gate)
        {
            // A sent whisper (type 2) is stored with an arrow and the receiver as sender; other
            // types use the player's name, or an empty string before load. All are marked as the
            // player's own.
            _chat.Add(new ChatView(DateTime.UtcNow, type, ChatLog.TypeName(type),
                type != 2 ? _player?.Name ?? string.Empty : "→ " + receiver, message, true));
            _revision++;
        }
    }

    public void LoadStatsTotals(StatsSave? save)
    {
        // A null save is ignored and does not touch the revision.
        if (save is null) return;
        lock (_gate)
        {
            _stats.LoadTotals(save.Total, save.ResetUtc);
            _revision++;
        }
    }

    public StatsSave ExportStats()
    {
        lock (_gate) return _stats.Export(DateTime.UtcNow);
    }

    public void ResetStats(bool total)
    {
        lock (_gate)
        {
            _stats.Reset(total, DateTime.UtcNow);
            _revision++;
        }
    }

    public void SetPetItemStateBySlot(byte slot, byte state)
    {
        lock (_gate)
        {
            // Only an item whose reference marks it as a pet is changed; any other slot leaves
            // both the item and the revision untouched.
            if (_player is not null && _player.Inventory.TryGetValue(slot, out var item) && item.Ref is { IsPet: true })
            {
                item.PetState = state;
                _revision++;
            }
        }
    }

    public void AddNotification(string kind, string text)
    {
        // Public entry point that takes the lock and then uses the same path as handlers,
        // including the conditional revision increment.
        lock (_gate) Note(kind, text);
    }

    public void ClearNotifications()
    {
        lock (_gate)
        {
            _notes.Clear();
            _revision++;
        }
    }

    private void OnDespawn(uint uid, Action<WorldEventKind, string, uint?, object?> raise)
    {
        // Pet bookkeeping and stats are updated for any id, even one not in _entities. Despawned
        // is raised only when the entity was known.
        NotePetDespawn(uid);
        _stats.Forget(uid);
        if (_entities.Remove(uid, out var gone))
        {
            raise(WorldEventKind.Despawned, $"{gone.Kind} {gone.Name}", uid, gone.Kind);
        }
        // A despawned target is also cleared from the player's selection.
        if (_player is not null && _player.SelectedTarget == uid) _player.SelectedTarget = null;
    }

    /// <summary>
    /// The player is checked first because it is not stored in _entities. Unknown ids give null,
    /// and their updates are dropped.
    /// </summary>
    private (MotionState Motion, BionicState State)? Mover(uint uid)
    {
        if (_player is not null && uid == _player.UniqueId) return (_player.Motion, _player.State);
        return _entities.TryGetValue(uid, out var entity) ? (entity.Motion, entity.State) : null;
    }

    private void OnMovement(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        uint uid = p.ReadUInt();
        // The whole update is read before the mover lookup, so the packet is consumed even when
        // the id is unknown.
        var (destination, angle, source) = AlrorexParsers.ReadMotionUpdate(p);
        if (Mover(uid) is not { } mover) return;
        var (motion, state) = mover;
        long now = Environment.TickCount64;
        if (source is { } corrected)
        {
            // The correction is the distance between where the mover was estimated to be now and
            // the position the server reports.
            motion.LastCorrection = motion.CurrentEstimate(now).DistanceTo(corrected);
            motion.LastCorrectionTick = now;
        }
        motion.Source = source ?? motion.CurrentEstimate(now);
        if (destination is { } target)
        {
            motion.Destination = target;
            motion.Moving = true;
            motion.StartedTick = now;
            // Walk speed is used when the state's Motion is 2, otherwise run speed; a non-positive
            // choice falls back to run speed. The value is divided by 10, so a run speed of 50
            // gives 5 units per second.
            float speed = state.Motion == 2 ? state.WalkSpeed : state.RunSpeed;
            motion.SpeedUnitsPerSecond = (speed > 0f ? speed : state.RunSpeed) / 10f;
        }
        else
        {
            motion.Destination = null;
            // Without a destination, the mover counts as moving only when a heading was sent, and
            // the heading is stored.
            motion.Moving = angle.HasValue;
            if (angle is { } heading) motion.Angle = heading;
        }
        if (_player is not null && uid == _player.UniqueId)
        {
            // Movement events are raised only for the player's own moves; other movers are updated
            // silently.
            raise(WorldEventKind.Moved,
                destination is { } to ? $"Hareket: {motion.Source} → {to}" : "Hareket (yön)", uid, null);
        }
    }

    private void OnPositionStop(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        uint uid = p.ReadUInt();
        var position = AlrorexParsers.ReadPosition(p, out _);
        if (Mover(uid) is not { } mover) return;
        var motion = mover.Motion;
        // A stop snaps the source position to the reported one and ends any destination-based
        // movement.
        motion.Source = position;
        motion.Moving = false;
        motion.Destination = null;
        if (_player is not null && uid == _player.UniqueId)
        {
            raise(WorldEventKind.Arrived, $"Durdu: {position} (0xB023)", uid, position);
        }
    }

    private void OnSourcePosition(Packet p)
    {
        // In this packet the position comes before the unique id, the reverse of the order in the
        // other motion packets.
        var position = AlrorexParsers.ReadPosition(p, out _);
        uint uid = p.ReadUInt();
        if (Mover(uid) is { } mover) mover.Motion.Source = position;
    }

    private void OnSpeed(Packet p)
    {
        uint uid = p.ReadUInt();
        float walk = p.ReadFloat();
        float run = p.ReadFloat();
        if (Mover(uid) is { } mover)
        {
            // Speeds are stored as received; OnMovement divides them by 10 when movement starts.
            mover.State.WalkSpeed = walk;
            mover.State.RunSpeed = run;
        }
    }

    public const int MaxDepartures = 20;

    private DateTime? _inviteExpiredUtc;
    private PartyMatchingOwnView? _matchingOwn;
    private PartyMatchingPageView? _matchingPage;
    private PartyMatchingRequestView? _matchingRequest;
    private string? _matchingNote;
    private uint? _observedPartyId;
    private uint _observedLeaderId;
    private PartyLeaderChangeView? _leaderChange;
    private long _outgoingSeq;

    public const int MaxTradeRequests = 10;
    public const int MaxTradeEvents = 16;
    public const int TradeWindowSlots = 12;

    private TradeSession? _trade;
    private long _tradeRevisionSeq;
}
