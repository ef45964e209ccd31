// Stand-in: gerçek oyun istemcisi klasörünün yerine, testler ve oyun sunucusu stand-in'i
// (stubs/GameServer) için küçük bir oyun istemcisi klasörü yazar: şifresiz Media.pk2 ve Data.pk2,
// içinde okuyucuların açtığı dosyalar (sürüm, bölüm/gateway, gateway portu, birkaç referans
// tablosu, bir minimap karosu, duvarlı bir navmesh bölgesi).
using System.Text;

namespace Alrorex.Stubs.ClientFolder;

public static class ClientFolderWriter
{
    public const int Version = 188;
    public const byte Locale = 22;
    public const string DivisionName = "DIV01";

    /// <summary>Bölge 0x5C87: dünya (0,0) köşesindeki bölge; karo, NPC ve navmesh burada.</summary>
    public const ushort Region = 0x5C87;

    public const uint GoldId = 1;
    public const uint HpPotionId = 5;
    public const uint SwordId = 6;
    public const uint MpPotionId = 11;
    public const uint ReturnScrollId = 61;
    public const uint PlayerModelId = 1907;
    public const uint MonsterId = 1933;
    public const uint AggressiveMonsterId = 1934;
    public const uint PotionNpcId = 2000;
    public const string PotionNpcCode = "NPC_CH_POTION";
    public const uint WarehouseNpcId = 2003;
    public const string WarehouseNpcCode = "NPC_CH_WAREHOUSE";
    public const uint GateAId = 2001;
    public const uint GateBId = 2002;
    public const uint TeleportA = 1;
    public const uint TeleportB = 2;
    public const long TeleportFee = 1000;
    public const int TeleportMinLevel = 20;
    public const uint SwordMastery = 257;
    public const uint SmashLevel1 = 100;
    public const uint SmashLevel2 = 101;
    public const uint SmashB = 102;
    public const uint NormalAttack = 1;
    public const uint GuardSkill = 201;
    public const uint StrScrollId = 8;
    public const uint StrScrollSkill = 200;

    /// <summary>Navmesh duvarı: bölgede x = 5 dünya biriminde, bölge boyunca.</summary>
    public const float WallX = 5f;

    private const string TextData = @"server_dep\silkroad\textdata\";

    /// <summary>
    /// <paramref name="directory"/> içine Media.pk2 ve Data.pk2 yazar; bölümün gateway adresi
    /// <paramref name="gatewayHost"/>, gateway portu <paramref name="gatePort"/>.
    /// </summary>
    public static void Write(string directory, ushort gatePort, string gatewayHost = "127.0.0.1")
    {
        Directory.CreateDirectory(directory);
        File.WriteAllBytes(Path.Combine(directory, "Media.pk2"), Media(gatePort, gatewayHost).Build());
        File.WriteAllBytes(Path.Combine(directory, "Data.pk2"), Data().Build());
    }

    private static Pk2Writer Media(ushort gatePort, string gatewayHost)
    {
        var media = new Pk2Writer()
            .Add("SV.T", Version.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Add("DIVISIONINFO.TXT", DivisionInfo(gatewayHost))
            .Add("GATEPORT.TXT", gatePort.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Add(@"minimap\135x92.ddj", Ddj(4, 4))
            // Liste dosyaları: her satır aynı klasördeki bir alt dosyanın adı.
            .Add(TextData + "TextData_Object.txt", "textdataobject_0.txt\r\n")
            .Add(TextData + "textdataobject_0.txt", Table(
                Text("SN_ITEM_ETC_HP_POTION_01", "HP iksiri (küçük)"),
                Text("SN_ITEM_ETC_MP_POTION_01", "MP iksiri (küçük)"),
                Text("SN_ITEM_ETC_SCROLL_RETURN_01", "Dönüş parşömeni"),
                Text("SN_ITEM_ETC_GOLD_01", "Altın"),
                Text("SN_CHAR_CH_MAN_ADVENTURER", "Erkek karakter"),
                Text("SN_MOB_CH_MANGNYANG", "Mangnyang"),
                Text("SN_MOB_CH_BEAR", "Ayı"),
                Text("SN_NPC_CH_POTION", "Şifacı"),
                Text("SN_NPC_CH_WAREHOUSE", "Depocu"),
                Text("SN_NPC_CH_GATE_A", "Geçit (Doğu)"),
                Text("SN_NPC_CH_GATE_B", "Geçit (Batı)")))
            .Add(TextData + "TextData_Equip&Skill.txt", "textdata_equip&skilldata.txt\r\n")
            .Add(TextData + "textdata_equip&skilldata.txt", Table(
                Text("SN_ITEM_CH_SWORD_01_A", "Demir kılıç"),
                Text("SN_SKILL_CH_SWORD_SMASH_A_01", "Kılıç darbesi"),
                Text("SN_SKILL_CH_SWORD_SMASH_B_01", "Çift darbe"),
                Text("SN_SKILL_CH_NORMAL_ATTACK_01", "Normal saldırı"),
                Text("SN_SKILL_CH_SWORD_GUARD_A_01", "Kalkan")))
            .Add(TextData + "TextZoneName.txt", Table(Text(((int)Region).ToString(System.Globalization.CultureInfo.InvariantCulture), "Jangan")))
            .Add(TextData + "ItemData.txt", "itemdata_5000.txt\r\n")
            .Add(TextData + "itemdata_5000.txt", Table(
                Row(160, (1, HpPotionId), (2, "ITEM_ETC_HP_POTION_01"), (5, "SN_ITEM_ETC_HP_POTION_01"), (9, 3), (10, 3), (11, 1), (12, 1),
                    (24, 1), (26, 40), (31, 10), (32, -1), (54, @"item\etc\hp_potion_01.ddj"), (57, 50)),
                Row(160, (1, MpPotionId), (2, "ITEM_ETC_MP_POTION_01"), (5, "SN_ITEM_ETC_MP_POTION_01"), (9, 3), (10, 3), (11, 1), (12, 2),
                    (24, 1), (26, 20), (31, 5), (32, -1), (57, 50)),
                Row(160, (1, ReturnScrollId), (2, "ITEM_ETC_SCROLL_RETURN_01"), (5, "SN_ITEM_ETC_SCROLL_RETURN_01"), (9, 3), (10, 3),
                    (11, 3), (12, 1), (24, 1), (26, 60), (31, 15), (32, -1), (57, 10)),
                Row(160, (1, GoldId), (2, "ITEM_ETC_GOLD_01"), (5, "SN_ITEM_ETC_GOLD_01"), (9, 3), (10, 3), (11, 5), (12, 0), (57, 1)),
                Row(160, (1, SwordId), (2, "ITEM_CH_SWORD_01_A"), (5, "SN_ITEM_CH_SWORD_01_A"), (9, 3), (10, 1), (11, 6), (12, 2),
                    (20, 1), (26, 100), (31, 25), (32, 1), (33, 1), (54, @"item\china\weapon\sword_01_a.ddj"), (57, 1), (61, 1),
                    (63, 20), (64, 40), (94, 60)),
                // Tüketilebilir buff parşömeni: 119. sütun becerinin kodu.
                Row(160, (1, StrScrollId), (2, "ITEM_ETC_SCROLL_STR_01"), (5, "SN_ITEM_ETC_SCROLL_STR_01"), (9, 3), (10, 3), (11, 13),
                    (12, 1), (24, 1), (26, 500), (57, 10), (119, "SKILL_ETC_SCROLL_STR_01"))))
            .Add(TextData + "CharacterData.txt", "characterdata_5000.txt\r\n")
            .Add(TextData + "characterdata_5000.txt", Table(
                Row(100, (1, MonsterId), (2, "MOB_CH_MANGNYANG"), (5, "SN_MOB_CH_MANGNYANG"), (9, 1), (10, 2), (11, 1),
                    (46, 16), (47, 50), (57, 1), (59, 44), (60, 10)),
                Row(100, (1, AggressiveMonsterId), (2, "MOB_CH_BEAR"), (5, "SN_MOB_CH_BEAR"), (9, 1), (10, 2), (11, 1),
                    (46, 16), (47, 60), (57, 26), (59, 300)),
                Row(100, (1, PlayerModelId), (2, "CHAR_CH_MAN_ADVENTURER"), (5, "SN_CHAR_CH_MAN_ADVENTURER"), (9, 1), (10, 1)),
                Row(100, (1, PotionNpcId), (2, PotionNpcCode), (5, "SN_NPC_CH_POTION"), (9, 1), (10, 2), (11, 2)),
                Row(100, (1, WarehouseNpcId), (2, WarehouseNpcCode), (5, "SN_NPC_CH_WAREHOUSE"), (9, 1), (10, 2), (11, 2)),
                Row(100, (1, GateAId), (2, "NPC_CH_GATE_A"), (5, "SN_NPC_CH_GATE_A"), (9, 1), (10, 2), (11, 2)),
                Row(100, (1, GateBId), (2, "NPC_CH_GATE_B"), (5, "SN_NPC_CH_GATE_B"), (9, 1), (10, 2), (11, 2))))
            .Add(TextData + "SkillData.txt", "skilldata_5000.txt\r\n")
            .Add(TextData + "skilldata_5000.txt", Table(
                Skill(SmashLevel1, 10, "SKILL_CH_SWORD_SMASH_A_01", 1, masteryLevel: 1, sp: 10, row: 0),
                Skill(SmashLevel2, 10, "SKILL_CH_SWORD_SMASH_A_02", 2, masteryLevel: 3, sp: 20, row: 0),
                Skill(SmashB, 11, "SKILL_CH_SWORD_SMASH_B_01", 1, masteryLevel: 1, sp: 5, row: 1, (40, 10), (43, 2)),
                // Normal saldırı: beceri penceresinde yok, 'STATE_ATTACK' taşır. Kalkan: kendine 30 sn'lik buff ('dura').
                Row(118, (1, NormalAttack), (2, 1), (3, "SKILL_CH_NORMAL_ATTACK_01"), (5, "SKILL_CH_NORMAL_ATTACK"), (7, 1), (8, 3),
                    (21, 30), (22, 1), (29, 1), (30, 1), (57, 0xFF), (58, 0xFF), (59, 0xFF), (60, 0xFF),
                    (62, "SN_SKILL_CH_NORMAL_ATTACK_01"), (68, 6386804)),
                Row(118, (1, GuardSkill), (2, 12), (3, "SKILL_CH_SWORD_GUARD_A_01"), (5, "SKILL_CH_SWORD_GUARD_A"), (7, 1), (8, 1),
                    (14, 1000), (26, 1), (34, SwordMastery), (36, 1), (46, 10), (53, 30), (57, 0), (58, 0), (59, 1), (60, 2),
                    (62, "SN_SKILL_CH_SWORD_GUARD_A_01"), (68, 0x64757261), (69, 30_000)),
                // Parametreler: 'cbuf', 'dura' + süre (ms), ardından etki etiketi 'stri'.
                Row(118, (1, StrScrollSkill), (2, 50), (3, "SKILL_ETC_SCROLL_STR_01"), (5, "SKILL_ETC_SCROLL_STR"), (7, 1), (8, 1),
                    (18, 0x0201), (57, 0xFF), (58, 0xFF), (59, 0xFF), (60, 0xFF),
                    (68, 0x63627566), (69, 0x64757261), (70, 1_800_000), (71, 0x73747269))))
            // Seviye, sonraki seviyeye EXP ((seviye+1)² × 100), uzmanlık EXP'si, uzmanlık SP bedeli (seviye × 100).
            .Add(TextData + "LevelData.txt", Table([.. Enumerable.Range(1, 30).Select(l => Row(4, (0, l), (1, (l + 1) * (l + 1) * 100), (3, l * 100)))]))
            .Add(TextData + "skillmasterydata.txt", Table(Row(10, (0, SwordMastery), (1, 0), (2, "Kılıç"), (3, "Kılıç"), (4, "Çin"))))
            .Add(TextData + "magicoption.txt", Table(Row(3, (0, 1), (1, 7), (2, "MATTR_DUR"))))
            // Dükkân zinciri: NPC → grup → dükkân → sekme grubu → sekme → mal → paket → eşya.
            .Add(TextData + "refshopgroup.txt", Table(Row(5, (0, 1), (2, 1), (3, "GROUP_STORE_CH_POTION"), (4, PotionNpcCode))))
            .Add(TextData + "refmappingshopgroup.txt", Table(Row(4, (0, 1), (2, "GROUP_STORE_CH_POTION"), (3, "STORE_CH_POTION"))))
            .Add(TextData + "refmappingshopwithtab.txt", Table(Row(4, (0, 1), (2, "STORE_CH_POTION"), (3, "STORE_CH_POTION_GROUP1"))))
            .Add(TextData + "refshoptab.txt", Table(Row(6, (0, 1), (2, 1), (3, "STORE_CH_POTION_TAB1"), (4, "STORE_CH_POTION_GROUP1"))))
            .Add(TextData + "refshopgoods.txt", Table(Row(5, (0, 1), (2, "STORE_CH_POTION_TAB1"), (3, "PACKAGE_ITEM_ETC_HP_POTION_01"), (4, 0))))
            .Add(TextData + "refscrapofpackageitem.txt", Table(Row(7, (0, 1), (2, "PACKAGE_ITEM_ETC_HP_POTION_01"), (3, "ITEM_ETC_HP_POTION_01"))))
            // NPC konumu: nesne, bölge, bölge içi x, yükseklik, z (onda bir birim).
            .Add(TextData + "npcpos.txt", Table(Row(5, (0, PotionNpcId), (1, (int)Region), (2, 500), (4, 500)),
                Row(5, (0, WarehouseNpcId), (1, (int)Region), (2, 550), (4, 500))))
            .Add(TextData + "teleportdata.txt", Table(
                Row(16, (0, 1), (1, TeleportA), (2, "GATE_A"), (3, "NPC_CH_GATE_A"), (4, GateAId), (5, "SN_NPC_CH_GATE_A"),
                    (6, (int)Region), (7, 1000), (9, 1000), (10, 50), (11, 1)),
                Row(16, (0, 1), (1, TeleportB), (2, "GATE_B"), (3, "NPC_CH_GATE_B"), (4, GateBId), (5, "SN_NPC_CH_GATE_B"),
                    (6, Region + 1), (7, 1000), (9, 1000), (10, 50), (11, 1))))
            // Bağ: sahip, hedef, ücret, bağlama, sonuç, sonra (tür, veri1, veri2) ×5; tür 1 = seviye aralığı.
            .Add(TextData + "teleportlink.txt", Table(
                Row(21, (0, 1), (1, TeleportA), (2, TeleportB), (3, TeleportFee), (6, 1), (7, TeleportMinLevel), (8, 140))));
        // 25 dosya: klasör iki bloğa taşar, blok zinciri de yazılır.
        for (var i = 0; i < 25; i++) media.Add($@"filler\f{i:00}.txt", "x");
        return media;
    }

    private static Pk2Writer Data() => new Pk2Writer()
        .Add(@"navmesh\mapinfo.mfo", MapInfo(Region))
        .Add(@"navmesh\object.ifo", "JMXVOBJI1000\r\n00000\r\n")
        .Add($@"navmesh\nv_{Region:X4}.nvm", Terrain(WallX * 10));

    /// <summary>Bayt locale, bayt bölüm sayısı; bölüm: int32 uzunluk + ad + 0, bayt adres sayısı, adres: int32 uzunluk + adres + 0.</summary>
    private static byte[] DivisionInfo(string host)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, Encoding.ASCII);
        writer.Write(Locale);
        writer.Write((byte)1);
        WriteString(DivisionName);
        writer.Write((byte)1);
        WriteString(host);
        writer.Flush();
        return stream.ToArray();

        void WriteString(string text)
        {
            writer.Write(text.Length);
            writer.Write(Encoding.ASCII.GetBytes(text));
            writer.Write((byte)0);
        }
    }

    private static string[] Skill(uint id, int group, string code, int level, int masteryLevel, int sp, int row,
        params (int, object)[] extra) =>
        Row(118, [(1, id), (2, group), (3, code), (5, code[..^3]), (7, level), (8, 3), (21, 20), (22, 1), (29, 1), (30, 1),
            (34, SwordMastery), (36, masteryLevel), (46, sp), (47, 0), (50, 6), (53, 12), (57, 0), (58, 0), (59, level), (60, row),
            (61, @"skill\china\sword_smash.ddj"), (62, "SN_" + code[..^3] + "_01"), (68, 6386804), .. extra]);

    /// <summary>[0] = 1, [2] = kod, [8] İngilizce (boş), [13] Türkçe.</summary>
    private static string[] Text(string code, string turkish) => Row(16, (0, 1), (2, code), (13, turkish));

    /// <summary>Verilen sütunları dolu, kalanı "0" olan bir satır; 0. sütun verilmezse "1" (kullanımda).</summary>
    private static string[] Row(int columns, params (int Column, object Value)[] cells)
    {
        var row = Enumerable.Repeat("0", columns).ToArray();
        row[0] = "1";
        foreach (var (column, value) in cells)
            row[column] = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
        return row;
    }

    private static byte[] Table(params string[][] rows) =>
        Encoding.UTF8.GetBytes(string.Concat(rows.Select(r => string.Join('\t', r) + "\r\n")));

    /// <summary>"JM" önekli 32 bit BGRA DDS: x ile kırmızı, y ile yeşil artar.</summary>
    private static byte[] Ddj(int width, int height)
    {
        var header = new byte[128];
        Encoding.ASCII.GetBytes("DDS ").CopyTo(header, 0);
        BitConverter.GetBytes(124).CopyTo(header, 4);
        BitConverter.GetBytes(height).CopyTo(header, 12);
        BitConverter.GetBytes(width).CopyTo(header, 16);
        BitConverter.GetBytes(0x41).CopyTo(header, 80);            // RGB + alfa pikselleri, FourCC yok
        BitConverter.GetBytes(32).CopyTo(header, 88);
        BitConverter.GetBytes(0x00FF0000u).CopyTo(header, 92);
        BitConverter.GetBytes(0x0000FF00u).CopyTo(header, 96);
        BitConverter.GetBytes(0x000000FFu).CopyTo(header, 100);
        BitConverter.GetBytes(0xFF000000u).CopyTo(header, 104);
        using var stream = new MemoryStream();
        stream.Write(Encoding.ASCII.GetBytes("JMXVDDJ 1000"));
        stream.Write(new byte[8]);
        stream.Write(header);
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                stream.Write(BitConverter.GetBytes(0xFF000000u | (uint)(x * 255 / Math.Max(1, width - 1)) << 16 | (uint)(y * 255 / Math.Max(1, height - 1)) << 8));
        return stream.ToArray();
    }

    /// <summary>İmza, I16 genişlik, I16 uzunluk, 8 bayt, 8192 baytlık bölge maskesi.</summary>
    private static byte[] MapInfo(ushort region)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(Encoding.ASCII.GetBytes("JMXVMFO 1000"));
        writer.Write((short)256);
        writer.Write((short)128);
        writer.Write(new byte[8]);
        var bits = new byte[8192];
        bits[region >> 3] |= (byte)(128 >> (region % 8));
        writer.Write(bits);
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>Nesnesiz, hücresiz bir bölge: tek engelli sınır kenarı x = <paramref name="wallX"/> (navmesh birimi), 96×96 boş karo.</summary>
    private static byte[] Terrain(float wallX)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(Encoding.ASCII.GetBytes("JMXVNVM 1000"));
        writer.Write((short)0);                        // nesne
        writer.Write(0);                               // hücre
        writer.Write(0);
        writer.Write(1);                               // sınır kenarı
        writer.Write(wallX); writer.Write(0f); writer.Write(wallX); writer.Write(1920f);
        writer.Write((byte)0x03);                      // iki yönde de engelli
        writer.Write(new byte[6 + 4]);
        writer.Write(0);                               // iç kenar
        for (var i = 0; i < 96 * 96; i++)
        {
            writer.Write(0);
            writer.Write((short)0);
            writer.Write((short)0);
        }
        writer.Flush();
        return stream.ToArray();
    }
}
