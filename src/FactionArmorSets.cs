// ValheimHouseholds
// File: FactionArmorSets.cs
// Project: Valheim-Faction-System

using System;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace ValheimHouseholds
{
    /// <summary>
    /// Registers the faction armor sets once vanilla prefabs exist: for each faction in
    /// FactionShirts.Factions, a helmet, chest armor, legs and a Lox cape with the configured stats,
    /// plus Troll hide and Bronze pieces that keep their vanilla armor and add the configured bonus.
    /// </summary>
    public static class FactionArmorSets
    {
        /// <summary>
        /// One row per piece and faction: the item id is "Faction" + Id + faction, e.g.
        /// "FactionHelmetRed". Apply gets the shared data and the cloned piece's vanilla armor.
        /// </summary>
        private static readonly ArmorPiece[] Pieces =
        {
            new ArmorPiece("Helmet",       "HelmetIron",             "Helmet",            ApplyHelmetStats),
            new ArmorPiece("Chest",        "ArmorIronChest",         "Chest Armor",       ApplyChestStats),
            new ArmorPiece("Legs",         "ArmorIronLegs",          "Leg Armor",         ApplyLegsStats),
            new ArmorPiece("Cape",         "CapeLox",                "Lox Cape",          ApplyCapeStats),
            new ArmorPiece("TrollHelmet",  "HelmetTrollLeather",     "Troll Hide Helmet", ApplyTrollBonus),
            new ArmorPiece("TrollChest",   "ArmorTrollLeatherChest", "Troll Hide Tunic",  ApplyTrollBonus),
            new ArmorPiece("TrollLegs",    "ArmorTrollLeatherLegs",  "Troll Hide Legs",   ApplyTrollBonus),
            new ArmorPiece("TrollCape",    "CapeTrollHide",          "Troll Hide Cape",   ApplyTrollBonus),
            new ArmorPiece("BronzeHelmet", "HelmetBronze",           "Bronze Helmet",     ApplyBronzeBonus),
            new ArmorPiece("BronzeChest",  "ArmorBronzeChest",       "Bronze Plate",      ApplyBronzeBonus),
            new ArmorPiece("BronzeLegs",   "ArmorBronzeLegs",        "Bronze Legs",       ApplyBronzeBonus),
        };

        private sealed class ArmorPiece
        {
            public ArmorPiece(string id, string basePrefab, string displayName, Action<ItemDrop.ItemData.SharedData, float> apply)
            {
                Id = id;
                BasePrefab = basePrefab;
                DisplayName = displayName;
                Apply = apply;
            }

            public string Id { get; }
            public string BasePrefab { get; }
            public string DisplayName { get; }
            public Action<ItemDrop.ItemData.SharedData, float> Apply { get; }
        }

        public static void Register()
        {
            try
            {
                int registered = 0;
                foreach (string faction in FactionShirts.Factions)
                    foreach (ArmorPiece piece in Pieces)
                        if (CreateArmorPiece(faction, piece)) registered++;

                Plugin.Log.LogInfo(string.Format(
                    "FactionArmorSets: registered {0} armor pieces for {1} factions.",
                    registered, FactionShirts.Factions.Length));
            }
            finally
            {
                // Unsubscribes in finally so the handler runs at most once, as FactionShirts does.
                PrefabManager.OnVanillaPrefabsAvailable -= Register;
            }
        }

        /// <summary>
        /// Clones the piece's vanilla item, names it, strips its set and equip effects, applies the
        /// configured stats and registers a refresher so a server sync rewrites them in place.
        /// </summary>
        private static bool CreateArmorPiece(string faction, ArmorPiece piece)
        {
            string itemName = "Faction" + piece.Id + faction;
            CustomItem item = new CustomItem(itemName, piece.BasePrefab, new ItemConfig());

            ItemDrop drop = item.ItemDrop;
            if (drop == null)
            {
                Plugin.Log.LogError("FactionArmorSets: ItemDrop null for " + itemName);
                return false;
            }

            ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
            s.m_name        = piece.DisplayName + " (" + faction + ")";
            s.m_description = "A " + piece.DisplayName.ToLowerInvariant() + " bearing the " + faction + " household crest.";

            s.m_setStatusEffect   = null;
            s.m_equipStatusEffect = null;
            s.m_setName           = string.Empty;
            s.m_setSize           = 0;

            // Captured before any stats are applied, so the Troll and Bronze bonuses are always added
            // to the vanilla armor, however often the stats are reapplied.
            float vanillaArmor = s.m_armor;
            piece.Apply(s, vanillaArmor);

            ItemManager.Instance.AddItem(item);
            FactionEquipmentConfig.RegisterStatRefresher(delegate () { piece.Apply(drop.m_itemData.m_shared, vanillaArmor); });
            Plugin.Log.LogInfo("FactionArmorSets: registered " + itemName);
            return true;
        }

        private static void ApplyHelmetStats(ItemDrop.ItemData.SharedData shared, float vanillaArmor)
        {
            ApplyBaseStats(shared, FactionEquipmentConfig.HelmetArmor, FactionEquipmentConfig.HelmetWeight, FactionEquipmentConfig.HelmetDurability);
        }

        private static void ApplyChestStats(ItemDrop.ItemData.SharedData shared, float vanillaArmor)
        {
            ApplyBaseStats(shared, FactionEquipmentConfig.ChestArmor, FactionEquipmentConfig.ChestWeight, FactionEquipmentConfig.ChestDurability);
            shared.m_movementModifier = FactionEquipmentConfig.ChestMovementModifier.Value;
            shared.m_heatResistanceModifier = FactionEquipmentConfig.ChestHeatResistance.Value;
        }

        private static void ApplyLegsStats(ItemDrop.ItemData.SharedData shared, float vanillaArmor)
        {
            ApplyBaseStats(shared, FactionEquipmentConfig.LegsArmor, FactionEquipmentConfig.LegsWeight, FactionEquipmentConfig.LegsDurability);
            shared.m_movementModifier = FactionEquipmentConfig.LegsMovementModifier.Value;
            shared.m_heatResistanceModifier = FactionEquipmentConfig.LegsHeatResistance.Value;
        }

        private static void ApplyCapeStats(ItemDrop.ItemData.SharedData shared, float vanillaArmor)
        {
            ApplyBaseStats(shared, FactionEquipmentConfig.CapeArmor, FactionEquipmentConfig.CapeWeight, FactionEquipmentConfig.CapeDurability);
        }

        private static void ApplyTrollBonus(ItemDrop.ItemData.SharedData shared, float vanillaArmor)
        {
            shared.m_armor = vanillaArmor + FactionEquipmentConfig.TrollArmorBonus.Value;
        }

        private static void ApplyBronzeBonus(ItemDrop.ItemData.SharedData shared, float vanillaArmor)
        {
            shared.m_armor = vanillaArmor + FactionEquipmentConfig.BronzeArmorBonus.Value;
        }

        private static void ApplyBaseStats(ItemDrop.ItemData.SharedData shared, ConfigEntry<float> armor, ConfigEntry<float> weight, ConfigEntry<float> durability)
        {
            shared.m_armor = armor.Value;
            shared.m_weight = weight.Value;
            shared.m_maxDurability = durability.Value;
        }
    }
}
