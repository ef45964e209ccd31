// Stand-in: oyunun agent sunucusunda bir karakterin dünyası. Karakter verisi, görünme kayıtları, hareket,
// seçme, saldırı ve beceriler, canavarların saldırısı, düşen eşyalar ve toplama, iksirler, NPC alışverişi ve depo,
// sohbet ve çıkış; her yanıt istekten ve bu dünyanın durumundan hesaplanır.
using Alrorex.Protocol;

namespace GameServer;

internal sealed class Item(RefItemDef reference, byte slot, int amount, byte plus = 0)
{
    public RefItemDef Ref { get; } = reference;
    public byte Slot { get; set; } = slot;
    public int Amount { get; set; } = amount;
    public byte Plus { get; } = plus;
    public uint Durability { get; set; } = reference.Durability;
}

/// <summary>Karakterin oturumlar arasında süren durumu (süreç boyunca bellekte).</summary>
internal sealed class PlayerState
{
    public PlayerState(CharacterDef c, WorldFile world)
    {
        Def = c;
        (Level, Exp, Gold, SkillPoints, StatPoints) = (c.Level, c.Exp, c.Gold, c.SkillPoints, c.StatPoints);
        (Hp, Mp, MaxHp, MaxMp, Str, Int, Attack, Defense, X, Y) = (c.Hp, c.Mp, c.MaxHp, c.MaxMp, c.Str, c.Int, c.Attack, c.Defense, c.X, c.Y);
        foreach (var i in c.Inventory) Inventory[i.Slot] = new Item(world.Item(i.Item), i.Slot, i.Amount, i.Plus);
        foreach (var i in c.Storage) Storage[i.Slot] = new Item(world.Item(i.Item), i.Slot, i.Amount, i.Plus);
        StorageGold = c.StorageGold;
        Masteries = [.. c.Masteries.Select(m => (m.Id, m.Level))];
    }

    public CharacterDef Def { get; }
    public byte Level, Berserk;
    public long Exp;
    public ulong Gold, StorageGold;
    public uint SkillPoints;
    public ushort StatPoints, Str, Int;
    public int Hp, Mp, MaxHp, MaxMp, Attack, Defense;
    public float X, Y;
    public readonly SortedDictionary<byte, Item> Inventory = [];
    public readonly SortedDictionary<byte, Item> Storage = [];
    public readonly List<(uint Id, byte Level)> Masteries;
}

internal sealed class World
{
    public const byte FirstBagSlot = 17;
    private const ushort NoItem = 1, NoRoom = 2, NoGold = 3, NoNpc = 4, NotAllowed = 5;
    private const byte SkillUnusable = 5, InvalidTarget = 6, SkillBusy = 12;

    private sealed class Mob(uint uid, RefCharDef reference, MonsterSpawnDef spawn, float x, float y)
    {
        public uint Uid = uid; public readonly RefCharDef Ref = reference; public readonly MonsterSpawnDef Spawn = spawn;
        public readonly float HomeX = x, HomeY = y;
        public float X = x, Y = y;
        public int Hp = reference.Hp;
        public bool Dead, Aggro;
        public long NextAttack;
    }
    private sealed record Npc(uint Uid, RefCharDef Ref, NpcDef Def);
    private sealed record Drop(uint Uid, RefItemDef Ref, int Amount, byte Plus, float X, float Y, uint? OwnerJid, uint DroppedBy);

    private readonly StandIn _server;
    private readonly WorldFile _worldFile;
    private readonly PlayerState _player;
    private readonly AgentSession _session;
    private readonly List<Packet> _out = [];
    private readonly List<(long Due, Action Run)> _timers = [];
    private readonly Dictionary<uint, Mob> _mobs = [];
    private readonly Dictionary<uint, Npc> _npcs = [];
    private readonly Dictionary<uint, Drop> _drops = [];
    private readonly Dictionary<uint, long> _cooldowns = [];
    private readonly uint _uid;
    private uint _nextUid = 0x00010000, _actionId = 1, _buffToken = 1;
    private float _toX, _toY;
    private long _moveStart;
    private int _seq;
    private uint? _selected, _talking, _storageNpc;
    private long _potionReady;
    private byte _motion;
    private bool _dead, _ready, _loading;
    private int _arrivals;

    public World(StandIn server, PlayerState player, AgentSession session)
    {
        (_server, _worldFile, _player, _session) = (server, server.World, player, session);
        // Each World numbers its own character, NPCs, monsters and drops from 0x00010000 and
        // builds them from the world file, so other sessions never see this world's monsters or
        // drops and may reuse the same ids. The game's agent server, unlike this stub, keeps one
        // shared world for all its players.
        _uid = _nextUid++;
        if (_player.Hp <= 0) (_player.Hp, _player.X, _player.Y) = (Math.Max(1, _player.MaxHp / 2), _worldFile.Town.X, _worldFile.Town.Y);
        foreach (var n in _worldFile.Npcs) { var uid = _nextUid++; _npcs[uid] = new Npc(uid, _worldFile.Char(n.Ref), n); }
        foreach (var s in _worldFile.Monsters)
            for (int i = 0; i < s.Count; i++)
            {
                // Canavarlar doğma noktasının çevresine eşit aralıkla dizilir; yeniden doğan aynı yere gelir.
                double a = 2 * Math.PI * i / s.Count;
                var mob = new Mob(_nextUid++, _worldFile.Char(s.Ref), s, s.X + s.Radius * (float)Math.Cos(a), s.Y + s.Radius * (float)Math.Sin(a));
                _mobs[mob.Uid] = mob;
            }
    }

    public bool Closed { get; private set; }
    private static long Now => Environment.TickCount64;

    public void Send(Packet packet) => _out.Add(packet);

    public IReadOnlyList<Packet> TakeOutgoing()
    {
        var packets = _out.ToArray();
        _out.Clear();
        return packets;
    }

    private void After(long delayMs, Action run) => _timers.Add((Now + delayMs, run));

    /// <summary>Zamanı gelen işleri ve canavarların saldırılarını yürütür; oturum döngüsü sık sık çağırır.</summary>
    public void Tick()
    {
        for (int i = 0; i < _timers.Count;)
        {
            if (_timers[i].Due > Now) { i++; continue; }
            var run = _timers[i].Run;
            _timers.RemoveAt(i);
            run();
        }
        if (_ready) MonstersAct();
    }

    // ---- konum -----------------------------------------------------------------------------

    /// <summary>Dünya koordinatı → bölge ve bölge içi ofset (onda bir birim); istemcinin GamePosition hesabının tersi.</summary>
    private static (ushort Region, float X, float Y) Region(float x, float y)
    {
        int rx = (int)MathF.Floor(x / 192f) + 135, ry = (int)MathF.Floor(y / 192f) + 92;
        return ((ushort)(rx | ry << 8), (x - (rx - 135) * 192f) * 10f, (y - (ry - 92) * 192f) * 10f);
    }

    private static (float X, float Y) WorldOf(ushort region, float x, float y) => (region & 0x8000) != 0
        ? (x / 10f, y / 10f)
        : (((region & 0xFF) - 135) * 192f + x / 10f, ((region >> 8) - 92) * 192f + y / 10f);

    private static float Distance(float x1, float y1, float x2, float y2) => MathF.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));

    private static Packet WritePosition(Packet p, float x, float y)
    {
        var (region, ox, oy) = Region(x, y);
        return p.WriteUShort(region).WriteFloat(ox).WriteFloat(0).WriteFloat(oy).WriteShort(0);
    }

    private float RunSpeed => _player.Def.RunSpeed / 10f;

    /// <summary>Karakterin şimdiki yeri; yürüyüşte kaynaktan hedefe koşu hızıyla ilerler.</summary>
    private (float X, float Y) Position()
    {
        if (_moveStart == 0) return (_player.X, _player.Y);
        float total = Distance(_player.X, _player.Y, _toX, _toY), done = RunSpeed * (Now - _moveStart) / 1000f;
        if (done >= total) { (_player.X, _player.Y, _moveStart) = (_toX, _toY, 0); return (_player.X, _player.Y); }
        float t = done / total;
        return (_player.X + (_toX - _player.X) * t, _player.Y + (_toY - _player.Y) * t);
    }

    /// <summary>0xB021: [uid][1][hedef bölge, s16 x, s16 yükseklik, s16 y][1][kaynak bölge, s16 x×10, f32 yükseklik, s16 y×10].</summary>
    private static Packet Movement(uint uid, ReadOnlySpan<byte> destination, float fromX, float fromY)
    {
        var (region, ox, oy) = Region(fromX, fromY);
        return new Packet(0xB021).WriteUInt(uid).WriteByte(1).WriteBytes(destination).WriteByte(1)
            .WriteUShort(region).WriteShort((short)MathF.Round(ox * 10)).WriteFloat(0).WriteShort((short)MathF.Round(oy * 10));
    }

    private static byte[] Destination(float x, float y)
    {
        var (region, ox, oy) = Region(x, y);
        return new Packet(0).WriteUShort(region).WriteShort((short)MathF.Round(ox)).WriteShort(0).WriteShort((short)MathF.Round(oy)).GetBytes();
    }

    /// <summary>Karakteri sunucu kendisi yürütür (hedefe ya da eşyaya yaklaşma); varış süresini döndürür.</summary>
    private long WalkTo(float x, float y, float stopShort = 0)
    {
        var (cx, cy) = Position();
        float d = Distance(cx, cy, x, y);
        if (d <= stopShort + 0.1f) return 0;
        float t = (d - stopShort) / d;
        (_player.X, _player.Y, _toX, _toY, _moveStart) = (cx, cy, cx + (x - cx) * t, cy + (y - cy) * t, Now);
        Send(Movement(_uid, Destination(_toX, _toY), cx, cy));
        return (long)((d - stopShort) / RunSpeed * 1000);
    }

    // ---- paket kurucular ----------------------------------------------------------------------

    private static Packet WriteState(Packet p, bool alive, byte motion, float walk, float run) =>
        p.WriteByte(alive ? (byte)1 : (byte)2).WriteByte(0).WriteByte(motion).WriteByte(0).WriteByte(0)
            .WriteFloat(walk).WriteFloat(run).WriteFloat(run * 2).WriteByte(0);

    /// <summary>Eşya kaydı (yer baytı olmadan): kira türü 0, kimlik; kuşanılırda artı, varyans, dayanıklılık, boş efsun ve
    /// dört boş bağ listesi; yığılırda u16 adet.</summary>
    private static Packet WriteItem(Packet p, Item item)
    {
        var r = item.Ref;
        p.WriteUInt(0).WriteUInt(r.Id);
        if (r.IsEquip)
        {
            p.WriteByte(item.Plus).WriteULong(0).WriteUInt(item.Durability).WriteByte(0);
            for (byte k = 1; k <= 4; k++) p.WriteByte(k).WriteByte(0);
        }
        else if (r.IsStackable)
        {
            p.WriteUShort((ushort)item.Amount);
            if (r.T3 == 11 && r.T4 is 1 or 2) p.WriteByte(0);
            else if (r.T3 == 14 && r.T4 == 2) p.WriteByte(0);
            if (r.T3 == 8) p.WriteString("");
        }
        return p;
    }

    private static Packet WriteItems(Packet p, byte capacity, SortedDictionary<byte, Item> items)
    {
        p.WriteByte(capacity).WriteByte((byte)items.Count);
        foreach (var item in items.Values) WriteItem(p.WriteByte(item.Slot), item);
        return p;
    }

    /// <summary>0x3013 gövdesi: başlık (zaman, model, boy, seviye, azami seviye), puanlar, HP/MP, envanter, uzmanlıklar,
    /// beceriler, görevler, benzersiz kimlik, konum, durum, ad, iş alanları, FF FF00 FF00 işareti, JID.</summary>
    private byte[] CharacterData()
    {
        var c = _player.Def;
        var packet = new Packet(0x3013).WriteUInt((uint)Environment.TickCount).WriteUInt(c.Model).WriteByte(c.Scale)
            .WriteByte(_player.Level).WriteByte(_player.Level).WriteULong((ulong)_player.Exp).WriteUInt(0).WriteULong(_player.Gold)
            .WriteUInt(_player.SkillPoints).WriteUShort(_player.StatPoints).WriteByte(_player.Berserk).WriteUInt(0).WriteInt(_player.Hp).WriteInt(_player.Mp)
            .WriteByte(0).WriteByte(0).WriteUShort(0).WriteUInt(0).WriteByte(0).WriteByte(0)
            .WriteByte(0).WriteUInt(0).WriteByte(0).WriteUInt(0).WriteByte(0).WriteUShort(0);
        WriteItems(packet, c.InventoryCapacity, _player.Inventory);
        packet.WriteByte(5).WriteByte(0).WriteByte(0).WriteByte(0).WriteByte(0);
        foreach (var (id, level) in _player.Masteries) packet.WriteByte(1).WriteUInt(id).WriteByte(level);
        packet.WriteByte(2).WriteByte(0);
        foreach (var skill in c.Skills) packet.WriteByte(1).WriteUInt(skill).WriteBool(true);
        packet.WriteByte(2).WriteUShort(0).WriteByte(0).WriteByte(0).WriteUInt(0).WriteUInt(_uid);
        var (x, y) = Position();
        WritePosition(packet, x, y).WriteBool(false).WriteByte(0).WriteByte(0).WriteShort(0);
        WriteState(packet, !_dead, _motion, c.WalkSpeed, c.RunSpeed).WriteString(c.Name).WriteString("")
            .WriteByte(0).WriteByte(0).WriteByte(0).WriteByte(1).WriteULong(0).WriteByte(0).WriteBool(false).WriteBool(false).WriteByte(0)
            .WriteUInt(0).WriteByte(0).WriteByte(0);
        return packet.WriteByte(0xFF).WriteUShort(0xFF).WriteUShort(0xFF).WriteULong(0).WriteUInt(c.Jid).WriteBool(false).GetBytes();
    }

    /// <summary>0x34A5, 4000 baytlık 0x3013 parçaları, 0x34A6.</summary>
    public void SendCharacterData()
    {
        var data = CharacterData();
        Send(new Packet(0x34A5));
        for (int i = 0; i < data.Length; i += 4000)
            Send(new Packet(0x3013).WriteBytes(data.AsSpan(i, Math.Min(4000, data.Length - i))));
        Send(new Packet(0x34A6));
    }

    private static Packet WriteMob(Packet p, Mob m)
    {
        WritePosition(p.WriteUInt(m.Ref.Id).WriteUInt(m.Uid), m.X, m.Y).WriteBool(false).WriteByte(0).WriteByte(0).WriteShort(0);
        WriteState(p, !m.Dead, 0, m.Ref.WalkSpeed, m.Ref.RunSpeed).WriteByte(0).WriteByte(0).WriteUInt(0);
        return m.Ref.T4 is 2 or 3 ? p.WriteByte(0) : p;
    }

    private static Packet WriteNpc(Packet p, Npc n)
    {
        WritePosition(p.WriteUInt(n.Ref.Id).WriteUInt(n.Uid), n.Def.X, n.Def.Y).WriteBool(false).WriteByte(0).WriteByte(0).WriteShort(0);
        return WriteState(p, true, 0, n.Ref.WalkSpeed, n.Ref.RunSpeed).WriteByte(0);
    }

    private static Packet WriteDrop(Packet p, Drop d)
    {
        p.WriteUInt(d.Ref.Id);
        if (d.Ref.IsEquip) p.WriteByte(d.Plus);
        else if (d.Ref.IsGold) p.WriteUInt((uint)d.Amount);
        else if (d.Ref.IsStackable && d.Ref.T3 is 8 or 9) p.WriteString("");
        WritePosition(p.WriteUInt(d.Uid), d.X, d.Y).WriteBool(d.OwnerJid is not null);
        if (d.OwnerJid is { } jid) p.WriteUInt(jid);
        return p.WriteByte(0);
    }

    /// <summary>Grup görünmesi: 0x3017 [1][u64 adet], kayıt başına bir 0x3019, 0x3018.</summary>
    private void SpawnAll()
    {
        var records = new List<Packet>();
        records.AddRange(_npcs.Values.Select(n => WriteNpc(new Packet(0x3019), n)));
        records.AddRange(_mobs.Values.Where(m => !m.Dead).Select(m => WriteMob(new Packet(0x3019), m)));
        records.AddRange(_drops.Values.Select(d => WriteDrop(new Packet(0x3019), d)));
        Send(new Packet(0x3017).WriteByte(1).WriteULong((ulong)records.Count));
        records.ForEach(Send);
        Send(new Packet(0x3018));
    }

    private static Packet Status(uint uid, int? hp, int? mp)
    {
        var p = new Packet(0x3057).WriteUInt(uid).WriteUShort(0).WriteByte((byte)((hp is null ? 0 : 1) | (mp is null ? 0 : 2)));
        if (hp is { } h) p.WriteInt(h);
        if (mp is { } m) p.WriteInt(m);
        return p;
    }

    private static Packet State(uint uid, byte kind, byte value) => new Packet(0x30BF).WriteUInt(uid).WriteByte(kind).WriteByte(value);

    private Packet Gold() => new Packet(0x304E).WriteByte(1).WriteULong(_player.Gold);

    /// <summary>0x303D: fiziksel/büyü saldırı, savunmalar, isabet, blok, azami HP/MP, STR, INT.</summary>
    private Packet Stats() => new Packet(0x303D).WriteUInt((uint)_player.Attack).WriteUInt((uint)_player.Attack).WriteUInt((uint)_player.Attack)
        .WriteUInt((uint)_player.Attack).WriteUShort((ushort)_player.Defense).WriteUShort((ushort)_player.Defense).WriteUShort(100).WriteUShort(100)
        .WriteInt(_player.MaxHp).WriteInt(_player.MaxMp).WriteUShort(_player.Str).WriteUShort(_player.Int);

    /// <summary>0xB070: [1][1][0][beceri][yapan][eylem][0][hedef][0][ayrıntı]; vuruşta ayrıntı 1 ve tek satır:
    /// [1][1][hedef][etki 0x01, öldürdüyse 0x81][0][3 bayt hasar][i32 0].</summary>
    private static Packet Cast(uint skill, uint executor, uint action, uint target, int? damage, bool kill)
    {
        var p = new Packet(0xB070).WriteByte(1).WriteByte(1).WriteByte(0).WriteUInt(skill).WriteUInt(executor).WriteUInt(action)
            .WriteUInt(0).WriteUInt(target).WriteByte(0).WriteByte(damage is null ? (byte)0 : (byte)1);
        if (damage is { } dmg)
            p.WriteByte(1).WriteByte(1).WriteUInt(target).WriteByte(kill ? (byte)0x81 : (byte)0x01).WriteByte(0)
                .WriteByte((byte)dmg).WriteByte((byte)(dmg >> 8)).WriteByte((byte)(dmg >> 16)).WriteInt(0);
        return p;
    }

    private static Packet CastRejected(byte code) => new Packet(0xB070).WriteByte(2).WriteByte(code);
    private static Packet ActionAck() => new Packet(0xB074).WriteByte(1).WriteByte(1);
    private static Packet ActionRejected(ushort code) => new Packet(0xB074).WriteByte(2).WriteUShort(code);
    private static Packet ActionEnd() => new Packet(0xB074).WriteByte(2).WriteByte(0);
    private static Packet Reply(ushort opcode, ushort error) => new Packet(opcode).WriteByte(2).WriteUShort(error);

    // ---- istemci paketleri -----------------------------------------------------------------------

    public void Handle(Packet p)
    {
        switch (p.Opcode)
        {
            case 0x2002: break;
            case 0x3012: Ready(); break;
            case 0x34B6: if (_loading) ArriveInTown(); break;
            case 0x7005: Logout(p.ReadByte()); break;
            case 0x3053: Revive(p.ReadByte()); break;
            case 0x7021: Move(p); break;
            case 0x7045: Select(p.ReadUInt()); break;
            case 0x704B: Deselect(p.ReadUInt()); break;
            case 0x7046: Talk(p.ReadUInt(), p.ReadByte()); break;
            case 0x7038: OpenStorage(p.ReadUInt()); break;
            case 0x7074: Action(p); break;
            case 0x704C: UseItem(p.ReadByte(), p.ReadInt()); break;
            case 0x7034: Send(Inventory(p)); break;
            case 0x7025: Chat(p); break;
            case 0x704F: Sit(p.ReadByte()); break;
            case 0x70A7: Berserk(); break;
            case 0x7050 or 0x7051: IncreaseStat(p.Opcode == 0x7050); break;
            case 0x70A2: LevelMastery(p.ReadUInt()); break;
            case 0x703E: Repair(p.ReadUInt(), p.ReadByte(), p.Remaining > 0 ? p.ReadByte() : null); break;
            case 0x706C: Send(new Packet(0xB06C).WriteByte(1).WriteByte(p.ReadByte()).WriteByte(1).WriteByte(0)); break;
            // Parti, pet ve ayrılma isteklerine oyun da ayrıca yanıt vermez; bu dünyada ne parti ne pet var.
            case 0x3080 or 0x7061 or 0x7063 or 0x70C6 or 0x7116: break;
            default:
                Console.WriteLine($"[Agent] {_player.Def.Name}: desteklenmeyen paket 0x{p.Opcode:X4} {p.ToHex(24)}");
                // Bu dünyada karşılığı olmayan istek (parti daveti, ışınlanma, tezgâh, guild deposu...) oyunun yanıt
                // opcode'uyla reddedilir.
                if ((p.Opcode & 0xF000) == 0x7000) Send(Reply((ushort)(p.Opcode + 0x4000), NotAllowed));
                break;
        }
    }

    /// <summary>İstemci hazır (0x3012): istatistikler ve çevredeki her şeyin grup görünmesi.</summary>
    private void Ready()
    {
        if (_ready) return;
        (_ready, _loading) = (true, false);
        Send(Stats());
        SpawnAll();
    }

    private void Logout(byte mode)
    {
        if (mode is not (1 or 2)) { Send(Reply(0xB005, NotAllowed)); return; }
        Send(new Packet(0xB005).WriteByte(1).WriteByte(_worldFile.Rules.LogoutSeconds));
        After(_worldFile.Rules.LogoutSeconds * 1000L, () => { Send(new Packet(0x300A)); Closed = true; });
    }

    private void Move(Packet p)
    {
        if (_dead || _loading) return;
        _seq++;
        var (cx, cy) = Position();
        if (p.ReadByte() != 1)
        {
            // Yön hareketi bu dünyada karakteri durdurur: yanıt [uid][0][0][açı] ve kaynak konum.
            p.ReadByte();
            short angle = p.ReadShort();
            (_player.X, _player.Y, _moveStart) = (cx, cy, 0);
            var (region, ox, oy) = Region(cx, cy);
            Send(new Packet(0xB021).WriteUInt(_uid).WriteByte(0).WriteByte(0).WriteShort(angle).WriteByte(1).WriteUShort(region)
                .WriteShort((short)MathF.Round(ox * 10)).WriteFloat(0).WriteShort((short)MathF.Round(oy * 10)));
            return;
        }
        var destination = p.PayloadSpan[1..];
        ushort to = p.ReadUShort();
        float rx, ry;
        if ((to & 0x8000) != 0) { rx = p.ReadInt(); p.ReadInt(); ry = p.ReadInt(); }
        else { rx = p.ReadShort(); p.ReadShort(); ry = p.ReadShort(); }
        var (x, y) = WorldOf(to, rx, ry);
        (_player.X, _player.Y, _toX, _toY, _moveStart) = (cx, cy, x, y, Now);
        Send(Movement(_uid, destination, cx, cy));
    }

    private void Select(uint uid)
    {
        var reply = new Packet(0xB045);
        if (_mobs.TryGetValue(uid, out var mob) && !mob.Dead) Send(reply.WriteByte(1).WriteUInt(uid).WriteBool(true).WriteInt(mob.Hp));
        else if (_npcs.ContainsKey(uid)) Send(reply.WriteByte(1).WriteUInt(uid).WriteBool(false));
        else { Send(Reply(0xB045, NoItem)); return; }
        _selected = uid;
    }

    private void Deselect(uint uid)
    {
        if (uid != _selected && uid != _talking) { Send(Reply(0xB04B, NoItem)); return; }
        (_selected, _talking) = (uid == _selected ? null : _selected, uid == _talking ? null : _talking);
        if (uid == _storageNpc) _storageNpc = null;
        Send(new Packet(0xB04B).WriteByte(1));
    }

    private void Talk(uint uid, byte option)
    {
        if (!_npcs.TryGetValue(uid, out var npc) || !npc.Def.Talk.Contains(option)) { Send(Reply(0xB046, NoNpc)); return; }
        _talking = uid;
        // Depo seçeneği (3) depo penceresini açar; depo verisi (0x7038) oturumda bir kez istenir.
        if (option == 3) _storageNpc = uid;
        Send(new Packet(0xB046).WriteByte(1).WriteByte(option));
    }

    /// <summary>0x7038 → 0x3047 [u64 depo altını], 0x3049 [kapasite][adet][eşyalar], 0x3048. Depo seçeneği (3) olmayan
    /// NPC'ye yanıt yoktur.</summary>
    private void OpenStorage(uint uid)
    {
        if (!_npcs.TryGetValue(uid, out var npc) || !npc.Def.Talk.Contains(3)) return;
        _storageNpc = uid;
        Send(new Packet(0x3047).WriteULong(_player.StorageGold));
        Send(WriteItems(new Packet(0x3049), _worldFile.Rules.StorageCapacity, _player.Storage));
        Send(new Packet(0x3048));
    }

    // ---- saldırı, beceri, toplama -----------------------------------------------------------------

    private void Action(Packet p)
    {
        byte kind = p.ReadByte();
        if (kind == 2)
        {
            // İptal: yanıt yok; süren eylem biter.
            _seq++;
            Send(ActionEnd());
            return;
        }
        if (kind != 1) return;
        switch (p.ReadByte())
        {
            case 1: p.ReadByte(); StartAttack(p.ReadUInt(), _worldFile.Rules.NormalAttackSkill, true); break;
            case 2: p.ReadByte(); Pickup(p.ReadUInt()); break;
            case 4:
                uint skill = p.ReadUInt();
                uint? target = p.ReadByte() == 1 ? p.ReadUInt() : null;
                if (_worldFile.Skill(skill) is { BuffMs: > 0 } buff) CastBuff(buff);
                else StartAttack(target ?? 0, skill, false);
                break;
            default: Send(ActionRejected(NotAllowed)); break;
        }
    }

    /// <summary>Hedef canlı bir canavar, beceri karakterde ve MP yeterli olmalı; yoksa 0xB070 [2][kod]. Kabulde
    /// 0xB074 [1][1]; menzil dışındaki hedefe sunucu karakteri yürütür, sonra vurur.</summary>
    private void StartAttack(uint target, uint skillId, bool normal)
    {
        var skill = _worldFile.Skill(skillId);
        if (_dead || _loading || skill is null || (!normal && !_player.Def.Skills.Contains(skillId)) || skill.Mp > _player.Mp)
        { Send(CastRejected(SkillUnusable)); return; }
        if (!_mobs.TryGetValue(target, out var mob) || mob.Dead) { Send(CastRejected(InvalidTarget)); return; }
        if (_cooldowns.GetValueOrDefault(skillId) > Now) { Send(CastRejected(SkillBusy)); return; }
        _cooldowns[skillId] = Now + skill.CooldownMs;
        Send(ActionAck());
        Hit(mob, skill, normal, ++_seq);
    }

    private void Hit(Mob mob, RefSkillDef skill, bool repeat, int seq)
    {
        if (seq != _seq || _dead) return;
        if (mob.Dead || !_mobs.ContainsKey(mob.Uid)) { Send(ActionEnd()); return; }
        var (x, y) = Position();
        if (Distance(x, y, mob.X, mob.Y) > skill.Range)
        {
            After(WalkTo(mob.X, mob.Y, skill.Range * 0.8f), () => Hit(mob, skill, repeat, seq));
            return;
        }
        if (skill.Mp > _player.Mp) { Send(CastRejected(SkillUnusable)); return; }
        if (skill.Mp > 0) { _player.Mp -= skill.Mp; Send(Status(_uid, null, _player.Mp)); }
        int damage = Math.Max(1, _player.Attack * Math.Max(skill.Damage, 1) / 100 - mob.Ref.Defense);
        mob.Hp = Math.Max(0, mob.Hp - damage);
        mob.Aggro = true;
        uint action = _actionId++;
        Send(Cast(skill.Id, _uid, action, mob.Uid, damage, mob.Hp == 0));
        Send(Status(mob.Uid, mob.Hp, null));
        Send(new Packet(0xB071).WriteByte(1).WriteUInt(action).WriteUInt(mob.Uid).WriteByte(0));
        if (mob.Hp == 0) { Kill(mob); Send(ActionEnd()); }
        else if (repeat) After(_player.Def.AttackMs, () => Hit(mob, skill, true, seq));
    }

    /// <summary>Kendine buff: 0xB074 [1][1], 0xB070 (hedef karakter), 0xB0BD [uid][beceri][jeton]; süre dolunca 0xB072 [1][jeton].</summary>
    private void CastBuff(RefSkillDef skill)
    {
        if (_dead || _loading || !_player.Def.Skills.Contains(skill.Id) || skill.Mp > _player.Mp) { Send(CastRejected(SkillUnusable)); return; }
        if (_cooldowns.GetValueOrDefault(skill.Id) > Now) { Send(CastRejected(SkillBusy)); return; }
        _cooldowns[skill.Id] = Now + skill.CooldownMs;
        _player.Mp -= skill.Mp;
        uint token = _buffToken++, action = _actionId++;
        Send(ActionAck());
        Send(Cast(skill.Id, _uid, action, _uid, null, false));
        Send(Status(_uid, null, _player.Mp));
        Send(new Packet(0xB0BD).WriteUInt(_uid).WriteUInt(skill.Id).WriteUInt(token));
        After(skill.BuffMs, () => Send(new Packet(0xB072).WriteByte(1).WriteUInt(token)));
    }

    /// <summary>Ölüm: 0x30BF [uid][0][2], 0x3056 [uid][i64 EXP], berserk puanı; düşenler hemen yere gelir, ceset
    /// CorpseMs sonra kalkar (0x3016), canavar RespawnSeconds sonra aynı yerde yeni kimlikle doğar.</summary>
    private void Kill(Mob mob)
    {
        mob.Dead = true;
        mob.Aggro = false;
        Send(State(mob.Uid, 0, 2));
        _player.Exp += mob.Ref.Exp;
        Send(new Packet(0x3056).WriteUInt(mob.Uid).WriteULong((ulong)mob.Ref.Exp));
        if (_player.Berserk < 5) Send(new Packet(0x304E).WriteByte(4).WriteByte(++_player.Berserk));
        for (int i = 0; i < mob.Spawn.Drops.Count; i++)
        {
            var drop = mob.Spawn.Drops[i];
            SpawnDrop(_worldFile.Item(drop.Item), drop.Amount, drop.Plus, mob.X + i, mob.Y, _player.Def.Jid, mob.Uid);
        }
        After(_worldFile.Rules.CorpseMs, () =>
        {
            _mobs.Remove(mob.Uid);
            Send(new Packet(0x3016).WriteUInt(mob.Uid));
            After(mob.Spawn.RespawnSeconds * 1000L, () =>
            {
                var born = new Mob(_nextUid++, mob.Ref, mob.Spawn, mob.HomeX, mob.HomeY);
                _mobs[born.Uid] = born;
                if (_ready) Send(WriteMob(new Packet(0x3015), born).WriteByte(0));
            });
        });
    }

    /// <summary>Tek görünme 0x3015 (kayıt + [0][düşüren uid]); DropMs sonra kalkar.</summary>
    private void SpawnDrop(RefItemDef reference, int amount, byte plus, float x, float y, uint? owner, uint droppedBy)
    {
        var drop = new Drop(_nextUid++, reference, amount, plus, x, y, owner, droppedBy);
        _drops[drop.Uid] = drop;
        if (_ready) Send(WriteDrop(new Packet(0x3015), drop).WriteByte(0).WriteUInt(droppedBy));
        After(_worldFile.Rules.DropMs, () => { if (_drops.Remove(drop.Uid)) Send(new Packet(0x3016).WriteUInt(drop.Uid)); });
    }

    /// <summary>Toplama: eşya PickupRange içinde ve çantada yer olmalı, yoksa 0xB074 [2][u16 kod]. Kabulde [1][1];
    /// karakter eşyaya yürür, sonra 0xB034 [1][6][yer][eşya kaydı] (altında [254][u32 miktar] ve 0x304E), 0x3016, 0xB074 [2][0].</summary>
    private void Pickup(uint uid)
    {
        var (x, y) = Position();
        if (_dead || _loading || !_drops.TryGetValue(uid, out var drop) || Distance(x, y, drop.X, drop.Y) > _worldFile.Rules.PickupRange)
        { Send(ActionRejected(NoItem)); return; }
        if (!drop.Ref.IsGold && SlotFor(drop.Ref, drop.Amount) is null) { Send(ActionRejected(NoRoom)); return; }
        Send(ActionAck());
        int seq = ++_seq;
        After(WalkTo(drop.X, drop.Y, 0.5f), () =>
        {
            if (seq != _seq || !_drops.ContainsKey(uid)) { Send(ActionEnd()); return; }
            var reply = new Packet(0xB034).WriteByte(1).WriteByte(6);
            if (drop.Ref.IsGold)
            {
                _player.Gold += (ulong)drop.Amount;
                Send(reply.WriteByte(254).WriteUInt((uint)drop.Amount));
                Send(Gold());
            }
            else if (SlotFor(drop.Ref, drop.Amount) is { } slot)
            {
                var item = Place(drop.Ref, slot, drop.Amount, drop.Plus);
                Send(WriteItem(reply.WriteByte(slot), item));
            }
            else { Send(ActionRejected(NoRoom)); return; }
            _drops.Remove(uid);
            Send(new Packet(0x3016).WriteUInt(uid));
            Send(ActionEnd());
        });
    }

    /// <summary>Aynı eşyanın sığan yığını, yoksa ilk boş çanta yeri.</summary>
    private byte? SlotFor(RefItemDef reference, int amount)
    {
        if (reference.IsStackable)
            foreach (var item in _player.Inventory.Values)
                if (item.Slot >= FirstBagSlot && item.Ref == reference && item.Amount + amount <= reference.MaxStack) return item.Slot;
        foreach (var free in FreeSlots()) return free;
        return null;
    }

    private IEnumerable<byte> FreeSlots() =>
        Enumerable.Range(FirstBagSlot, Math.Max(0, _player.Def.InventoryCapacity - FirstBagSlot)).Select(i => (byte)i).Where(s => !_player.Inventory.ContainsKey(s));

    private Item Place(RefItemDef reference, byte slot, int amount, byte plus)
    {
        if (_player.Inventory.TryGetValue(slot, out var stack)) { stack.Amount += amount; return stack; }
        return _player.Inventory[slot] = new Item(reference, slot, amount, plus);
    }

    // ---- canavarlar --------------------------------------------------------------------------

    /// <summary>Saldırgan canavar AggroRange içinde, saldırılan canavar her yerde karaktere yürür ve AttackMs aralıkla vurur:
    /// 0xB070 (yapan canavar, hedef karakter) ve karakterin HP'si 0x3057; HP 0'da karakter ölür.</summary>
    private void MonstersAct()
    {
        if (_dead || _loading) return;
        var (x, y) = Position();
        foreach (var mob in _mobs.Values.Where(m => !m.Dead))
        {
            float d = Distance(x, y, mob.X, mob.Y);
            if (!mob.Aggro && mob.Ref.Aggressive && d <= _worldFile.Rules.AggroRange) mob.Aggro = true;
            if (!mob.Aggro || mob.NextAttack > Now) continue;
            if (d > _worldFile.Rules.LeashRange) { mob.Aggro = false; continue; }
            if (d > 2)
            {
                float t = (d - 1) / d;
                var (tx, ty) = (mob.X + (x - mob.X) * t, mob.Y + (y - mob.Y) * t);
                Send(Movement(mob.Uid, Destination(tx, ty), mob.X, mob.Y));
                mob.NextAttack = Now + (long)((d - 1) / Math.Max(1f, mob.Ref.RunSpeed / 10f) * 1000);
                (mob.X, mob.Y) = (tx, ty);
                continue;
            }
            int damage = Math.Max(1, mob.Ref.Attack - _player.Defense);
            _player.Hp = Math.Max(0, _player.Hp - damage);
            mob.NextAttack = Now + mob.Ref.AttackMs;
            Send(Cast(_worldFile.Rules.MonsterAttackSkill, mob.Uid, _actionId++, _uid, damage, _player.Hp == 0));
            Send(Status(_uid, _player.Hp, null));
            if (_player.Hp == 0) { Die(); return; }
        }
    }

    private void Die()
    {
        _dead = true;
        _seq++;
        _moveStart = 0;
        foreach (var mob in _mobs.Values) mob.Aggro = false;
        Send(State(_uid, 0, 2));
    }

    /// <summary>0x3053 [tür]: 1 kasabada, diğerleri yerinde dirilir; HP yarıya gelir.</summary>
    private void Revive(byte kind)
    {
        if (!_dead) return;
        (_dead, _player.Hp) = (false, Math.Max(1, _player.MaxHp / 2));
        Send(State(_uid, 0, 1));
        Send(Status(_uid, _player.Hp, null));
        if (kind == 1) GoToTown();
    }

    // ---- eşya kullanma ve kasaba ---------------------------------------------------------------

    /// <summary>0x704C [yer][tür kimliği]: yer dolu ve tür kimliği eşyanınkiyle aynı olmalı, eşya kullanılır olmalı
    /// (HP/MP iksiri ya da dönüş parşömeni), iksir beklemesi geçmiş olmalı; yoksa 0xB04C [2][u16 kod]. Kabulde
    /// [1][yer][u16 kalan][i32 tür kimliği], ardından HP/MP 0x3057 ya da kasabaya dönüş.</summary>
    private void UseItem(byte slot, int tid)
    {
        if (_dead || _loading || !_player.Inventory.TryGetValue(slot, out var item) || item.Ref.Tid != tid) { Send(Reply(0xB04C, NoItem)); return; }
        var r = item.Ref;
        bool potion = r.Heal > 0 || r.HealMp > 0;
        if (!potion && r.TownMs <= 0) { Send(Reply(0xB04C, NotAllowed)); return; }
        if (potion && _potionReady > Now) { Send(Reply(0xB04C, SkillBusy)); return; }
        if (potion) _potionReady = Now + _worldFile.Rules.PotionCooldownMs;
        if (--item.Amount <= 0) _player.Inventory.Remove(slot);
        Send(new Packet(0xB04C).WriteByte(1).WriteByte(slot).WriteUShort((ushort)Math.Max(0, item.Amount)).WriteInt(tid));
        if (potion)
        {
            (_player.Hp, _player.Mp) = (Math.Min(_player.MaxHp, _player.Hp + r.Heal), Math.Min(_player.MaxMp, _player.Mp + r.HealMp));
            Send(Status(_uid, r.Heal > 0 ? _player.Hp : null, r.HealMp > 0 ? _player.Mp : null));
        }
        else
        {
            int seq = ++_seq;
            After(r.TownMs, () => { if (seq == _seq) GoToTown(); });
        }
    }

    /// <summary>Kasabaya ışınlanma: 0x34B5; istemcinin 0x34B6'sıyla (ya da 3 sn sonra) kasabadaki karakter verisi,
    /// ardından 0x3012 ile (ya da 2 sn sonra) görünmeler.</summary>
    private void GoToTown()
    {
        _seq++;
        (_loading, _ready, _moveStart, _selected, _talking, _storageNpc) = (true, false, 0, null, null, null);
        foreach (var mob in _mobs.Values) mob.Aggro = false;
        Send(new Packet(0x34B5));
        int arrival = ++_arrivals;
        After(3000, () => { if (_loading && arrival == _arrivals) ArriveInTown(); });
    }

    private void ArriveInTown()
    {
        (_player.X, _player.Y, _loading) = (_worldFile.Town.X, _worldFile.Town.Y, false);
        SendCharacterData();
        int arrival = _arrivals;
        After(2000, () => { if (arrival == _arrivals) Ready(); });
    }

    // ---- envanter ---------------------------------------------------------------------------

    /// <summary>0x7034 → 0xB034 [1][işlem][istekteki alanlar] ya da [2][u16 kod]: 0 çantada taşı, 2 depoya koy,
    /// 3 depodan al, 7 yere at, 8 NPC'den al (+ yerleşen çanta yerleri, 0x304E), 9 NPC'ye sat (+ kazanç, 0x304E).</summary>
    private Packet Inventory(Packet p)
    {
        byte op = p.ReadByte();
        var bag = _player.Inventory;
        var ok = new Packet(0xB034).WriteByte(1).WriteByte(op);
        switch (op)
        {
            case 0:
            {
                byte from = p.ReadByte(), to = p.ReadByte();
                ushort amount = p.ReadUShort();
                if (!bag.TryGetValue(from, out var source) || from == to || to >= _player.Def.InventoryCapacity || amount > source.Amount)
                    return Reply(0xB034, NoItem);
                if (!bag.TryGetValue(to, out var target))
                {
                    if (amount != 0 && amount != source.Amount) { source.Amount -= amount; bag[to] = new Item(source.Ref, to, amount, source.Plus); }
                    else { bag.Remove(from); source.Slot = to; bag[to] = source; }
                }
                else if (target.Ref == source.Ref && target.Amount + amount <= Math.Max(1, target.Ref.MaxStack))
                {
                    target.Amount += amount;
                    if ((source.Amount -= amount) <= 0) bag.Remove(from);
                }
                else { (target.Slot, source.Slot) = (from, to); (bag[from], bag[to]) = (target, source); }
                return ok.WriteByte(from).WriteByte(to).WriteUShort(amount);
            }
            case 2:
            {
                byte from = p.ReadByte(), to = p.ReadByte();
                if (_storageNpc is null || p.ReadUInt() != _storageNpc) return Reply(0xB034, NoNpc);
                if (!bag.Remove(from, out var item)) return Reply(0xB034, NoItem);
                if (to >= _worldFile.Rules.StorageCapacity || _player.Storage.ContainsKey(to)) { bag[from] = item; return Reply(0xB034, NoRoom); }
                item.Slot = to;
                _player.Storage[to] = item;
                return ok.WriteByte(from).WriteByte(to);
            }
            case 3:
            {
                byte from = p.ReadByte(), to = p.ReadByte();
                if (_storageNpc is null || p.ReadUInt() != _storageNpc) return Reply(0xB034, NoNpc);
                if (!_player.Storage.TryGetValue(from, out var item)) return Reply(0xB034, NoItem);
                if (bag.TryGetValue(to, out var stack) && stack.Ref == item.Ref && stack.Amount + item.Amount <= item.Ref.MaxStack) stack.Amount += item.Amount;
                else if (to < FirstBagSlot || to >= _player.Def.InventoryCapacity || bag.ContainsKey(to)) return Reply(0xB034, NoRoom);
                else { item.Slot = to; bag[to] = item; }
                _player.Storage.Remove(from);
                return ok.WriteByte(from).WriteByte(to);
            }
            case 7:
            {
                byte slot = p.ReadByte();
                if (slot < FirstBagSlot || !bag.Remove(slot, out var item)) return Reply(0xB034, NoItem);
                var (x, y) = Position();
                SpawnDrop(item.Ref, item.Amount, item.Plus, x, y, null, _uid);
                return ok.WriteByte(slot);
            }
            case 8:
            {
                byte tab = p.ReadByte(), index = p.ReadByte();
                ushort amount = p.ReadUShort();
                uint npcUid = p.ReadUInt();
                if (!_npcs.TryGetValue(npcUid, out var npc) || npc.Def.Shop.FirstOrDefault(s => s.Tab == tab && s.Slot == index) is not { } entry)
                    return Reply(0xB034, NoNpc);
                var r = _worldFile.Item(entry.Item);
                if (amount == 0 || (r.IsStackable && amount > r.MaxStack)) return Reply(0xB034, NotAllowed);
                var cells = FreeSlots().Take(r.IsStackable ? 1 : amount).ToList();
                if (cells.Count < (r.IsStackable ? 1 : amount)) return Reply(0xB034, NoRoom);
                ulong cost = (ulong)(r.Price * amount);
                if (cost > _player.Gold) return Reply(0xB034, NoGold);
                _player.Gold -= cost;
                foreach (var cell in cells) bag[cell] = new Item(r, cell, r.IsStackable ? amount : 1);
                Send(ok.WriteByte(tab).WriteByte(index).WriteUShort(amount).WriteByte((byte)cells.Count).WriteBytes(cells.ToArray()));
                return Gold();
            }
            case 9:
            {
                byte slot = p.ReadByte();
                ushort amount = p.ReadUShort();
                if (!_npcs.ContainsKey(p.ReadUInt())) return Reply(0xB034, NoNpc);
                if (slot < FirstBagSlot || !bag.TryGetValue(slot, out var item) || amount == 0 || amount > item.Amount) return Reply(0xB034, NoItem);
                ulong gain = (ulong)(item.Ref.SellPrice * amount);
                if ((item.Amount -= amount) <= 0) bag.Remove(slot);
                _player.Gold += gain;
                Send(ok.WriteByte(slot).WriteUShort(amount).WriteUInt((uint)gain).WriteByte(0));
                return Gold();
            }
            default:
                return Reply(0xB034, NotAllowed);
        }
    }

    // ---- sohbet, durum, puanlar -----------------------------------------------------------------

    /// <summary>0x7025 [tür][sıra][0][0]([alıcı])[ileti] → 0xB025 [1][tür][sıra]. Genel sohbet (1) oyundaki diğer
    /// karakterlere 0x3026 [1][uid][ileti] olarak, fısıltı (2) alıcıya (kendine de) 0x3026 [2][gönderen][ileti] olarak
    /// gider; oyunda olmayan alıcıya ve parti/guild kanallarına [2][u16 kod].</summary>
    private void Chat(Packet p)
    {
        byte type = p.ReadByte(), index = p.ReadByte();
        p.ReadByte();
        p.ReadByte();
        string? receiver = type == 2 ? p.ReadString() : null;
        string message = p.ReadString();
        var target = receiver is null ? null : _server.SessionOf(receiver);
        if (type is not (1 or 2) || (type == 2 && target is null))
        {
            Send(Reply(0xB025, type == 2 ? NoItem : NotAllowed).WriteByte(type).WriteByte(index));
            return;
        }
        Send(new Packet(0xB025).WriteByte(1).WriteByte(type).WriteByte(index));
        if (target is not null) target.Deliver(new Packet(0x3026).WriteByte(2).WriteString(_player.Def.Name).WriteString(message));
        else foreach (var other in _server.Sessions().Where(s => s != _session && s.CharacterName is not null))
            other.Deliver(new Packet(0x3026).WriteByte(1).WriteUInt(_uid).WriteString(message));
    }

    /// <summary>0x704F [4] oturur/kalkar, diğer değerler hareket türünü o değere getirir: 0x30BF [uid][1][hareket].</summary>
    private void Sit(byte value)
    {
        if (_dead) return;
        _motion = value == 4 ? (_motion == 4 ? (byte)0 : (byte)4) : value;
        if (_motion == 4) { _seq++; (_player.X, _player.Y) = Position(); _moveStart = 0; }
        Send(State(_uid, 1, _motion));
    }

    /// <summary>0x70A7: berserk puanı 5 ise 0xB0A7 [1], puan 0 (0x304E [4][0]), gövde berserk (0x30BF [uid][4][1])
    /// BerserkMs boyunca; değilse [2][u16 kod].</summary>
    private void Berserk()
    {
        if (_player.Berserk < 5 || _dead) { Send(Reply(0xB0A7, NotAllowed)); return; }
        _player.Berserk = 0;
        Send(new Packet(0xB0A7).WriteByte(1));
        Send(new Packet(0x304E).WriteByte(4).WriteByte(0));
        Send(State(_uid, 4, 1));
        After(_worldFile.Rules.BerserkMs, () => Send(State(_uid, 4, 0)));
    }

    /// <summary>0x7050/0x7051: boş stat puanı varsa STR/INT +1, azami HP/MP +10, yanıt [1] ve yeni 0x303D.</summary>
    private void IncreaseStat(bool strength)
    {
        ushort reply = strength ? (ushort)0xB050 : (ushort)0xB051;
        if (_player.StatPoints == 0) { Send(Reply(reply, NotAllowed)); return; }
        _player.StatPoints--;
        if (strength) { _player.Str++; _player.MaxHp += 10; } else { _player.Int++; _player.MaxMp += 10; }
        Send(new Packet(reply).WriteByte(1));
        Send(Stats());
    }

    /// <summary>0x70A2 [uzmanlık]: uzmanlık karakterde, yeni seviye karakter seviyesini geçmiyor ve MasterySp'deki
    /// bedel karşılanıyorsa 0xB0A2 [1][uzmanlık][yeni seviye] ve 0x304E [2][kalan SP]; değilse [2][u16 kod].</summary>
    private void LevelMastery(uint id)
    {
        int index = _player.Masteries.FindIndex(m => m.Id == id);
        byte next = index < 0 ? (byte)0 : (byte)(_player.Masteries[index].Level + 1);
        uint cost = _worldFile.Rules.MasterySp.GetValueOrDefault(next);
        if (index < 0 || next > _player.Level || cost == 0 || cost > _player.SkillPoints) { Send(Reply(0xB0A2, NotAllowed)); return; }
        _player.SkillPoints -= cost;
        _player.Masteries[index] = (id, next);
        Send(new Packet(0xB0A2).WriteByte(1).WriteUInt(id).WriteByte(next));
        Send(new Packet(0x304E).WriteByte(2).WriteUInt(_player.SkillPoints));
    }

    /// <summary>0x703E [NPC][1][yer] ya da [NPC][2]: onarım yapan NPC'de eksik dayanıklılıklar dolar (her eşya için 0x3052
    /// [yer][u32 dayanıklılık]), yanıt 0xB03E [1]; değilse [2][u16 kod].</summary>
    private void Repair(uint npcUid, byte mode, byte? slot)
    {
        if (!_npcs.TryGetValue(npcUid, out var npc) || !npc.Def.Repair) { Send(Reply(0xB03E, NoNpc)); return; }
        var items = _player.Inventory.Values.Where(i => i.Ref.IsEquip && (mode == 2 || i.Slot == slot)).ToList();
        if (items.Count == 0) { Send(Reply(0xB03E, NoItem)); return; }
        Send(new Packet(0xB03E).WriteByte(1));
        foreach (var item in items.Where(i => i.Durability < i.Ref.Durability))
        {
            item.Durability = item.Ref.Durability;
            Send(new Packet(0x3052).WriteByte(item.Slot).WriteUInt(item.Durability));
        }
    }
}
