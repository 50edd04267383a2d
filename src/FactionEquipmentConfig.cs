/*
 * Creates a separate BepInEx config file of float stats for faction armor pieces, and binds every
 * entry through Bind with an admin-only sync tag. The file is then registered with Jotunn's
 * SynchronizationManager so the server's values are synchronized to clients. Initialize must run
 * before any entry field is read, since the fields stay null until bound. Other code adds
 * callbacks through RegisterStatRefresher, and each of them runs after every configuration
 * synchronization so item stats can be reapplied from the synchronized values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using Jotunn.Utils;

namespace ValheimHouseholds
{
    /// <summary>
    /// An instance is attached as the tag of every bound entry's ConfigDescription, and its
    /// IsAdminOnly field defaults to true.
    /// </summary>
    internal sealed class FactionEquipmentConfigSyncTag
    {
        public bool? IsAdminOnly = true;
    }

    internal static class FactionEquipmentConfig
    {
        /// <summary>
        /// Null until Initialize runs, and Bind dereferences it, so Bind must not be called before
        /// then.
        /// </summary>
        private static ConfigFile _config;
        /// <summary>
        /// Callbacks are kept in registration order and never removed; each one runs on every
        /// synchronization.
        /// </summary>
        private static readonly List<Action> StatRefreshers = new List<Action>();

        internal static ConfigEntry<float> HelmetArmor;
        internal static ConfigEntry<float> HelmetWeight;
        internal static ConfigEntry<float> HelmetDurability;
        internal static ConfigEntry<float> ChestArmor;
        internal static ConfigEntry<float> ChestWeight;
        internal static ConfigEntry<float> ChestDurability;
        internal static ConfigEntry<float> ChestMovementModifier;
        internal static ConfigEntry<float> ChestHeatResistance;
        internal static ConfigEntry<float> WolfChestArmor;
        internal static ConfigEntry<float> WolfChestWeight;
        internal static ConfigEntry<float> WolfChestDurability;
        internal static ConfigEntry<float> WolfChestMovementModifier;
        internal static ConfigEntry<float> WolfChestHeatResistance;
        internal static ConfigEntry<float> TrollArmorBonus;
        internal static ConfigEntry<float> BronzeArmorBonus;
        internal static ConfigEntry<float> LegsArmor;
        internal static ConfigEntry<float> LegsWeight;
        internal static ConfigEntry<float> LegsDurability;
        internal static ConfigEntry<float> LegsMovementModifier;
        internal static ConfigEntry<float> LegsHeatResistance;
        internal static ConfigEntry<float> CapeArmor;
        internal static ConfigEntry<float> CapeWeight;
        internal static ConfigEntry<float> CapeDurability;

        internal static void Initialize(BepInPlugin pluginInfo)
        {
            // The file lives in the BepInEx config folder under its own name, apart from the main
            // plugin config. saveOnInit writes it when the ConfigFile is created.
            _config = new ConfigFile(Path.Combine(Paths.ConfigPath, "HouseholdHeim.FactionEquipment.cfg"), saveOnInit: true, pluginInfo);

            // BepInEx Bind returns the value already in the file when the section and key exist,
            // and otherwise uses the default given here and adds the entry.
            HelmetArmor = Bind("Helmet", "Armor", 38f, "Armor rating for the Ironforge, Stormwind, and Frosthelm faction helmets.");
            HelmetWeight = Bind("Helmet", "Weight", 3f, "Inventory weight for faction helmets.");
            HelmetDurability = Bind("Helmet", "Durability", 800f, "Maximum durability for faction helmets.");

            ChestArmor = Bind("Chest", "Armor", 38f, "Armor rating for faction chest armor.");
            ChestWeight = Bind("Chest", "Weight", 10f, "Inventory weight for faction chest armor.");
            ChestDurability = Bind("Chest", "Durability", 1000f, "Maximum durability for faction chest armor.");
            // The modifier is a fraction, so the default -0.05 slows movement by 5 percent, and
            // positive values would speed it up.
            ChestMovementModifier = Bind("Chest", "MovementModifier", -0.05f, "Movement speed modifier for faction chest armor. Negative values reduce movement speed.");
            ChestHeatResistance = Bind("Chest", "HeatResistance", 0.2f, "Heat resistance modifier for faction chest armor.");

            WolfChestArmor = Bind("WolfChest", "Armor", 20f, "Armor rating for household wolf chest variants (ArmorFactionRed/Green/Blue and factionchestwolf_red/green/blue).");
            WolfChestWeight = Bind("WolfChest", "Weight", 10f, "Inventory weight for household wolf chest variants.");
            WolfChestDurability = Bind("WolfChest", "Durability", 1000f, "Maximum durability for household wolf chest variants.");
            WolfChestMovementModifier = Bind("WolfChest", "MovementModifier", -0.05f, "Movement speed modifier for household wolf chest variants. Negative values reduce movement speed.");
            WolfChestHeatResistance = Bind("WolfChest", "HeatResistance", 0f, "Heat resistance modifier for household wolf chest variants.");

            TrollArmorBonus = Bind("TrollArmor", "ArmorBonus", 2f, "Extra armor added to each faction Troll hide piece over its vanilla base armor.");
            BronzeArmorBonus = Bind("BronzeArmor", "ArmorBonus", 2f, "Extra armor added to each faction Bronze piece over its vanilla base armor.");

            LegsArmor = Bind("Legs", "Armor", 38f, "Armor rating for faction leg armor.");
            LegsWeight = Bind("Legs", "Weight", 10f, "Inventory weight for faction leg armor.");
            LegsDurability = Bind("Legs", "Durability", 1000f, "Maximum durability for faction leg armor.");
            LegsMovementModifier = Bind("Legs", "MovementModifier", -0.05f, "Movement speed modifier for faction leg armor. Negative values reduce movement speed.");
            LegsHeatResistance = Bind("Legs", "HeatResistance", 0.2f, "Heat resistance modifier for faction leg armor.");

            CapeArmor = Bind("Cape", "Armor", 1f, "Armor rating for faction Lox capes.");
            CapeWeight = Bind("Cape", "Weight", 4f, "Inventory weight for faction Lox capes.");
            CapeDurability = Bind("Cape", "Durability", 1000f, "Maximum durability for faction Lox capes.");

            // Synchronize the server's effective armor values; entries are tagged admin-only,
            // and registered stats are reapplied after each synchronization.
            var synchronizationManager = SynchronizationManager.Instance;
            // Without the manager the entries still hold their local values, but no
            // synchronization hook is attached, so registered refreshers are never run from here.
            if (synchronizationManager != null)
            {
                synchronizationManager.RegisterCustomConfig(_config);
                // The handler ignores both event arguments and simply reruns every registered
                // refresher.
                SynchronizationManager.OnConfigurationSynchronized += (_, __) =>
                {
                    RefreshRegisteredStats();
                };
            }
            else
            {
                Plugin.Log.LogError("Jotunn SynchronizationManager is unavailable; household armor config cannot be server-synchronized.");
            }
        }

        internal static void RegisterStatRefresher(Action refresh)
        {
            // Null callbacks are ignored so the refresh loop never invokes a null delegate.
            if (refresh != null) StatRefreshers.Add(refresh);
        }

        private static void RefreshRegisteredStats()
        {
            foreach (var refresh in StatRefreshers)
            {
                // Each callback has its own try/catch, so one failing refresher is logged and the
                // rest still run.
                try
                {
                    refresh();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"Could not reapply server-synced armor stats: {ex}");
                }
            }
        }

        private static ConfigEntry<float> Bind(string section, string key, float value, string description)
        {
            // No acceptable-value range is given, so any float from the file is accepted, and each
            // entry gets a fresh sync-tag instance.
            return _config.Bind(section, key, value,
                new ConfigDescription(description, null, new FactionEquipmentConfigSyncTag()));
        }
    }
}
