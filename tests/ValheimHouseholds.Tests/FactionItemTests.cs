/*
 * Checks the faction armour items the plug-in adds to the game's prefab table. It checks their
 * fixed stats, icons and materials, that they stay separate from the vanilla items they resemble,
 * and that values received from the server rewrite those stats. Every check reads item data
 * through Shared, which looks up the prefab by name and returns its ItemDrop shared data, so the
 * assertions see the objects the game itself uses. The class joins the "Game" collection, so it
 * shares the single GameFixture start-up and runs one test at a time with the other game tests.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace ValheimHouseholds.Tests
{
    [Collection("Game")]
    public class FactionItemTests
    {
        /// <summary>
        /// Builds the prefab names; the wolf chest uses the lower-cased name, so "Blue" gives
        /// "factionchestwolf_blue".
        /// </summary>
        private static readonly string[] Factions = { "Red", "Green", "Blue" };

        /// <summary>
        /// The fixture is taken only to join the collection; the game is already started by it.
        /// </summary>
        public FactionItemTests(GameFixture game) { }

        private static ItemDrop.ItemData.SharedData Shared(string prefab) =>
            ZNetScene.instance.GetPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared;

        [Fact]
        public void ShirtsAndWolfChestsCarryTheirStatsIconAndFactionMaterial()
        {
            foreach (string faction in Factions)
            {
                // Each faction checks two prefabs with their material base name; for Red these are
                // ("ArmorFactionRed", "FactionMat_Red") and ("factionchestwolf_red",
                // "FactionMat_NEW_Red").
                foreach (var (prefab, material) in new[] { ("ArmorFaction" + faction, "FactionMat_" + faction), ("factionchestwolf_" + faction.ToLowerInvariant(), "FactionMat_NEW_" + faction) })
                {
                    var s = Shared(prefab);
                    // One tuple compares all five values: armour 20, weight 10, durability 1000, a
                    // 5% movement penalty and no heat resistance.
                    Assert.Equal((20f, 10f, 1000f, -0.05f, 0f), (s.m_armor, s.m_weight, s.m_maxDurability, s.m_movementModifier, s.m_heatResistanceModifier));
                    Assert.Null(s.m_setStatusEffect);
                    Assert.Null(s.m_equipStatusEffect);
                    // An empty set name and a set size of zero mean the item belongs to no set.
                    Assert.Equal(("", 0), (s.m_setName, s.m_setSize));
                    Assert.DoesNotContain(s.m_damageModifiers, m => m.m_type == HitData.DamageType.Frost);
                    // Assert.Single fails unless there is exactly one icon, and that icon's
                    // texture must be 64 pixels wide.
                    Assert.Equal(64, Assert.Single(s.m_icons).texture.width);

                    // Passing true includes inactive children, and the shared materials of all
                    // renderers are flattened into one list.
                    var mats = ZNetScene.instance.GetPrefab(prefab).GetComponentsInChildren<SkinnedMeshRenderer>(true).SelectMany(r => r.sharedMaterials).ToList();
                    // The order matters: exactly two materials, such as "FactionMat_Red_0" and
                    // then "FactionMat_Red_1".
                    Assert.Equal(new[] { material + "_0", material + "_1" }, mats.Select(m => m.name));
                    Assert.All(mats, m => Assert.Equal(128, m.mainTexture.width));
                }
            }

            // The clones are the items' own: the vanilla wolf chest keeps its set, Frost resistance and look.
            var wolf = Shared("ArmorWolfChest");
            Assert.Equal("wolf", wolf.m_setName);
            Assert.Contains(wolf.m_damageModifiers, m => m.m_type == HitData.DamageType.Frost);
            // Only the first skinned renderer is checked for the vanilla look.
            Assert.Equal("ArmorWolfChest_mat", ZNetScene.instance.GetPrefab("ArmorWolfChest").GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].sharedMaterial.name);
        }

        [Fact]
        public void ArmorSetsTakeTheirSectionsStatsAndTheBonusesOverVanillaArmor()
        {
            foreach (string faction in Factions)
            {
                // Stats is (armour, weight, durability); helmets get 38, 3 and 800.
                Assert.Equal((38f, 3f, 800f), Stats("FactionHelmet" + faction));
                Assert.Equal((1f, 4f, 1000f), Stats("FactionCape" + faction));
                foreach (string piece in new[] { "FactionChest", "FactionLegs" })
                {
                    Assert.Equal((38f, 10f, 1000f), Stats(piece + faction));
                    Assert.Equal((-0.05f, 0.2f), (Shared(piece + faction).m_movementModifier, Shared(piece + faction).m_heatResistanceModifier));
                }
                // Each variant is named "Faction" + piece + faction and is compared with its
                // vanilla item, for example FactionTrollChestRed against ArmorTrollLeatherChest.
                foreach (var (piece, vanilla) in new[] { ("TrollHelmet", "HelmetTrollLeather"), ("TrollChest", "ArmorTrollLeatherChest"),
                             ("TrollLegs", "ArmorTrollLeatherLegs"), ("TrollCape", "CapeTrollHide"), ("BronzeHelmet", "HelmetBronze"),
                             ("BronzeChest", "ArmorBronzeChest"), ("BronzeLegs", "ArmorBronzeLegs") })
                {
                    var s = Shared("Faction" + piece + faction);
                    // The bonus of 2 is measured against the live vanilla armour, so the check
                    // holds whatever that base value is.
                    Assert.Equal(Shared(vanilla).m_armor + 2f, s.m_armor);
                    Assert.Null(s.m_setStatusEffect);
                    Assert.Equal("", s.m_setName);
                }
            }
            // The vanilla troll chest still carries its own set.
            Assert.Equal("troll", Shared("ArmorTrollLeatherChest").m_setName);
        }

        private static (float, float, float) Stats(string prefab)
        {
            var s = Shared(prefab);
            return (s.m_armor, s.m_weight, s.m_maxDurability);
        }

        [Fact]
        public void ServerSyncRewritesTheItemsStatsInPlace()
        {
            try
            {
                // The same values are delivered twice. The troll check below still expects vanilla
                // + 5, not + 10, so a repeated sync must overwrite the bonus rather than stack it.
                SynchronizationManager.Instance.ReceiveServerValues(("WolfChest", "Armor", "33"), ("Helmet", "Armor", "50"), ("TrollArmor", "ArmorBonus", "5"));
                SynchronizationManager.Instance.ReceiveServerValues(("WolfChest", "Armor", "33"), ("Helmet", "Armor", "50"), ("TrollArmor", "ArmorBonus", "5"));
                Assert.Equal(33f, Shared("ArmorFactionRed").m_armor);
                Assert.Equal(33f, Shared("factionchestwolf_blue").m_armor);
                Assert.Equal(50f, Shared("FactionHelmetGreen").m_armor);
                Assert.Equal(Shared("ArmorTrollLeatherChest").m_armor + 5f, Shared("FactionTrollChestRed").m_armor);
                // The TrollArmor bonus does not reach the bronze pieces, which keep the + 2 bonus.
                Assert.Equal(Shared("HelmetBronze").m_armor + 2f, Shared("FactionBronzeHelmetBlue").m_armor);
            }
            finally
            {
                // Puts back the values the other tests expect (20, 38 and 2), even when an
                // assertion above fails.
                SynchronizationManager.Instance.ReceiveServerValues(("WolfChest", "Armor", "20"), ("Helmet", "Armor", "38"), ("TrollArmor", "ArmorBonus", "2"));
            }
        }
    }
}
