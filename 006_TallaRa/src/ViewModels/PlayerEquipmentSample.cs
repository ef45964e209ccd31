using System.Collections.Generic;
using Alrorex.GameData;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels
{
    /// <summary>
    /// Static sample for the UI smoke test. Every item code below is looked up in the game
    /// tables passed to <see cref="Build"/>; codes the tables do not know are reported.
    /// Three players exercise the contract: a complete outfit with an avatar overlay, a
    /// partial outfit whose owner holds a stall, and a second outfit with an avatar overlay.
    /// </summary>
    public static class PlayerEquipmentSample
    {
        /// <summary>An id the game tables do not know.</summary>
        public const uint UnknownId = 4000000;

        /// <summary>
        /// MissingCodes lists, in lookup order, every code the tables did not resolve; those items
        /// are left out of their rows.
        /// </summary>
        public sealed record Result(WorldSnapshot World, uint SelectedId,
            IReadOnlyList<string> MissingCodes);

        /// <param name="refs">real game tables; every row is <b>checked</b> against them</param>
        public static Result Build(RefData refs)
        {
            var missing = new List<string>();

            // Full female outfit with a bow and arrows.
            var fullItems = Row(false, new[]
            {
                ("ITEM_CH_W_CLOTHES_10_HA_A", (byte)6), ("ITEM_CH_W_CLOTHES_10_BA_B", (byte)6),
                ("ITEM_CH_W_CLOTHES_10_SA_A", (byte)6), ("ITEM_CH_W_CLOTHES_10_AA_A", (byte)5),
                ("ITEM_CH_W_CLOTHES_10_LA_A", (byte)6),
                ("ITEM_CH_W_CLOTHES_10_FA_A_RARE", (byte)5),
                ("ITEM_CH_BOW_11_A", (byte)7),
                ("ITEM_ETC_AMMO_ARROW_01", (byte)0),
            });
            var fullAvatar = Row(true, new[]
            {
                ("ITEM_MALL_AVATAR_W_EVENT_WINTER", (byte)0),
                ("ITEM_MALL_AVATAR_W_EVENT_WINTER_HAT", (byte)0),
                ("ITEM_MALL_AVATAR_W_EVENT_WINTER_ATTACH", (byte)0),
                ("ITEM_MALL_AVATAR_W_AMALRUN", (byte)0),
            });
            // Appended after the resolved avatar items with an id the tables lack, empty texts and
            // false where Row passes true.
            fullAvatar.Add(new EquippedItemView(UnknownId, 0, true, fullAvatar.Count,
                false, "", "", "", 0, 0, 0, 0, 0, 0, false));

            // Partial male outfit with a rare chest and a spear.
            var walking = Row(false, new[]
            {
                ("ITEM_CH_M_CLOTHES_10_CA_C", (byte)5), ("ITEM_CH_M_CLOTHES_10_BA_C", (byte)7),
                ("ITEM_CH_M_CLOTHES_10_FA_B_RARE", (byte)5),
                ("ITEM_CH_SPEAR_10_C", (byte)6),
            });
            // Combined with avatarMale below; each Row numbers its items from 0, so base and
            // avatar positions restart separately.
            var idle = Row(false, new[]
            {
                ("ITEM_CH_M_CLOTHES_10_CA_C", (byte)7), ("ITEM_CH_M_CLOTHES_10_BA_C", (byte)7),
                ("ITEM_CH_SWORD_10_C", (byte)6), ("ITEM_CH_SHIELD_10_C", (byte)6),
                ("ITEM_CH_M_TRADE_THIEF_03", (byte)0),
            });
            var avatarMale = Row(true, new[]
            {
                ("ITEM_MALL_AVATAR_M_NASRUN", (byte)0),
            });

            var me = new CharacterView { Server = "örnek", Name = "Örnek karakter",
                UniqueId = 900001, X = 6430, Y = 1040 };
            var world = new WorldSnapshot
            {
                Character = me,
                Entities =
                [
                    Player(900101, "Örnek_Okçu", 6442.5f, 1046f, "ÖrnekGuild", null, null,
                           string.Empty, [.. fullItems, .. fullAvatar]),
                    Player(900102, "Örnek_Mızrak", 6418f, 1061f, "ÖrnekGuild",
                           "Lider", "Örnek tezgâh: +7 set", string.Empty, walking),
                    Player(900103, "Örnek_Hırsız", 6475f, 1002f, null, null, null, "Hırsız",
                           [.. idle, .. avatarMale]),
                ],
            };

            // Every sample player has EquipmentParsed set, so the panel never shows the
            // incomplete-list status for them.
            static EntityView Player(uint id, string name, float x, float y, string? guild,
                string? guildNick, string? stall, string job,
                IReadOnlyList<EquippedItemView> items)
            {
                return new EntityView(id, 0, "Player", name, string.Empty, x, y, 25000,
                    null, null, null, string.Empty, false, false, null, null, false,
                    guild, string.Empty, stall, job, false)
                {
                    EquipmentItems = items,
                    EquipmentParsed = true,
                    GuildNickname = guildNick,
                };
            }

            // Unknown codes are recorded, not thrown. Positions come from row.Count, so a skipped
            // code leaves no gap. Non-equipment items always get degree 0.
            List<EquippedItemView> Row(bool avatar, (string Code, byte Degree)[] list)
            {
                var row = new List<EquippedItemView>();
                foreach (var (code, degree) in list)
                {
                    var r = refs.ItemByCode(code);
                    if (r is null) { missing.Add(code); continue; }
                    row.Add(new EquippedItemView(r.Id, r.IsEquip ? degree : (byte)0, avatar,
                        row.Count, true, r.Name, r.Code, r.Icon, r.T1, r.T2, r.T3, r.T4,
                        r.Degree, r.ReqLevel1, r.IsRare));
                }
                return row;
            }

            // Selects the first player, the full outfit with avatar overlay.
            return new Result(world, 900101, missing);
        }
    }
}
