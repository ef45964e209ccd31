/*
 * Decodes a binary game protocol's payloads into engine model objects by reading fields from a
 * Packet cursor in strict wire order. Every read advances the cursor, so each helper must consume
 * exactly the bytes its record holds, or every later field shifts. The small helpers for
 * positions, movement, state and items feed the two large entry points: the character-data
 * decoder, which wraps a whole raw byte array, and the spawn decoder, which reads one entity
 * record from a shared packet. RefData is looked up mid-stream because the presence and width of
 * later fields depend on the item, skill or character type. When the layout cannot be inferred, a
 * GameParseException is thrown; milder doubts are appended to the caller's warnings list.
 */
using Alrorex.GameData;
using Alrorex.Protocol;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

/// <summary>ALROREX paket alanlarının ayrıştırıcıları.</summary>
public static class AlrorexParsers
{
    // ---- Ortak alt biçimler ---------------------------------------------------------

    /// <summary>Sabit pozisyon (Konum): u16 bölge + 3 × float + açı (s16).</summary>
    public static GamePosition ReadPosition(Packet p, out short angle)
    {
        // Fields are read in wire order: u16 region, three floats, then an s16 angle. The
        // constructor here takes only the region and coordinates, so the angle goes back through
        // the out parameter.
        var region = p.ReadUShort();
        var x = p.ReadFloat();
        var y = p.ReadFloat();
        var z = p.ReadFloat();
        angle = p.ReadShort();
        return new GamePosition(region, x, y, z);
    }

    /// <summary>Bölgenin 0x8000 biti yoksa 3 × s16, varsa 3 × s32 koordinat.</summary>
    public static GamePosition ReadConditionalPosition(Packet p)
    {
        var region = p.ReadUShort();
        // The region's high bit picks the width. For example, region 0x8012 has bit 0x8000 set, so
        // three s32 follow (12 bytes); region 0x0012 is followed by three s16 (6 bytes). The
        // region value is stored unmasked in both cases.
        return (region & 0x8000) == 0
            ? new GamePosition(region, p.ReadShort(), p.ReadShort(), p.ReadShort())
            : new GamePosition(region, p.ReadInt(), p.ReadInt(), p.ReadInt());
    }

    /// <summary>Her zaman konum + 3 × tam s32.</summary>
    public static GamePosition ReadIntPosition(Packet p)
    {
        var region = p.ReadUShort();
        // Unlike ReadConditionalPosition, the coordinate width never depends on the region's high
        // bit.
        return new GamePosition(region, p.ReadInt(), p.ReadInt(), p.ReadInt());
    }

    /// <summary>Hareket grubu (kaynak pozisyon + bayrak + hedef).</summary>
    public static void ReadMovement(Packet p, MotionState motion, float speed)
    {
        // Source and Angle are overwritten on every call. The byte after the moving flag is
        // consumed and discarded.
        motion.Source = ReadPosition(p, out var angle);
        motion.Angle = angle;
        var moving = p.ReadBool();
        p.ReadByte();
        // While moving, StartedTick records Environment.TickCount64 in milliseconds so that
        // elapsed travel can be computed against SpeedUnitsPerSecond. Both callers here pass 0 and
        // replace the speed once the state block has been read.
        if (moving)
        {
            motion.Destination = ReadConditionalPosition(p);
            motion.Moving = true;
            motion.StartedTick = Environment.TickCount64;
            motion.SpeedUnitsPerSecond = speed;
        }
        else
        {
            // In the stopped layout a byte is skipped, and a second angle replaces the one read
            // with the source position.
            p.ReadByte();
            motion.Angle = p.ReadShort();
            motion.Destination = null;
            motion.Moving = false;
        }
    }

    /// <summary>Hareket/durma güncellemesi: pozisyon ya da açı, ardından isteğe bağlı hedef.</summary>
    public static (GamePosition? Position, short? Angle, GamePosition? Destination) ReadMotionUpdate(Packet p)
    {
        // Position is set only in the moving branch and Angle only in the stopping branch, so
        // exactly one of the first two tuple members comes back non-null.
        GamePosition? position = null;
        short? angle = null;
        if (p.ReadBool())
        {
            // Hareket — koşullu konum, açı bu pakette yok.
            position = ReadConditionalPosition(p);
        }
        else
        {
            // Durdurma — bir bayt ve açı.
            p.ReadByte();
            angle = p.ReadShort();            // durdurma açısı
        }

        GamePosition? destination = null;
        // The destination is optional. The region's high bit selects s32 or s16 for x and z, which
        // are divided by 10, while y is always a raw float; a raw x of 12345 becomes 1234.5.
        if (p.ReadBool())
        {
            var region = p.ReadUShort();
            if ((region & 0x8000) != 0)
                // x ve z 10'a bölünür, y ham float.
                destination = new GamePosition(region, p.ReadInt() / 10f, p.ReadFloat(), p.ReadInt() / 10f);
            else
                destination = new GamePosition(region, p.ReadShort() / 10f, p.ReadFloat(), p.ReadShort() / 10f);
        }
        return (position, angle, destination);
    }

    /// <summary>Durum verisi: yaşam, hareket, vücut, hızlar, buff'lar.</summary>
    public static void ReadState(Packet p, BionicState state, RefData refs, List<string> warnings)
    {
        // A wire value of 0 is stored as 1, so consumers never see LifeState 0 from this parser.
        state.LifeState = p.ReadByte();
        if (state.LifeState == 0) state.LifeState = 1;
        p.ReadByte();
        state.Motion = p.ReadByte();
        state.Body = p.ReadByte();
        p.ReadByte();
        state.WalkSpeed = p.ReadFloat();
        state.RunSpeed = p.ReadFloat();
        state.BerserkSpeed = p.ReadFloat();
        // The count is a single byte, so at most 255 buffs are read. The list is cleared first, so
        // it reflects only this packet.
        var buffCount = p.ReadByte();
        state.Buffs.Clear();
        // All buffs share one timestamp, and StartKnown is false because the packet carries no
        // start time.
        var seen = DateTime.UtcNow;
        for (var i = 0; i < buffCount; i++)
        {
            var skillId = p.ReadUInt();
            var token = p.ReadUInt();
            var skill = refs.Skill(skillId);
            // For an unknown skill a warning is added and the entry is dropped. Its optional
            // creator byte is not consumed, because whether that byte exists cannot be known.
            if (skill == null)
            {
                warnings.Add($"Buff beceri kimliği {skillId} SkillData'da yok; durum ayrıştırması belirsiz olabilir.");
                continue;
            }
            // The creator flag is on the wire only for skills whose reference sets HasCreatorFlag,
            // which is why the lookup must come before this read.
            if (skill.HasCreatorFlag) p.ReadBool();
            state.Buffs.Add(new BuffData { SkillId = skillId, Token = token, Ref = skill, FirstSeenUtc = seen, StartKnown = false });
        }
    }

    /// <summary>Kiralık eşya zaman alanı; okunan kira türünü döndürür.</summary>
    private static uint? ReadRent(Packet p)
    {
        // After the u32, type 1 carries 18 more bytes, type 2 carries 8, and type 3 carries 28;
        // any other value carries nothing. The raw type is returned and is never null.
        var rentType = p.ReadUInt();
        switch (rentType)
        {
            case 1:
                p.ReadUShort();
                p.ReadULong();
                p.ReadULong();
                break;
            case 2:
                p.ReadUShort();
                p.ReadUShort();
                p.ReadUInt();
                break;
            case 3:
                p.ReadUShort();
                p.ReadUShort();
                p.ReadULong();
                p.ReadULong();
                p.ReadULong();
                break;
        }
        return rentType;
    }

    /// <summary>Eşya serileştirmesi: yer (254 ise paketten), kira, kimlik ve türe göre ek alanlar.</summary>
    public static ItemData ReadItem(Packet p, RefData refs, byte slot = 254)
    {
        // Order matters: first the slot (read only when the argument is the sentinel 254), then
        // the rent block, then the id. Any other slot argument is used as given and no slot byte
        // is read.
        var item = new ItemData
        {
            Slot = slot == 254 ? p.ReadByte() : slot,
            RentType = ReadRent(p),
            ItemId = p.ReadUInt()
        };
        // An unknown id throws because every remaining field depends on the reference flags;
        // skipping the item would misalign the rest of the collection.
        var r = refs.Item(item.ItemId)
                ?? throw new GameParseException($"Eşya kimliği {item.ItemId} (yer {item.Slot}) ItemData'da yok; envanterin kalanı güvenle ayrıştırılamaz.");
        item.Ref = r;

        // Equipment layout: opt level, variance, durability, count-prefixed magic option pairs,
        // then exactly four binding groups. Each group has its own count, and every binding is
        // stored with its group's kind byte.
        if (r.IsEquip || r.IsFellowEquip || r.IsJobEquip)
        {
            item.OptLevel = p.ReadByte();
            item.Variance = p.ReadULong();
            item.Durability = p.ReadUInt();
            var magicCount = p.ReadByte();
            for (var k = 0; k < magicCount; k++)
                item.MagicOptions.Add((p.ReadUInt(), p.ReadUInt()));
            for (var k = 0; k < 4; k++)
            {
                var kind = p.ReadByte();
                var fixedCount = p.ReadByte();
                for (var f = 0; f < fixedCount; f++)
                {
                    item.Bindings.Add((kind, p.ReadByte(), p.ReadUInt(), p.ReadUInt()));
                }
            }
        }
        else if (r.IsPet)
        {
            // When the pet state is 1, nothing else follows for this item.
            item.PetState = p.ReadByte();               // 1 ise ek alan yok
            if (item.PetState != 1)
            {
                item.PetRefId = p.ReadUInt();
                item.PetName = p.ReadString();
                // r.T4 == 2 selects a full rent block; every other value has a single byte in that
                // place.
                if (r.T4 == 2) ReadRent(p); else p.ReadByte();
                var magicCount = p.ReadByte();
                for (var k = 0; k < magicCount; k++)
                {
                    // Sub-types other than 0, 5, 6 and 20 carry no payload after the type byte.
                    var subType = p.ReadByte();
                    // 0, 6 ve 20 türleri iki u32, 5 türü üç u32 + bir bayt taşır.
                    if (subType is 0 or 6 or 20) { p.ReadUInt(); p.ReadUInt(); }
                    else if (subType == 5) { p.ReadUInt(); p.ReadUInt(); p.ReadUInt(); p.ReadByte(); }
                }
            }
        }
        else if (r.IsTransmonster)
        {
            item.PetRefId = p.ReadUInt();
        }
        else if (r.IsMagicCube || r.IsSpecialtyGoodBox)
        {
            // The u32 is truncated to ushort, so a wire value of 70000 would be stored as 4464.
            item.Amount = (ushort)p.ReadUInt();         // miktar u32 olarak gelir
        }
        else if (r.IsStackable)
        {
            // Stackable items: a u16 amount, then extras chosen by T3/T4, then a string for
            // trading items.
            item.Amount = p.ReadUShort();
            if (r.T3 == 11 && r.T4 is 1 or 2) p.ReadByte();
            else if (r.T3 == 14 && r.T4 == 2)
            {
                var n = p.ReadByte();
                for (var k = 0; k < n; k++) { p.ReadUInt(); p.ReadUInt(); }
            }
            if (r.IsTrading) p.ReadString();
        }
        return item;
    }

    /// <summary>Eşya kümesi. Dönüş değeri ilk okunan kapasite baytıdır.</summary>
    public static byte ReadItemCollection(Packet p, RefData refs, SortedDictionary<byte, ItemData>? into)
    {
        // The target is cleared before anything else, even when the capacity is 0. A zero capacity
        // means no count byte follows, and 0 is returned.
        var slotCount = p.ReadByte();
        into?.Clear();
        if (slotCount == 0) return 0;
        var count = p.ReadByte();
        for (var i = 0; i < count; i++)
        {
            // Each item is read with the default slot argument, so it reads its own slot byte. A
            // duplicate slot overwrites the earlier entry in the dictionary.
            var item = ReadItem(p, refs);
            if (into != null) into[item.Slot] = item;
        }
        return slotCount;
    }

    // ---- Karakter verisi (opcode 0x3013) ---------------------------------------------

    public static PlayerData ReadCharacterData(byte[] data, RefData refs, List<string> warnings)
    {
        // The packet wraps the whole array from offset 0, so p.Position and offsets into data are
        // interchangeable; the marker search below relies on this.
        var p = new Packet((ushort)0x3013, false, false, data, 0, data.Length).Lock();
        var d = new PlayerData();
        try
        {
            d.ServerTimestamp = p.ReadUInt();
            d.ModelId = p.ReadUInt();
            d.ModelRef = refs.Char(d.ModelId);
            d.Scale = p.ReadByte();
            d.Level = p.ReadByte();
            d.MaxLevel = p.ReadByte();
            d.Exp = p.ReadLong();
            d.SkillExp = p.ReadUInt();
            d.Gold = p.ReadULong();
            d.SkillPoints = p.ReadUInt();
            d.StatPoints = p.ReadUShort();
            d.BerserkPoints = p.ReadByte();
            d.ExpChunk = p.ReadUInt();
            d.Hp = p.ReadInt();
            d.Mp = p.ReadInt();
            p.ReadByte();
            d.DailyPk = p.ReadByte();
            d.TotalPk = p.ReadUShort();
            d.PkPenalty = p.ReadUInt();
            d.BerserkLevel = p.ReadByte();
            d.PvpFlag = p.ReadByte();
            p.ReadByte();
            p.ReadUInt();
            p.ReadByte();
            p.ReadUInt();
            d.ServerCap = p.ReadByte();
            p.ReadUShort();
            // Four collections come in a fixed order: inventory (whose capacity is returned),
            // avatars, then two that are parsed only to advance the cursor.
            d.InventoryCapacity = ReadItemCollection(p, refs, d.Inventory);
            ReadItemCollection(p, refs, d.Avatars);
            ReadItemCollection(p, refs, null);
            ReadItemCollection(p, refs, null);
            p.ReadByte();
            // Mastery and skill lists are flag-terminated: each entry is preceded by 1, and any
            // other byte ends the list. The byte before each list is skipped.
            while (p.ReadByte() == 1)
            {
                var masteryId = p.ReadUInt();
                var level = p.ReadByte();
                d.Masteries.Add((masteryId, level));
            }
            p.ReadByte();
            while (p.ReadByte() == 1)
            {
                var skillId = p.ReadUInt();
                var enabled = p.ReadBool();
                d.Skills.Add(new SkillData { Id = skillId, Enabled = enabled, Ref = refs.Skill(skillId) });
            }
            // Only the count of completed quests is kept; their u32 ids are skipped.
            var questCount = p.ReadUShort();
            for (var k = 0; k < questCount; k++) p.ReadUInt();
            d.CompletedQuests = questCount;
            var activeCount = p.ReadByte();
            for (var k = 0; k < activeCount; k++)
            {
                p.ReadUInt();      // görev kimliği
                // SkipActiveQuest must consume exactly one quest's variable-length body, or every
                // later field shifts.
                SkipActiveQuest(p);
            }
            d.ActiveQuests = activeCount;
            p.ReadByte();
            var repCount = p.ReadUInt();
            for (var k = 0; k < repCount; k++) { p.ReadUInt(); p.ReadUInt(); p.ReadUInt(); }
            d.UniqueId = p.ReadUInt();
            ReadMovement(p, d.Motion, 0f);
            // The state must be read before the speed fix-up because RunSpeed comes from it. A
            // RunSpeed of 100 gives 10 units per second.
            ReadState(p, d.State, refs, warnings);
            // Hareket ediyorsa hız olarak koşu hızı kullanılır.
            if (d.Motion.Moving) d.Motion.SpeedUnitsPerSecond = d.State.RunSpeed / 10f;
            d.Name = p.ReadString();
            // İşaret alanı beklenen yerde değilse arama bu konumdan başlar.
            var jobNameStart = p.Position;
            d.JobName = p.ReadString();
            p.ReadByte();
            p.ReadByte();
            d.JobType = p.ReadByte();
            d.JobLevel = p.ReadByte();
            p.ReadLong();      // job exp
            d.PvpState = p.ReadByte();
            d.OnTransport = p.ReadBool();
            d.InCombat = p.ReadBool();
            p.ReadByte();
            // The transport's unique id is on the wire only when OnTransport is true.
            if (d.OnTransport) d.TransportUniqueId = p.ReadUInt();
            p.ReadUInt();
            p.ReadByte();
            p.ReadByte();
            // İşaret alanı (FF FF00 FF00) beklenen yerde yoksa iş adından sonraki 64 bayt içinde aranır.
            if (!ReadTurkeyMarker(p))
            {
                // The fallback scans the raw bytes starting at the job name. Seeking to the match
                // and re-reading the marker leaves the cursor just past it; if no match is found,
                // parsing stops with an exception.
                var at = FindMarker(data, jobNameStart, 64);
                if (at < 0)
                    throw new GameParseException("ALROREX karakter verisi işaret alanı (FF 00FF 00FF) bulunamadı; JID/GM alanları güvenle okunamaz.");
                warnings.Add($"Karakter verisi işaret alanı beklenenden farklı konumda bulundu (addan sonra {at - jobNameStart}. bayt); binek/PVP alanları belirsiz.");
                p.Seek(at);
                ReadTurkeyMarker(p);
            }
            // After the marker: a skipped u64, the JID and the GM flag. Leftover bytes are
            // recorded in TrailingBytes rather than rejected.
            p.ReadULong();
            d.Jid = p.ReadUInt();
            d.IsGameMaster = p.ReadBool();
            d.TrailingBytes = p.Remaining;
        }
        catch (PacketReadException ex)
        {
            // Low-level read failures are rewrapped with the total length and the stop position,
            // so callers see a single exception type.
            throw new GameParseException($"Karakter verisi ayrıştırılamadı: {ex.Message} — {data.Length} baytın {p.Position}. baytında kaldı.");
        }
        return d;
    }

    /// <summary>
    /// Returns true only after consuming five matching bytes. On any mismatch the cursor is
    /// restored, so a failed check has no side effect.
    /// </summary>
    private static bool ReadTurkeyMarker(Packet p)
    {
        if (p.Remaining < 5) return false;
        var at = p.Position;
        var magic = p.ReadByte() == 0xFF && p.ReadUShort() == 0xFF && p.ReadUShort() == 0xFF;
        if (!magic) p.Seek(at);
        return magic;
    }

    /// <summary>İşareti <paramref name="from"/> konumundan en çok <paramref name="window"/> bayt ileriye kadar
    /// baştan sona arar; ilk eşleşmenin konumunu, yoksa -1 döndürür.</summary>
    private static int FindMarker(byte[] data, int from, int window)
    {
        ReadOnlySpan<byte> marker = [0xFF, 0xFF, 0x00, 0xFF, 0x00];
        // The upper bound is inclusive. With 200 bytes of data and from = 150, last = min(195,
        // 214) = 195, so a marker ending exactly at the array end is still found.
        for (int last = Math.Min(data.Length - marker.Length, from + window), at = from; at <= last; at++)
            if (data.AsSpan(at, marker.Length).SequenceEqual(marker)) return at;
        return -1;
    }

    /// <summary>
    /// Layout: one byte, three bytes, then flags. Bits 0x04, 0x08, 0x10 and 0x40 gate the optional
    /// parts; other bits add no bytes.
    /// </summary>
    private static void SkipActiveQuest(Packet p)
    {
        p.ReadByte();
        p.ReadByte(); p.ReadByte(); p.ReadByte();
        var flags = p.ReadByte();
        if ((flags & 0x04) != 0) p.ReadInt();
        if ((flags & 0x08) != 0) p.ReadByte();
        if ((flags & 0x10) != 0)
        {
            // Each kill objective has a byte, a bool, a string and a count-prefixed u32 list.
            var kill = p.ReadByte();
            for (var k = 0; k < kill; k++)
            {
                p.ReadByte();
                p.ReadBool();
                _ = p.ReadString();
                var mobCount = p.ReadByte();
                for (var m = 0; m < mobCount; m++) p.ReadUInt();
            }
        }
        if ((flags & 0x40) != 0)     // u32 listesi
        {
            var count = p.ReadByte();
            for (var k = 0; k < count; k++) p.ReadUInt();
        }
    }

    // ---- Görünme kaydı ----------------------------------------------

    public static EntityData ReadSpawn(Packet p, RefData refs, bool isGroup, List<string> warnings)
    {
        // The leading u32 is either a sentinel or a reference id whose type ids decide the rest of
        // the layout.
        var spawnUid = p.ReadUInt();
        if (spawnUid == 0xFFFFFFFF)
        {
            _ = p.ReadUInt();
            // Spell area: a skipped u32, then the ref id, unique id and position; the angle is
            // discarded.
            return new EntityData { Kind = EntityKind.SpellArea, RefId = p.ReadUInt(), UniqueId = p.ReadUInt(), Name = "Büyü alanı", Motion = { Source = ReadPosition(p, out _) } };
        }
        if (spawnUid == 0xFFFFFFFE)
        {
            // Bu kayıt türü ayrıştırılmıyor; grubun kalanı atlanır.
            _ = p.ReadUInt();
            _ = p.ReadUInt();
            throw new GameParseException("Görünme kaydı 0xFFFFFFFE (OasisBot'ta da ayrıştırılmayan tür); grubun kalanı atlandı.");
        }

        // An unknown id throws because the record's length cannot be determined; the message tells
        // the caller that the rest of the group is skipped.
        var typeIds = refs.TypeOf(spawnUid) ?? throw new GameParseException($"Görünen nesne kimliği {spawnUid} referans verisinde yok; grubun kalanı atlandı.");
        EntityData e;
        switch (typeIds.TypeId1)
        {
            case 1: // karakter
                var ch = refs.Char(spawnUid);
                e = new EntityData { RefId = spawnUid, Code = ch.Code, Name = ch.Name };
                // Level is set only for non-player characters whose reference level is nonzero;
                // otherwise it stays null.
                e.Level = !ch.IsPlayer && ch.Level != 0 ? ch.Level : null;
                e.Rarity = ch.Rarity;
                if (typeIds.TypeId2 == 1)
                {
                    e.Kind = EntityKind.Player;
                    ReadPlayerSpawn(p, refs, e, warnings);
                }
                else if (typeIds.TypeId2 == 2)
                {
                    switch (typeIds.TypeId3)
                    {
                        case 1: // monster
                            e.Kind = EntityKind.Monster;
                            ReadBionic(p, refs, e, warnings);
                            ReadNpcTalk(p);
                            // The reference rarity set above is overwritten by the packet's value,
                            // and MonsterMaxHp uses this packet value.
                            e.Rarity = p.ReadByte();
                            p.ReadUInt();
                            if (ch.T4 is 2 or 3) p.ReadByte();
                            // Ham MaxHp tabandır; olay canavarı değilse nadirliğe göre çarpılır.
                            e.MaxHp = MonsterMaxHp(ch.MaxHp, e.Rarity, ch.IsEventMob);
                            // Hp is filled from MaxHp only when it is still null.
                            e.Hp ??= e.MaxHp;
                            break;
                        case 3: // cos (pet)
                            e.Kind = EntityKind.Cos;
                            ReadBionic(p, refs, e, warnings);
                            ReadNpcTalk(p);
                            ReadCosTail(p, e, ch.T4);
                            e.MaxHp = ch.MaxHp;
                            break;
                        case 5: // guild yapısı
                            e.Kind = EntityKind.Structure;
                            // For structures, HP and two more fields come before the shared bionic
                            // block rather than after it.
                            e.Hp = (int)p.ReadUInt();
                            p.ReadUInt();
                            p.ReadUShort();
                            ReadBionic(p, refs, e, warnings);
                            ReadNpcTalk(p);
                            p.ReadUInt();
                            e.GuildName = p.ReadString();
                            break;
                        default: // npc
                            e.Kind = EntityKind.Npc;
                            ReadBionic(p, refs, e, warnings);
                            ReadNpcTalk(p);
                            break;
                    }
                }
                else throw new GameParseException($"Desteklenmeyen karakter türü {typeIds.TypeId1}/{typeIds.TypeId2}/{typeIds.TypeId3} ({ch.Code}).");
                break;

            case 3: // eşya
                var it = refs.Item(spawnUid);
                e = new EntityData { Kind = EntityKind.Item, RefId = spawnUid, Code = it.Code, Name = it.Name };
                // Only the first matching flag adds a field (opt level, gold amount or owner
                // name). Then come the unique id, the position, an owner JID behind a bool, and
                // rarity.
                if (it.IsEquip) e.OptLevel = p.ReadByte();
                else if (it.IsGold) e.Amount = p.ReadUInt();
                else if (it.IsQuest || it.IsTrading) e.OwnerName = p.ReadString();
                e.UniqueId = p.ReadUInt();
                e.Motion.Source = ReadPosition(p, out _);
                if (p.ReadBool()) e.OwnerJid = p.ReadUInt();
                e.Rarity = p.ReadByte();
                break;

            case 4: // portal
                var ctr = refs.Char(spawnUid);
                // The portal reference may be null, in which case the code falls back to an empty
                // code and the name "Portal".
                e = new EntityData { Kind = EntityKind.Portal, RefId = spawnUid, Code = ctr?.Code ?? "", Name = ctr?.Name ?? "Portal" };
                e.UniqueId = p.ReadUInt();
                e.Motion.Source = ReadPosition(p, out _);
                p.ReadByte();
                var portalClass = p.ReadByte();
                p.ReadByte();
                var linkType = p.ReadByte();
                // Link type 1 adds two u32; type 6 adds an owner name and unique id. Portal class
                // 1 later adds a u32 and a byte.
                if (linkType == 1) { p.ReadUInt(); p.ReadUInt(); }
                else if (linkType == 6)
                {
                    e.OwnerName = p.ReadString();
                    e.OwnerUniqueId = p.ReadUInt();
                }
                if (portalClass == 1) { p.ReadUInt(); p.ReadByte(); }
                break;

            default:
                throw new GameParseException($"Desteklenmeyen görünme türü TypeID1={typeIds.TypeId1} (kimlik {spawnUid}).");
        }

        // Only single, non-group records carry these trailing fields: one byte for characters and
        // portals, or a byte plus the dropper's uid for items.
        if (!isGroup)
        {
            // Tekil görünme kaydı sonunda ek alanlar taşır.
            if (typeIds.TypeId1 is 1 or 4) p.ReadByte();
            else if (typeIds.TypeId1 == 3)
            {
                p.ReadByte();
                e.DroppedByUid = p.ReadUInt();
            }
        }
        return e;
    }
    /// <summary>Canavarın azami canı: olay canavarında ham değer, değilse nadirliğe göre çarpan uygulanır.</summary>
    private static int MonsterMaxHp(int baseHp, byte rarity, bool eventMob) => eventMob
        ? baseHp
        : rarity switch
        {
            1 => baseHp * 2,
            17 => baseHp * 20,
            16 => baseHp * 10,
            6 => baseHp * 30,
            22 => baseHp * 300,
            4 => baseHp * 20,
            20 => baseHp * 200,
            _ => baseHp
        };

    /// <summary>
    /// Shared by players, monsters, COS, NPCs and structures. Motion 2 picks the walk speed, any
    /// other value the run speed; a WalkSpeed of 16 gives 1.6 units per second.
    /// </summary>
    private static void ReadBionic(Packet p, RefData refs, EntityData e, List<string> warnings)
    {
        e.UniqueId = p.ReadUInt();
        ReadMovement(p, e.Motion, 0f);
        ReadState(p, e.State, refs, warnings);
        // Hız hareket türüne göre seçilir (2 = yürüme).
        if (e.Motion.Moving)
            e.Motion.SpeedUnitsPerSecond = (e.State.Motion == 2 ? e.State.WalkSpeed : e.State.RunSpeed) / 10f;
    }

    private static void ReadNpcTalk(Packet p)
    {
        // Flag 0x01 adds a string, 0x02 a u64, and 0x04 a byte plus a u32.
        var flags = p.ReadByte();
        if ((flags & 0x01) != 0) p.ReadString();
        if ((flags & 0x02) != 0) p.ReadULong();
        if ((flags & 0x04) != 0)
        {
            p.ReadByte();
            p.ReadUInt();
        }
    }

    /// <summary>COS kaydının ReadBionic sonrası ad/sahip alanları (T4 2..9).</summary>
    private static void ReadCosTail(Packet p, EntityData e, byte t4)
    {
        // Traced by T4: 2 gives owner, byte, uid; 3 and 4 give name, owner, byte, uid; 5 gives
        // guild, owner, byte, u32, uid; 6 gives owner, uid; 7 and 8 give uid only; 9 gives name,
        // owner, byte, uid, byte.
        if (t4 is < 2 or > 9) return;
        if (t4 is 3 or 4 or 9) e.Name = p.ReadString();
        else if (t4 == 5) e.GuildName = p.ReadString();
        if (t4 is >= 2 and <= 6 or 9)
        {
            e.OwnerName = p.ReadString();
            if (t4 is >= 2 and <= 5 or 9)
            {
                p.ReadByte();
                if (t4 == 5) p.ReadUInt();
            }
        }
        e.OwnerUniqueId = p.ReadUInt();
        if (t4 == 9) p.ReadByte();
    }

    /// <summary>Oyuncu görünme kaydı: kuşanma, avatar, maske, bionic, ad, guild ve pazar alanları.</summary>
    private static void ReadPlayerSpawn(Packet p, RefData refs, EntityData e, List<string> warnings)
    {
        p.ReadByte();
        // Only HwanLevel and TitleId are kept from these leading bytes.
        e.HwanLevel = p.ReadByte();
        p.ReadByte();
        p.ReadByte();
        e.TitleId = p.ReadByte();
        p.ReadByte();
        // Kuşanma listesi: kimlik u32; bilinmeyen ya da takılabilir eşyada ardından yer baytı.
        var equipCount = p.ReadByte();
        e.Equipment.Clear();
        e.AvatarItems.Clear();
        // EquipmentParsed stays false until both lists have been read, so a throw in between
        // leaves it false.
        e.EquipmentParsed = false;
        for (var i = 0; i < equipCount; i++)
        {
            var itemId = p.ReadUInt();
            // For an unknown item the slot byte is always read. A known equip item reads its slot;
            // any other known item gets slot 0 and reads no byte.
            if (refs.Item(itemId) is not { } gi)
            {
                e.Equipment.Add((itemId, p.ReadByte()));
                continue;
            }
            if (gi.IsJobOutfit) e.WearsJobSuite = true;
            byte slot = 0;
            if (gi.IsEquip) slot = p.ReadByte();
            e.Equipment.Add((itemId, slot));
        }
        p.ReadByte();
        var avatarCount = p.ReadByte();
        for (var i = 0; i < avatarCount; i++)
        {
            var itemId = p.ReadUInt();
            e.AvatarItems.Add((itemId, p.ReadByte()));
        }
        e.EquipmentParsed = true;
        if (p.ReadBool())
        {
            // Maske: türü karakterle eşleşirse ek alanlar gelir.
            var maskId = p.ReadUInt();
            // An unknown mask id throws because its extra fields cannot be sized.
            var mt = refs.TypeOf(maskId) ?? throw new GameParseException($"Oyuncu maske kimliği {maskId} referansta yok; grubun kalanı atlandı.");
            var ct = refs.Char(e.RefId);
            // The extra mask fields follow only when the mask's first two type ids equal the
            // character's T1 and T2.
            if (mt.TypeId1 == ct.T1 && mt.TypeId2 == ct.T2)
            {
                p.ReadByte();
                var mtCount = p.ReadByte();
                for (var i = 0; i < mtCount; i++) p.ReadUInt();
            }
        }
        ReadBionic(p, refs, e, warnings);
        e.Name = p.ReadString();
        e.JobType = p.ReadByte();
        // WearsJobSuite, set during the equipment loop, decides both these three bytes and the
        // guild block below.
        if (e.WearsJobSuite)
        {
            p.ReadByte();
            p.ReadByte();
            p.ReadByte();
        }
        // The mount id follows only when the first bool is true; the second bool is discarded.
        var mount = p.ReadBool();
        _ = p.ReadBool();
        if (mount) p.ReadUInt();   // binek kimliği
        p.ReadByte();
        // A nick type of 3 later adds a stall title and a u32; otherwise StallTitle is cleared.
        var nickType = p.ReadByte();
        e.GuildName = p.ReadString();
        e.GuildNickname = null;
        // Without a job suite a guild block with the nickname follows; with one, GuildNickname
        // stays null.
        if (!e.WearsJobSuite)
        {
            p.ReadUInt();
            e.GuildNickname = p.ReadString();
            p.ReadUInt();
            p.ReadUInt();
            p.ReadUInt();
            p.ReadBool();
            p.ReadByte();
        }
        if (nickType == 3)
        {
            e.StallTitle = p.ReadString();
            p.ReadUInt();
        }
        else e.StallTitle = null;
        p.ReadByte();
        // Both gates work the same way: a nonzero byte, and then a nonzero u32, each adds one u32.
        if (p.ReadByte() != 0) p.ReadUInt();
        if (p.ReadUInt() != 0) p.ReadUInt();
        p.ReadUInt();
        p.ReadByte();
        p.ReadByte();
    }
}
