/*
 * Reads status, state, experience, points, stats, buff, selection, skill-cast and item-use
 * packets, updates the cached player, pets and entities, and reports changes through the supplied
 * raise callback. Every handler reads fields in wire order, so values it does not need are still
 * read and discarded to keep the packet cursor aligned for the next field. Skill begin and skill
 * end packets both end in a block parsed by ReadActionDetail, which feeds per-target hits, kills
 * and positions into the attack log and statistics. Ids that match no player, pet or entity are
 * dropped by most handlers, though casts are still logged.
 */
using System.Globalization;
using Alrorex.GameData;
using Alrorex.Protocol;
using Alrorex.Shared;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

/// <summary>
/// Oyunun sunucudan öğrenilen dünyası. Paketler burada tüketilir.
/// </summary>
public sealed partial class GameWorld
{
    // ---- durum paketleri ----

    private void OnStatus(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        uint uniqueId = p.ReadUInt();
        // This unsigned short is skipped. The mask that follows selects which optional fields come
        // next: bit 1 is HP, bit 2 is MP and bit 4 is the effect block.
        p.ReadUShort();
        byte mask = p.ReadByte();

        if (_player != null && uniqueId == _player.UniqueId)
        {
            // The old values are kept so the event can show both sides, for example HP 500→420,
            // and so the tuple payload carries the previous HP and MP.
            int hp = _player.Hp, mp = _player.Mp;
            if ((mask & 1) != 0) _player.Hp = p.ReadInt();
            if ((mask & 2) != 0) _player.Mp = p.ReadInt();
            // True when HP, MP or both were sent. The event fires even if the new values equal the
            // old ones.
            if ((mask & 3) != 0)
                raise(WorldEventKind.HpMpChanged, $"HP {hp}→{_player.Hp}, MP {mp}→{_player.Mp}", uniqueId, (hp, mp));
            if ((mask & 4) != 0)
            {
                uint previous = _player.BadEffects;
                _player.BadEffects = ReadBadEffects(p);
                // Only a real change raises the event, and the previous flags go out as its
                // payload.
                if (previous != _player.BadEffects)
                    raise(WorldEventKind.BadEffectChanged, $"Durum etkisi: " + BadEffectNames.Describe(_player.BadEffects), uniqueId, previous);
            }
            // The player's own id is never looked up among pets or entities.
            return;
        }

        if (_pets.TryGetValue(uniqueId, out var pet))
        {
            // A mask of exactly 13 (bits 1, 4 and 8) is dropped without reading its fields and
            // without raising PetChanged.
            if (mask == 13)
            {
                return;
            }
            if ((mask & 1) != 0) pet.Hp = p.ReadInt();
            // Pet MP is read only to advance the cursor. Bit 8 is not read for pets.
            if ((mask & 2) != 0) p.ReadUInt();
            if ((mask & 4) != 0) pet.BadEffects = ReadBadEffects(p);
            // Raised for every other pet mask, including a mask of zero.
            raise(WorldEventKind.PetChanged, $"Pet {pet.Name} HP {pet.Hp}/{pet.MaxHp}", uniqueId, null);
            return;
        }
        if (_entities.TryGetValue(uniqueId, out var entity))
        {
            if ((mask & 1) != 0)
            {
                entity.Hp = p.ReadInt();
                // An entity whose HP reaches zero or below stops being the player's selected
                // target.
                if (entity.Hp <= 0 && _player?.SelectedTarget == uniqueId) _player.SelectedTarget = null;
            }
            // Entity MP is skipped. The effect block is not read for entities, so any later bytes
            // stay unread.
            if ((mask & 2) != 0) p.ReadUInt();
        }
    }

    /// <summary>
    /// Durum etkisi bayrakları: 0x20'nin üstündeki her bayrak için bir bayt
    /// daha gelir. Ham bayrakları döndürür; adları üst katman gösterir.
    /// </summary>
    private static uint ReadBadEffects(Packet p)
    {
        // Each set bit above 0x20 carries one extra byte after the flags. For flags 0x41, bit 0x01
        // adds nothing and bit 0x40 adds one byte, so one byte is consumed.
        uint flags = p.ReadUInt();
        for (int i = 0; i < 32; i++)
        {
            uint bit = 1u << i;
            if ((flags & bit) != 0 && bit > 0x20) p.ReadByte();
        }
        return flags;
    }

    private void OnStateUpdate(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        uint uniqueId = p.ReadUInt();
        byte state = p.ReadByte();
        byte value = p.ReadByte();
        bool own = _player != null && uniqueId == _player.UniqueId;
        // Only the player's own state or a known entity's state is updated. Any other id returns
        // without handling the state code.
        BionicState? bionic = own ? _player!.State : _entities.TryGetValue(uniqueId, out var entity) ? entity.State : null;
        if (bionic == null) return;
        switch (state)
        {
            case 0:
                bool wasAlive = bionic.Alive;
                // A value of 0 is stored as 1, so this path never writes a life state of 0.
                bionic.LifeState = value == 0 ? (byte)1 : value;
                // Death handling runs only on the alive-to-dead transition, so a repeated packet
                // does not count the player's death twice.
                if (own && wasAlive && !bionic.Alive)
                {
                    _stats.OnDeath();
                    Note("Ölüm", "Karakter öldü (" + _refs.ZoneName(_player!.Motion.Source.Region) + ")");
                    _attackLog.OnDeath(DateTime.UtcNow, uniqueId, _player!.Name, true, "durum güncellemesi");
                    raise(WorldEventKind.Died, "Karakter öldü (0x30BF yaşam=2)", uniqueId, null);
                }
                else if (own && !wasAlive && bionic.Alive)
                    raise(WorldEventKind.Revived, "Karakter dirildi (0x30BF yaşam=1)", uniqueId, null);
                else if (!own && !bionic.Alive && _pets.TryGetValue(uniqueId, out var lostPet) && !lostPet.Dead)
                {
                    // Pet de bu yolla ölür.
                    lostPet.Dead = true;
                    // Dead is set before the item state and notes, so a later packet for the same
                    // pet skips this block.
                    SetPetItemState(lostPet.RefId, 0x04);
                    Note("Pet", $"Pet öldü: {lostPet.Name}");
                    NotePetEvent(lostPet, "öldü", $"{PetKindName(lostPet.T4)} {lostPet.Name} öldü (0x30BF)");
                }
                // Runs on every such packet for a non-player id that is no longer alive, pets
                // included, not only on the transition.
                if (!own && !bionic.Alive)
                {
                    _stats.OnEntityDied(uniqueId);
                    _attackLog.OnDeath(DateTime.UtcNow, uniqueId, EntityLabel(uniqueId), false, "durum güncellemesi");
                    raise(WorldEventKind.EntityDied, $"Öldü: {uniqueId}", uniqueId, null);
                    if (_player?.SelectedTarget == uniqueId) _player.SelectedTarget = null;
                }
                break;
            // The remaining state codes are copied raw. Codes not listed are ignored.
            case 1: bionic.Motion = value; break;
            case 4: bionic.Body = value; break;
            case 7: bionic.PvpState = value; break;
            case 8: bionic.BattleState = value; break;
            case 11: bionic.ScrollState = value; break;
        }
    }

    private void OnExperience(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        if (_player == null) return;
        // The leading id is skipped, because experience always applies to the player.
        p.ReadUInt();
        long gained = p.ReadLong();
        _stats.OnExp(gained);
        _player.Exp += gained;
        byte before = _player.Level;
        var level = _player.Level;
        // Levels are consumed one at a time while experience strictly exceeds the current level's
        // requirement. For example, at level 10 needing 1000 with 900+300=1200, the loop leaves
        // 200 and level 11, then checks level 11's requirement. The loop stops when a level is
        // missing from the table or its requirement is zero.
        while (_refs.LevelExp.TryGetValue(level, out var needed) && needed > 0 && _player.Exp > needed)
        {
            _player.Exp -= needed;
            level++;
        }
        if (level > before)
        {
            _player.Level = level;
            // Each gained level adds 3 stat points, capped at the ushort maximum so the cast
            // cannot wrap.
            _player.StatPoints = (ushort)Math.Min(ushort.MaxValue, _player.StatPoints + (level - before) * 3);
            _stats.OnLevelUp(level - before);
            Note("Seviye", $"Seviye atladı: {before} → {level}");
            raise(WorldEventKind.LevelUp, $"Seviye atladı: {before} → {level}", _player.UniqueId, null);
        }
        // ExpChanged is always raised, after any LevelUp event.
        raise(WorldEventKind.ExpChanged, $"+{gained} deneyim", _player.UniqueId, gained);
    }

    private void OnPoints(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        if (_player == null) return;
        var kind = p.ReadByte();
        // Kinds other than 1, 2 and 4 read nothing further. Only a gold change raises an event,
        // with the previous gold as its payload.
        switch (kind)
        {
            case 1:
                ulong before = _player.Gold;
                _player.Gold = p.ReadULong();
                _stats.OnGold(before, _player.Gold, DateTime.UtcNow);
                raise(WorldEventKind.GoldChanged, $"Altın {before:N0} → {_player.Gold:N0}", _player.UniqueId, before);
                break;
            case 2: // yetenek puanı
                uint skillBefore = _player.SkillPoints;
                _player.SkillPoints = p.ReadUInt();
                _stats.OnSp(skillBefore, _player.SkillPoints);
                break;
            case 4: _player.BerserkPoints = p.ReadByte(); break;
        }
    }

    private void OnStats(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        if (_player == null) return;
        _player.PhyAtkMin = p.ReadUInt(); _player.PhyAtkMax = p.ReadUInt();
        _player.MagAtkMin = p.ReadUInt(); _player.MagAtkMax = p.ReadUInt();
        _player.PhyDef = p.ReadUShort(); _player.MagDef = p.ReadUShort();
        _player.HitRate = p.ReadUShort(); _player.ParryRate = p.ReadUShort();
        // The first stats packet, with MaxHp still null, always raises the event. Later packets
        // raise it only when max HP or MP changes, and the payload tells the two cases apart.
        bool first = _player.MaxHp == null;
        var before = (_player.MaxHp, _player.MaxMp);
        _player.MaxHp = p.ReadInt(); _player.MaxMp = p.ReadInt();
        _player.Str = p.ReadUShort(); _player.Int = p.ReadUShort();
        _player.StatsKnown = true;
        if (first || before != (_player.MaxHp, _player.MaxMp))
            raise(WorldEventKind.MaxHpMpKnown, $"İstatistik (0x303D): HP {_player.Hp}/{_player.MaxHp}, MP {_player.Mp}/{_player.MaxMp}", _player.UniqueId, first);
    }

    private void OnBuffAdd(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        uint uniqueId = p.ReadUInt();
        uint skillId = p.ReadUInt();
        uint token = p.ReadUInt();
        // A zero token is ignored for every id.
        if (token == 0) return;
        if (_player != null && uniqueId == _player.UniqueId)
        {
            var now = DateTime.UtcNow;
            var sighting = BuffData.LedgerOf(this).Observe(
                token, skillId, now, BuffTiming.IsStartEvent(WorldLoadedUtc, _player.Teleporting, now));
            // An existing buff is reused only when both token and skill match, so a repeated
            // notice updates it in place.
            var buff = _player.State.Buffs.FirstOrDefault(b => b.Token == token && b.SkillId == skillId);
            if (buff == null)
            {
                buff = new BuffData
                {
                    SkillId = skillId, Token = token,
                    Ref = _refs.Skill(skillId)
                };
                // Any other buff holding this token is removed first, so a token maps to at most
                // one buff.
                _player.State.Buffs.RemoveAll(b => b.Token == token);
                _player.State.Buffs.Add(buff);
            }
            buff.Apply(sighting);
            raise(WorldEventKind.BuffAdded,
                (sighting.IsNew ? "Buff eklendi" : "Buff yeniden bildirildi") + ": " + (buff.Ref?.Name ?? skillId.ToString()),
                uniqueId, buff);
        }
        else if (_entities.TryGetValue(uniqueId, out var entity))
        {
            // Entity buffs are always replaced by token and raise no event.
            entity.State.Buffs.RemoveAll(b => b.Token == token);
            entity.State.Buffs.Add(new BuffData { SkillId = skillId, Token = token, Ref = _refs.Skill(skillId) });
        }
    }

    private void OnBuffRemove(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        byte count = p.ReadByte();
        for (int i = 0; i < count; i++)
        {
            uint token = p.ReadUInt();
            // The token is already read before it is skipped, so alignment holds.
            if (token == 0) continue;
            if (_player != null)
            {
                // Player buffs are searched first. A match raises BuffRemoved and moves on to the
                // next token without touching entities.
                var buff = _player.State.Buffs.FirstOrDefault(b => b.Token == token);
                if (buff != null)
                {
                    _player.State.Buffs.Remove(buff);
                    raise(WorldEventKind.BuffRemoved, "Buff bitti: " + (buff.Ref?.Name ?? buff.SkillId.ToString()), _player.UniqueId, buff);
                    continue;
                }
            }
            // Otherwise, entities are scanned until one of them drops the token.
            foreach (var entity in _entities.Values)
                if (entity.State.Buffs.RemoveAll(b => b.Token == token) > 0)
                    break;
        }
    }

    private void OnSelect(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        // A status byte other than 1, or no player, ends handling with nothing else read.
        if (p.ReadByte() != 1 || _player == null) return;
        uint targetId = p.ReadUInt();
        _player.SelectedTarget = targetId;
        // The order of checks matters. The flag is read only for a known monster or NPC with bytes
        // left, and HP is read only when the flag is set and at least 4 bytes remain.
        if (_entities.TryGetValue(targetId, out var entity) && entity.Kind is EntityKind.Monster or EntityKind.Npc
            && p.Remaining > 0 && p.ReadBool() && p.Remaining >= 4)
        {
            entity.Hp = p.ReadInt();
        }
        raise(WorldEventKind.Selected, $"Seçildi: {targetId}", targetId, null);
    }

    private void OnSkillBegin(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        // Only a status byte of 1 is parsed. The count byte is carried in the SkillBegan payload.
        if (p.ReadByte() != 1) return;
        byte count = p.ReadByte();
        p.ReadByte();
        uint skillId = p.ReadUInt();
        uint executor = p.ReadUInt();
        uint actionId = p.ReadUInt();
        p.ReadUInt();
        uint target = p.ReadUInt();
        p.ReadByte();
        byte detailFlag = p.ReadByte();
        if (_player != null)
        {
            // Kill statistics count an attack only when the player targets a known monster other
            // than itself.
            if (executor == _player.UniqueId && target != _player.UniqueId
                && _entities.TryGetValue(target, out var targetEntity) && targetEntity.Kind == EntityKind.Monster)
                _stats.OnAttack(target);
        }
        // Every cast is logged, whoever the executor is, before the detail block is parsed, so
        // ReadActionDetail can find the executor by actionId.
        _attackLog.OnCast(DateTime.UtcNow, actionId, skillId, _refs.Skill(skillId),
            executor, EntityLabel(executor), _player != null && executor == _player.UniqueId,
            _entities.TryGetValue(executor, out var exec) && exec.Kind == EntityKind.Player,
            target, EntityLabel(target), _player != null && target == _player.UniqueId, _player?.SelectedTarget);
        ReadActionDetail(p, detailFlag, executor, actionId);
        if (_player != null && executor == _player.UniqueId)
        {
            var skill = _player.Skills.FirstOrDefault(s => s.Id == skillId);
            // The cast time is stored as milliseconds from Environment.TickCount64.
            if (skill != null) skill.LastCastTick = Environment.TickCount64;
            raise(WorldEventKind.SkillBegan, $"Beceri başladı: {_refs.Skill(skillId)?.Name ?? skillId.ToString()} → {target}", target, (skillId, actionId, count));
        }
        else if (_entities.TryGetValue(executor, out var entity))
        {
            // Every known non-player executor's current target is recorded, even when the target
            // is not the player.
            entity.TargetId = target;
            if (target == _player?.UniqueId && IsHostileTowardsMe(entity, skillId))
            {
                entity.LastAttackedMeUtc = DateTime.UtcNow;
                raise(WorldEventKind.AttackedByEntity, "Saldırı aldı: " + entity.Name, executor, skillId);
                if (entity.Kind == EntityKind.Player)
                    Note("Oyuncu saldırısı", "Oyuncu saldırdı: " + entity.Name);
            }
        }
    }

    internal bool IsHostileTowardsMe(EntityData executor, uint skillId)
    {
        // Non-player executors always count as hostile. For players, an unknown skill counts as
        // not hostile. A known skill is hostile when it is an attack, or when it targets only
        // enemy players and not allies, party or self.
        if (executor.Kind != EntityKind.Player)
            return true;
        var skill = _refs.Skill(skillId);
        return skill != null && (skill.IsAttack
            || (skill.TargetEnemyPlayer && !skill.TargetAlly && !skill.TargetParty && !skill.TargetSelf));
    }

    private void OnSkillEnd(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        if (p.ReadByte() != 1) return;
        uint actionId = p.ReadUInt();
        p.ReadUInt();
        byte flag = p.ReadByte();
        // No executor is carried here, so 0 is passed. The killer then comes from the attack log's
        // record of actionId.
        ReadActionDetail(p, flag, 0, actionId);
    }

    /// <summary>
    /// Falls back from the player's name to a non-empty entity name, and then to the id formatted
    /// with the invariant culture.
    /// </summary>
    private string EntityLabel(uint uid)
        => _player != null && uid == _player.UniqueId ? _player.Name
            : _entities.TryGetValue(uid, out var e) && e.Name.Length > 0 ? e.Name
            : uid.ToString(CultureInfo.InvariantCulture);

    private void ReadActionDetail(Packet p, byte flag, uint executor, uint actionId = 0)
    {
        if ((flag & 1) != 0)
        {
            // The block is a grid: rows targets, each with up to results effect entries.
            byte results = p.ReadByte();
            byte rows = p.ReadByte();
            for (int i = 0; i < rows; i++)
            {
                uint targetId = p.ReadUInt();
                _entities.TryGetValue(targetId, out var targetEntity);
                long? damage = null;
                int hitCount = 0;
                bool missed = false, blocked = false, killed = false;
                for (int j = 0; j < results; j++)
                {
                    byte effect = p.ReadByte();
                    // Effect 0x08 ends this target's entries early. The rest of its slots are not
                    // read.
                    if (effect == 0x08) break;
                    hitCount++;
                    // Bit 0x80 marks a killing hit. A known target is set to life state 2 right
                    // away.
                    if ((effect & 0x80) != 0)
                    {
                        killed = true;
                        if (targetEntity != null)
                        {
                            targetEntity.State.LifeState = 2;
                            _stats.OnEntityDied(targetId);
                        }
                    }
                    // Effect 0x02 carries no damage bytes and marks the row as blocked. Any other
                    // effect has a status byte (0x02 marks a miss), three damage bytes and an int
                    // that is skipped.
                    if (effect != 0x02)
                    {
                        missed |= p.ReadByte() == 0x02;
                        int dmg = p.ReadByte(), dmg2 = p.ReadByte(), dmg3 = p.ReadByte();
                        // The three damage bytes form a little-endian 24-bit value, so
                        // 0x10,0x27,0x00 gives 10000. Damage is summed over all hits on the
                        // target.
                        damage = (damage ?? 0) + (dmg | (dmg2 << 8) | (dmg3 << 16));
                        p.ReadInt();
                    }
                    else blocked = true;
                    // With the kill bit masked off, effect 5 is followed by a new position for the
                    // target.
                    if ((effect & 0x7F) == 0x05)
                    {
                        var position = AlrorexParsers.ReadIntPosition(p);
                        if (targetEntity != null) targetEntity.Motion.Source = position;
                    }
                }
                _attackLog.OnHits(actionId, targetId, damage, hitCount, missed, blocked, killed);
                if (killed)
                {
                    var origin = _attackLog.ExecutorOf(actionId);
                    // The attack log's record of the action decides who made the kill. The
                    // executor argument is used only when that record is missing.
                    bool mine = origin?.Mine ?? (executor != 0 && _player != null && executor == _player.UniqueId);
                    _attackLog.OnDeath(DateTime.UtcNow, targetId, EntityLabel(targetId),
                        _player != null && targetId == _player.UniqueId, "öldüren vuruş", mine, origin?.Name ?? (executor == 0 ? null : EntityLabel(executor)));
                }
            }
        }
        // Flag bit 8 adds the executor's position. With executor 0 it is read but matches nothing.
        if ((flag & 8) != 0)
        {
            var executorPosition = AlrorexParsers.ReadIntPosition(p);
            if (_player != null && executor == _player.UniqueId)
                _player.Motion.Source = executorPosition;
            else if (_entities.TryGetValue(executor, out var entity))
                entity.Motion.Source = executorPosition;
        }
    }

    private void OnItemUse(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        if (_player == null) return;
        if (p.ReadByte() != 1)
        {
            // The failure reason is read only if two bytes remain, and defaults to 0 otherwise.
            ushort reason = p.Remaining >= 2 ? p.ReadUShort() : (ushort)0;
            raise(WorldEventKind.ItemUseResult, $"Eşya kullanılamadı (0xB04C hata {reason})", null, (false, (byte)0, 0, reason));
            return;
        }
        byte index = p.ReadByte();
        ushort amount = p.ReadUShort();
        if (_player.Inventory.TryGetValue(index, out var item))
        {
            // An amount of 0 empties the slot. Both events below are raised even when the slot is
            // unknown.
            if (amount == 0) _player.Inventory.Remove(index);
            else item.Amount = amount;
        }
        raise(WorldEventKind.ItemUseResult, $"Eşya kullanıldı: yer {index}, kalan {amount}", null, (true, index, (int)amount, (ushort)0));
        raise(WorldEventKind.Inventory, $"yer {index} → {amount}", null, index);
    }
}
