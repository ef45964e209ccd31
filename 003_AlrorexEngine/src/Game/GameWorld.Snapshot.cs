/*
 * Builds a read-only WorldSnapshot of the whole game state and routes several packet families into
 * trade, stall, avatar, guild and social state. Snapshot holds _gate for its whole run, so every
 * view comes from one consistent moment, and it reads the clock once so all motion estimates share
 * the same instant. Guild info arrives as chunks: a start opcode opens a MemoryStream, data
 * opcodes append to it, and an end opcode parses the collected bytes in one pass. Social invites
 * are only recorded in a bounded list and reported as notes.
 */
using Alrorex.GameData;
using Alrorex.Protocol;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

public sealed partial class GameWorld
{
    /// <summary>
    /// maxEntities caps non-player entities, and SnapshotMaxPlayers caps players separately. A
    /// value of zero or less returns no players and, through Take, no non-players either.
    /// </summary>
    public WorldSnapshot Snapshot(int maxEntities = 120)
    {
        // The helpers ending in Locked are called inside this lock, and everything returned is
        // copied into lists or views while the lock is held.
        lock (_gate)
        {
            // One tick value is used for the character estimate, the entity distances and
            // IsMovingAt, so positions in one snapshot never come from different instants.
            var now = Environment.TickCount64;
            PlayerData? pl = _player;
            CharacterView? character = null;
            if (pl != null)
            {
                var estimate = pl.Motion.CurrentEstimate(now);
                // ExpToNext stays null when the level has no LevelExp entry, for example at a
                // level past the end of the table.
                long? expToNext = _refs.LevelExp.TryGetValue(pl.Level, out var expN) ? expN : null;
                // Moving is reported only while the estimate is more than 0.5 units from the
                // destination, so a player who has arrived shows as stopped even if Motion.Moving
                // is still set. Destination coordinates are null unless Moving is set.
                character = new CharacterView
                {
                    Server = _server, Name = pl.Name, UniqueId = pl.UniqueId, ModelId = pl.ModelId,
                    ModelCode = pl.ModelRef?.Code ?? string.Empty,
                    Race = pl.ModelRef?.Country switch { 0 => "Çin", 1 => "Avrupa", _ => "bilinmiyor" },
                    Gender = pl.ModelRef?.Gender switch { 0 => "Kadın", 1 => "Erkek", _ => "bilinmiyor" },
                    Level = pl.Level, Exp = pl.Exp, ExpToNext = expToNext,
                    Gold = pl.Gold, SkillPoints = pl.SkillPoints, StatPoints = pl.StatPoints,
                    BerserkPoints = pl.BerserkPoints, Str = pl.Str, Int = pl.Int, PvpState = pl.State.PvpState,
                    Hp = pl.Hp, MaxHp = pl.MaxHp, Mp = pl.Mp, MaxMp = pl.MaxMp,
                    Alive = pl.State.Alive, LifeState = pl.State.Alive ? "Yaşıyor" : "Ölü",
                    Motion = pl.State.Motion switch { 2 => "Yürüyor", 3 => "Koşuyor", 4 => "Oturuyor", _ => "Duruyor" },
                    Body = pl.State.Body switch
                    {
                        1 => "Hwan", 2 => "Dokunulmaz",
                        5 => "Berserk", 6 => "Gizlilik",
                        7 => "Görünmez", _ => "Normal"
                    },
                    WalkSpeed = pl.State.WalkSpeed, RunSpeed = pl.State.RunSpeed,
                    Region = estimate.Region, RegionName = _refs.ZoneName(estimate.Region), InDungeon = estimate.IsDungeon,
                    X = estimate.X, Y = estimate.Y, Z = estimate.ZOffset,
                    Moving = pl.Motion.Moving && pl.Motion.Destination.HasValue && estimate.DistanceTo(pl.Motion.Destination.Value) > 0.5,
                    DestinationX = pl.Motion.Moving ? pl.Motion.Destination?.X : null,
                    DestinationY = pl.Motion.Moving ? pl.Motion.Destination?.Y : null,
                    BadEffects = pl.BadEffects,
                    BadEffectsText = BadEffectNames.Describe(pl.BadEffects),
                    Teleporting = pl.Teleporting, WorldLoadedUtc = WorldLoadedUtc,
                    SelectedTargetId = pl.SelectedTarget, InCombat = pl.InCombat,
                    Job = pl.JobType switch { 1 => "Tüccar", 2 => "Hırsız", 3 => "Avcı", _ => "Yok" },
                    PkState = pl.PvpState,
                };
            }
            // The slot number decides the list: slots below WearCount go to equipment, and slots
            // from InventoryFirstSlot up go to the bag list. A slot outside both ranges appears in
            // neither list.
            var inv = pl?.Inventory.Values.Where(i => i.Slot >= InventoryFirstSlot).Select(InvView).ToList() ?? [];
            var equip = pl?.Inventory.Values.Where(i => i.Slot < InventoryConstants.WearCount).Select(InvView).ToList() ?? [];
            var skills = pl?.Skills.Select(ToSkillView).ToList() ?? [];
            var buffs = pl?.State.Buffs.Select(b =>
            {
                // Building the view changes the buff, because each buff is first updated from the
                // ledger's observation of its token, skill and first-seen time. Calling Snapshot
                // therefore has a side effect on buff state.
                b.Apply(BuffData.LedgerOf(this).Observe(b.Token, b.SkillId, b.FirstSeenUtc, b.StartKnown));
                return b.ToView();
            }).ToList() ?? [];
            var playerPos = pl?.Motion.CurrentEstimate(now);
            // Entities are sorted by distance from the player. With no player every key is 0, and
            // because OrderBy is stable they keep dictionary order.
            var local = _entities.Values.Select(e => (e, pos: e.Motion.CurrentEstimate(now))).OrderBy(x => playerPos?.DistanceTo(x.pos) ?? 0).ToList();
            // Players and other entities are limited separately, so many nearby players cannot
            // push out monsters. The two sets are then merged and sorted by distance again.
            var entities = local.Where(x => x.e.Kind == EntityKind.Player).Take(maxEntities <= 0 ? 0 : SnapshotMaxPlayers)
                .Concat(local.Where(x => x.e.Kind != EntityKind.Player).Take(maxEntities))
                .OrderBy(x => playerPos?.DistanceTo(x.pos) ?? 0).Select(x => new EntityView(
                    x.e.UniqueId, x.e.RefId, x.e.Kind.ToString(), x.e.Name, x.e.Code, x.pos.X, x.pos.Y, x.pos.Region,
                    x.e.Hp, x.e.MaxHp, x.e.Level, RarityText(x.e), !x.e.State.Alive, x.e.Motion.IsMovingAt(now), x.e.TargetId,
                    x.e.OwnerName ?? string.Empty, pl is not null && x.e.TargetId == pl.UniqueId, x.e.GuildName ?? string.Empty,
                    EquipmentText(x.e), x.e.StallTitle, x.e.JobType switch { 1 => "Tüccar", 2 => "Hırsız", 3 => "Avcı", _ => string.Empty })
                {
                    // These extra fields are not constructor parameters, so they are set through
                    // the initializer.
                    EquipmentItems = EquipmentItemsOf(x.e), EquipmentParsed = x.e.EquipmentParsed,
                    HwanLevel = x.e.HwanLevel, TitleId = x.e.TitleId, GuildNickname = x.e.GuildNickname,
                }).ToList();
            // HpMp packs HP in the high nibble and MP in the low nibble, each scaled by 10. For
            // example, 0xA5 gives HP 100 and MP 50, and the largest nibble, 15, gives 150, which
            // still fits in a byte.
            var party = _party is null ? null : new PartyView(_party.PartyId, _party.LeaderId, PartySettingText(_party.Setting), _party.Members.Select(m => new PartyMemberView(m.MemberId, m.Name, m.Guild, m.Level, (byte)((m.HpMp >> 4) * 10), (byte)((m.HpMp & 0x0F) * 10), m.Position.Region, m.Position.X, m.Position.Y)).ToList());
            // The HGP percentage uses integer division. For example, h = 50 with MaxHgp 200 gives
            // 25, and a missing Hgp gives null.
            var pets = _pets.Values.Select(c => new CosView(c.UniqueId, c.RefId, c.T4 switch { 1 => "Binek", 2 => "Kervan", 3 => "Saldırı peti", 4 => "Toplama peti", 9 => "Fellow", _ => "COS" }, c.Name, c.Hp, c.MaxHp, BadEffectNames.Describe(c.BadEffects), c.T4, c.Level, c.Hgp is { } h ? h * 100 / CosData.MaxHgp : null, c.Dead)).ToList();
            // Only bag slots whose Ref marks a pet are listed. Ref is non-null after this filter,
            // because a null Ref makes the condition false.
            var petItems = pl?.Inventory.Values.Where(i => i.Slot >= InventoryFirstSlot && (i.Ref?.IsPet ?? false))
                .Select(i => new PetItemView(i.Slot, i.ItemId, i.Ref!.Name, i.Ref.T4 switch { 1 => "Saldırı peti", 2 => "Toplama peti", 3 => "Fellow", _ => $"pet {i.Ref.T4}" }, i.PetState, i.PetName))
                .ToList() ?? [];

            // InventoryFree is capacity minus InventoryFirstSlot minus the bag item count, clamped
            // at 0. For example, capacity 50, a first bag slot of 13 and 30 bag items give 7. For
            // each mastery, the skill count includes the skills whose Mastery1 equals the mastery
            // number.
            return new WorldSnapshot
            {
                Revision = _revision,
                Character = character,
                InventoryCapacity = pl?.InventoryCapacity ?? (byte)0,
                InventoryFree = pl is null ? null : Math.Max(0, pl.InventoryCapacity - InventoryFirstSlot - inv.Count),
                Inventory = inv,
                Equipment = equip,
                Skills = skills,
                Avatars = pl?.Avatars.Values.Select(InvView).ToList() ?? [],
                Masteries = pl?.Masteries.Select(m => new MasteryView(m.Number, m.Point, _refs.MasteryName(m.Number), pl.Skills.Count(k => k.Ref?.Mastery1 == (int)m.Number))).ToList() ?? [],
                Buffs = buffs,
                Entities = entities,
                Party = party,
                Pets = pets,
                PetItems = petItems,
                RecentActions = _actions.ToList(),
                Warnings = _warnings.ToList(),
                PetDetails = BuildPetDetails(),
                PetEvents = PetEventsSnapshot(),
                StorageLoaded = StorageLoaded,
                StorageCapacity = _storageCapacity,
                StorageGold = _storageGold,
                Storage = _storage.Values.Select(InvView).ToList(),
                Stats = _stats.View(DateTime.UtcNow),
                Chat = _chat.Items,
                Notifications = _notes.Items,
                AttackLog = _attackLog.Snapshot(),
                PartyExtras = PartyExtrasLocked(),
                Guild = GuildViewLocked(),
                Academy = AcademyViewLocked(),
                PlayerJid = PickupPlayerJid(pl),
                PickupGround = PickupGroundOf(local),
                Navigation = Bot.Navigation.Navigator.Describe(this),
                Trade = TradeViewLocked(),
                TradeRequests = TradeRequestsLocked(),
                Stall = StallViewLocked(),
                UnionParty = UnionPartyViewLocked(),
            };
        }
    }

    /// <summary>
    /// Items with no reference entry appear as "#id". A positive Slot value is shown as a "+N"
    /// suffix after the item name.
    /// </summary>
    private string EquipmentText(EntityData e) => string.Join(", ", e.Equipment.Select(q =>
    {
        var ri = _refs.Item(q.Id);
        return ri is null ? $"#{q.Id}" : (q.Slot > 0 ? $"{ri.Name} +{q.Slot}" : ri.Name);
    }));

    private IReadOnlyList<EquippedItemView> EquipmentItemsOf(EntityData e)
    {
        // When the entity has nothing equipped, a shared empty array is returned instead of
        // allocating a list.
        if (e.Equipment.Count == 0 && e.AvatarItems.Count == 0) return Array.Empty<EquippedItemView>();
        var list = new List<EquippedItemView>(e.Equipment.Count + e.AvatarItems.Count);
        // Order is the index within its own list, so equipment and avatars both start at 0.
        for (int i = 0; i < e.Equipment.Count; i++) AddEquip(e.Equipment[i], false, i, list);
        // Avatar items are added after equipment and carry the true flag, which is the only thing
        // that tells them apart in the combined list.
        for (int i = 0; i < e.AvatarItems.Count; i++) AddEquip(e.AvatarItems[i], true, i, list);
        return list;
    }

    private static SkillView ToSkillView(SkillData s)
    {
        var r = s.Ref;
        // The remaining cooldown counts from the last own cast; null when the skill was not cast or is ready.
        var left = r is null || s.LastCastTick == 0 ? 0 : r.ReuseMs - (int)(Environment.TickCount64 - s.LastCastTick);
        // For example, ReuseMs 5000 with a cast 2000 ms ago leaves 3000, and values of 0 or less
        // become null. A skill counts as a buff only when it is not passive, not an attack, not a
        // resurrection and has a positive BuffDurationMs. Property patterns on a null Ref evaluate
        // to false.
        return new SkillView(s.Id, r?.Code ?? string.Empty, r?.Name ?? s.Id.ToString(), r?.Level ?? 0, r?.IsPassive ?? false,
            r?.IsAttack ?? false, r is { IsPassive: false, IsAttack: false, IsResurrection: false, BuffDurationMs: > 0 },
            r?.ConsumeMp ?? 0, r?.ReuseMs ?? 0, r?.Range ?? 0, s.Enabled, left > 0 ? left : null, r?.Icon ?? string.Empty,
            r?.Group ?? string.Empty, r?.IsResurrection ?? false, r?.HealsHp ?? false, r?.HealsMp ?? false,
            r is { TargetRequired: false }, r?.IsPartyBuff ?? false);
    }

    /// <summary>
    /// Entities that are not monsters get an empty string. Rarity codes with no case here fall
    /// through to "nadirlik N".
    /// </summary>
    private static string RarityText(EntityData e) => e.Kind != EntityKind.Monster ? string.Empty : e.Rarity switch
    {
        0 => "Genel", 1 => "Şampiyon", 3 => "Unique", 4 => "Dev", 5 => "Titan", 6 => "Elit", 7 => "Güçlü elit", 8 => "Unique", 16 => "Parti", 17 => "Şampiyon parti", 19 => "Unique parti", 20 => "Dev parti", 21 => "Titan parti", 22 => "Elit parti", 24 => "Unique parti", _ => $"nadirlik {e.Rarity}"
    };

    /// <summary>
    /// Bit 0x01 picks shared or free experience, bit 0x02 picks shared or free items, and bit 0x04
    /// adds the invite clause. For example, 0x05 gives shared experience, free items and invites
    /// allowed.
    /// </summary>
    public static string PartySettingText(byte s) =>
        (((s & 0x01) != 0 ? "Deneyim paylaşımlı" : "Deneyim serbest") + ", " +
        ((s & 0x02) != 0 ? "eşya paylaşımlı" : "eşya serbest") + ((s & 0x04) != 0 ? ", üyeler davet edebilir" : string.Empty));

    /// <summary>
    /// The first handler that returns true takes the packet. The avatar handler receives whatever
    /// trade and stall did not take.
    /// </summary>
    private void OnExtraPacket(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        if (OnTradePacket(p, raise)) return;
        if (OnStallPacket(p, raise)) return;
        OnAvatarPacket(p, raise);
    }

    /// <summary>
    /// Avatar is tried first here, then trade; stall gets the operation only if neither handled it.
    /// </summary>
    private void OnExtraInventoryOperation(byte type, Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        if (OnAvatarOperation(type, p, raise)) return;
        if (OnTradeOperation(type, p, raise)) return;
        OnStallOperation(type, p, raise);
    }

    /// <summary>
    /// Opcodes not listed below are ignored.
    /// </summary>
    private void OnGuildFamily(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        var s = _social;
        switch (p.Opcode)
        {
            // A new start throws away any unfinished buffer, so leftover chunks from an
            // interrupted transfer are not mixed into the next one.
            case 0x34B3: s.InfoChunks?.Dispose(); s.InfoChunks = new MemoryStream(); break;
            // The ??= creates a buffer when a chunk arrives without a start, so that data is still
            // collected.
            case 0x3101: (s.InfoChunks ??= new MemoryStream()).Write(p.PayloadSpan); break;
            case 0x34B4: OnGuildInfoEnd(); break;
            case 0x30FF: OnGuildEntityUpdate(GuildParsers.ReadGuildEntityUpdate(p)); break;
            case 0x38F5:
                var mru = GuildParsers.ReadMemberRegionUpdate(p.PayloadSpan);
                // Parsed region updates are stored per member pointer with the time they were
                // received. Payloads that cannot be parsed are counted, and their first 32 bytes
                // are kept as hex with a local timestamp.
                if (mru is { } g) { s.Regions[g.MemberDataPtr] = (g.RegionData, DateTime.UtcNow); s.RegionUpdates++; }
                else { s.UnknownUpdates++; s.LastUnknownUpdate = $"{DateTime.Now:HH:mm:ss} {Convert.ToHexString(p.PayloadSpan[..Math.Min(p.PayloadSpan.Length, 32)])}"; }
                break;
            // Academy packets are not parsed here; only the count, the time, the length and the
            // first 96 payload bytes as hex are kept.
            case 0x3C81: s.AcademyUtc = DateTime.UtcNow; s.AcademyCount++; s.AcademyBytes = p.Length;
                s.AcademyHead = Convert.ToHexString(p.PayloadSpan[..Math.Min(p.PayloadSpan.Length, 96)]); break;
        }
    }

    private void OnGuildInfoEnd()
    {
        var s = _social;
        // An end opcode with no open buffer is ignored.
        if (s.InfoChunks is null) return;
        // The buffer is released before parsing, so a failed parse does not leave stale chunks
        // behind. The counters are updated whether or not parsing succeeds.
        var data = s.InfoChunks.ToArray(); s.InfoChunks.Dispose(); s.InfoChunks = null;
        s.InfoUtc = DateTime.UtcNow; s.InfoCount++; s.InfoBytes = data.Length;
        try
        {
            // A successful parse clears the stored member regions, while a GameParseException sets
            // Info to null, keeps the message and adds a warning.
            s.Info = GuildParsers.ReadGuildInfo(data);
            s.ParseError = null;
            s.Regions.Clear();
        }
        catch (GameParseException ex) { s.Info = null; s.ParseError = ex.Message; AddWarning("0x3101 guild verisi ayrıştırılamadı: " + ex.Message); }
    }

    private void OnGuildEntityUpdate(GuildEntityUpdate u)
    {
        // An update for the player's own id is stored as Self rather than applied to an entity.
        if (_player is { } me && u.UniqueId == me.UniqueId)
        {
            _social.Self = u; _social.SelfUtc = DateTime.UtcNow;
            return;
        }
        // Updates for ids that are not tracked entities are dropped.
        if (_entities.TryGetValue(u.UniqueId, out var e)) { e.GuildName = u.GuildName; e.GuildNickname = u.Nickname; }
    }

    /// <summary>
    /// Bir davet kaydını listeye ekler.
    /// </summary>
    private void OnSocialInvite(byte type, uint player, Action<WorldEventKind, string, uint?, object?> raise)
    {
        // When the entity is unknown or has an empty name, the name falls back to the id as eight
        // hex digits.
        var who = _entities.TryGetValue(player, out var e) && e.Name.Length > 0 ? e.Name : $"#{player:X8}";
        var inv = new SocialInviteView(DateTime.UtcNow, type, player, who, "gönderilmedi: kabul/ret biçimi ALROREX'da doğrulanmadı (kanıt yok)");
        _social.Invites.Add(inv);
        // The list works as a bounded queue: once it grows past MaxSocialInvites, the oldest entry
        // is removed.
        if (_social.Invites.Count > MaxSocialInvites) _social.Invites.RemoveAt(0);
        // The invite is only recorded and reported as a note; no reply is sent.
        Note("Davet", inv.TypeText + ": " + who + " (yanıt gönderilmez)");
    }
}
