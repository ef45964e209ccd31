// Stand-in: oyunun gateway/agent sunucularının yerine geçen yerel sunucunun dünya dosyası. Hesaplar,
// karakterler, referans kayıtları (kimlik ve tür baytları), canavarlar, NPC'ler ve kurallar JSON'dan okunur.
using System.Text.Json;

namespace GameServer;

public sealed class WorldFile
{
    public byte Locale { get; init; }
    public uint Version { get; init; }
    public string AgentHost { get; init; } = "127.0.0.1";
    public List<string> Notices { get; init; } = [];
    public List<ShardDef> Shards { get; init; } = [];
    public List<AccountDef> Accounts { get; init; } = [];
    public PointDef Town { get; init; } = new();
    public RefsDef Refs { get; init; } = new();
    public List<MonsterSpawnDef> Monsters { get; init; } = [];
    public List<NpcDef> Npcs { get; init; } = [];
    public RulesDef Rules { get; init; } = new();

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true,
    };

    public static WorldFile Load(string path) =>
        JsonSerializer.Deserialize<WorldFile>(File.ReadAllText(path), Options)
        ?? throw new InvalidDataException($"Dünya dosyası boş: {path}");

    public RefCharDef Char(uint id) => Refs.Chars.FirstOrDefault(c => c.Id == id)
        ?? throw new InvalidDataException($"Dünya dosyasında {id} kimlikli karakter/canavar/NPC referansı yok.");
    public RefItemDef Item(uint id) => Refs.Items.FirstOrDefault(i => i.Id == id)
        ?? throw new InvalidDataException($"Dünya dosyasında {id} kimlikli eşya referansı yok.");
    public RefSkillDef? Skill(uint id) => Refs.Skills.FirstOrDefault(s => s.Id == id);
}

public sealed record ShardDef(ushort Id, string Name, byte Status);
public sealed record AccountDef(string Username, string Password, List<CharacterDef> Characters);
public sealed record PointDef(float X = 0, float Y = 0);

public sealed class CharacterDef
{
    public string Name { get; init; } = "";
    public uint Model { get; init; }
    public byte Scale { get; init; }
    public byte Level { get; init; } = 1;
    public long Exp { get; init; }
    public ulong Gold { get; init; }
    public uint SkillPoints { get; init; }
    public ushort StatPoints { get; init; }
    public int Hp { get; init; } = 100;
    public int Mp { get; init; } = 100;
    public int MaxHp { get; init; } = 100;
    public int MaxMp { get; init; } = 100;
    public ushort Str { get; init; } = 20;
    public ushort Int { get; init; } = 20;
    public int Attack { get; init; } = 10;
    public int Defense { get; init; }
    public int AttackMs { get; init; } = 1000;
    public float X { get; init; }
    public float Y { get; init; }
    public float WalkSpeed { get; init; } = 16;
    public float RunSpeed { get; init; } = 50;
    public uint Jid { get; init; }
    public byte InventoryCapacity { get; init; } = 49;
    public bool PendingDeletion { get; init; }
    public ulong StorageGold { get; init; }
    public List<MasteryDef> Masteries { get; init; } = [];
    public List<uint> Skills { get; init; } = [];
    public List<ItemDef> Inventory { get; init; } = [];
    public List<ItemDef> Storage { get; init; } = [];
}

public sealed record MasteryDef(uint Id, byte Level);
public sealed record ItemDef(byte Slot, uint Item, int Amount = 1, byte Plus = 0);

public sealed class RefsDef
{
    public List<RefCharDef> Chars { get; init; } = [];
    public List<RefItemDef> Items { get; init; } = [];
    public List<RefSkillDef> Skills { get; init; } = [];
}

/// <summary>Oyuncu modeli (T1=1, T2=1), canavar (1/2/1) ya da NPC (1/2/2).</summary>
public sealed class RefCharDef
{
    public uint Id { get; init; }
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public byte T1 { get; init; } = 1;
    public byte T2 { get; init; }
    public byte T3 { get; init; }
    public byte T4 { get; init; }
    public byte Level { get; init; } = 1;
    public int Hp { get; init; } = 100;
    public int Attack { get; init; } = 5;
    public int Defense { get; init; }
    public int AttackMs { get; init; } = 2000;
    public bool Aggressive { get; init; }
    public long Exp { get; init; }
    public float WalkSpeed { get; init; } = 16;
    public float RunSpeed { get; init; } = 50;
}

/// <summary>Eşya: T2=1 kuşanılır, T2=3 yığılır (T3=5 altın, T3=1 iksir).</summary>
public sealed class RefItemDef
{
    public uint Id { get; init; }
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public byte Cash { get; init; }
    public byte Bionic { get; init; }
    public byte T1 { get; init; } = 3;
    public byte T2 { get; init; }
    public byte T3 { get; init; }
    public byte T4 { get; init; }
    public int MaxStack { get; init; } = 1;
    public long Price { get; init; }
    public long SellPrice { get; init; }
    public uint Durability { get; init; }
    public int Heal { get; init; }
    public int HealMp { get; init; }
    /// <summary>Kullanınca karakteri kasabaya götürür (dönüş parşömeni); değer bekleme süresidir (ms).</summary>
    public int TownMs { get; init; }

    public bool IsEquip => T2 == 1;
    public bool IsStackable => T2 == 3;
    public bool IsGold => IsStackable && T3 == 5 && T4 == 0;
    /// <summary>İstemcinin 0x704C'de yazdığı tür kimliği (istemcinin RefItem.Tid hesabıyla aynı).</summary>
    public int Tid => Cash | Bionic | T1 << 4 | T2 << 10 | T3 << 16 | T4 << 24;
}

/// <summary>Beceri: Damage saldırı yüzdesi (0 = saldırı değil), BuffMs &gt; 0 ise karakterin kendine buff'ı.</summary>
public sealed class RefSkillDef
{
    public uint Id { get; init; }
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public int Damage { get; init; }
    public int Mp { get; init; }
    public float Range { get; init; } = 3;
    public int CooldownMs { get; init; }
    public int BuffMs { get; init; }
}

public sealed class MonsterSpawnDef
{
    public uint Ref { get; init; }
    public float X { get; init; }
    public float Y { get; init; }
    public int Count { get; init; } = 1;
    public float Radius { get; init; }
    public int RespawnSeconds { get; init; } = 10;
    public List<ItemDef> Drops { get; init; } = [];
}

/// <summary>NPC: Talk konuşma seçenekleri (3 = depo), Shop satış sırası, Repair onarım yapar mı.</summary>
public sealed class NpcDef
{
    public uint Ref { get; init; }
    public float X { get; init; }
    public float Y { get; init; }
    public List<byte> Talk { get; init; } = [];
    public List<ShopEntryDef> Shop { get; init; } = [];
    public bool Repair { get; init; }
}

public sealed record ShopEntryDef(byte Tab, byte Slot, uint Item);

public sealed class RulesDef
{
    public uint NormalAttackSkill { get; init; } = 1;
    public uint MonsterAttackSkill { get; init; } = 1;
    public float PickupRange { get; init; } = 60;
    public float AggroRange { get; init; } = 10;
    public float LeashRange { get; init; } = 80;
    public int CorpseMs { get; init; } = 2000;
    public int DropMs { get; init; } = 60000;
    public int PotionCooldownMs { get; init; } = 1000;
    public int BerserkMs { get; init; } = 20000;
    public byte LogoutSeconds { get; init; } = 1;
    public byte StorageCapacity { get; init; } = 150;
    public uint AttemptLimit { get; init; } = 5;
    public int TokenSeconds { get; init; } = 60;
    /// <summary>Oyundaki istemciden bu kadar saniye hiç paket (canlı tutma dahil) gelmezse bağlantı kapatılır.</summary>
    public int IdleSeconds { get; init; } = 30;
    /// <summary>Uzmanlığın ulaşacağı seviye → gereken yetenek puanı.</summary>
    public Dictionary<byte, uint> MasterySp { get; init; } = [];
}
