// ValheimHouseholds
// File: FactionShirts.cs
// Project: Valheim-Faction-System

using System;
using System.IO;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimHouseholds
{
    public static class FactionShirts
    {
        /// <summary>
        /// Each entry yields two items, a legacy shirt and a new chest, so the current three names
        /// give six items. The spelling is reused in prefab names, display names and lower-cased
        /// resource names.
        /// </summary>
        internal static readonly string[] Factions = { "Red", "Green", "Blue" };

        /// <summary>
        /// Unsubscribes itself from PrefabManager.OnVanillaPrefabsAvailable, so after its first run
        /// later firings of that event no longer reach it and the items are not cloned again.
        /// </summary>
        public static void Register()
        {
            try
            {
                // Legacy faction shirts, cloned from the vanilla wolf chest,
                // one per faction.
                foreach (string faction in Factions)
                    CreateFactionShirt(faction);

                // Custom chest pieces with the rune crests, one per faction.
                foreach (string faction in Factions)
                    CreateNewFactionChest(faction);

                // Both counts come from the array length, not from how many items were actually
                // added.
                Plugin.Log.LogInfo(string.Format(
                    "FactionShirts: registered {0} legacy shirts and {1} new wolf chests.",
                    Factions.Length, Factions.Length));
            }
            finally
            {
                // Sitting in finally, the unsubscribe happens even when creating an item throws.
                PrefabManager.OnVanillaPrefabsAvailable -= Register;
            }
        }

        private static void CreateFactionShirt(string faction)
        {
            // Lower-casing the faction builds the resource names, so "Red" reads
            // "ValheimHouseholds.Assets.shirt_chest_red.png" and
            // "ValheimHouseholds.Assets.icon_red.png"; the capitalised form stays in the item name
            // and display text.
            string lower = faction.ToLower();
            Texture2D chestTex = LoadEmbeddedTexture("ValheimHouseholds.Assets.shirt_chest_" + lower + ".png");
            Texture2D iconTex = LoadEmbeddedTexture("ValheimHouseholds.Assets.icon_" + lower + ".png");

            // The chest texture is required and the icon is optional: without the texture nothing
            // is cloned or added, while a missing icon only keeps the cloned wolf chest icon.
            if (chestTex == null)
            {
                Plugin.Log.LogError("FactionShirts: missing chest texture for " + faction);
                return;
            }

            // Clone the vanilla Wolf Pelt Chest, then override its stats
            // with the configured values and strip the wolf set/status
            // effects so this item is its own thing.
            CustomItem item = new CustomItem(
                "ArmorFaction" + faction,
                "ArmorWolfChest",
                new ItemConfig());

            ItemDrop drop = item.ItemDrop;
            if (drop == null)
            {
                Plugin.Log.LogError("FactionShirts: ItemDrop null for " + faction);
                return;
            }

            // The stat, set and icon edits below all go through this shared data of the cloned
            // prefab's ItemDrop, before the item is handed to ItemManager.
            ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
            s.m_name        = "Faction Shirt (" + faction + ")";
            s.m_description = "A wolf-armor chestpiece bearing the " + faction + " household crest.";

            // Strip vanilla wolf status effects and set bonus.
            s.m_setStatusEffect   = null;
            s.m_equipStatusEffect = null;
            s.m_setName           = string.Empty;
            s.m_setSize           = 0;

            // Runs before the Frost filter below. The filter only touches m_damageModifiers, so
            // swapping the two steps gives the same result.
            ApplyWolfChestStats(s);

            // Remove the Frost resistance inherited from the wolf chest.
            if (s.m_damageModifiers != null)
            {
                // Drops every Frost entry, not just the first. A null list is skipped, leaving the
                // item with no modifiers to strip.
                s.m_damageModifiers.RemoveAll(delegate (HitData.DamageModPair m)
                {
                    return m.m_type == HitData.DamageType.Frost;
                });
            }

            if (iconTex != null)
            {
                // Covers the whole texture with a centred pivot, so any icon size works without
                // cropping.
                Sprite iconSprite = Sprite.Create(
                    iconTex,
                    new Rect(0f, 0f, iconTex.width, iconTex.height),
                    new Vector2(0.5f, 0.5f));
                s.m_icons = new Sprite[] { iconSprite };
            }

            ApplyFactionMaterial(item.ItemPrefab, chestTex, faction);
            ItemManager.Instance.AddItem(item);
            // The closure captures drop, so a later config refresh rewrites the five stats on this
            // item's live shared data. Names, set fields and damage modifiers are not reapplied.
            FactionEquipmentConfig.RegisterStatRefresher(delegate () { ApplyWolfChestStats(drop.m_itemData.m_shared); });
            Plugin.Log.LogInfo("FactionShirts: registered ArmorFaction" + faction);
        }

        /// <summary>
        /// Follows the same flow as CreateFactionShirt but uses the "_new" chest texture and an
        /// asset name like "factionchestwolf_red". It shares the icon resource with the legacy
        /// shirt, so both items for a faction show the same icon.
        /// </summary>
        private static void CreateNewFactionChest(string faction)
        {
            string lower = faction.ToLowerInvariant();
            Texture2D chestTex = LoadEmbeddedTexture(
                "ValheimHouseholds.Assets.shirt_chest_" + lower + "_new.png");
            Texture2D iconTex = LoadEmbeddedTexture(
                "ValheimHouseholds.Assets.icon_" + lower + ".png");

            if (chestTex == null)
            {
                Plugin.Log.LogError("FactionShirts: missing NEW chest texture for " + faction);
                return;
            }

            // Clone the vanilla Wolf Pelt Chest, apply the configured stats,
            // then override the look with our own rune-crest material and icon.
            string assetName = "factionchestwolf_" + lower;
            CustomItem item = new CustomItem(
                assetName,
                "ArmorWolfChest",
                new ItemConfig());

            ItemDrop drop = item.ItemDrop;
            if (drop == null)
            {
                Plugin.Log.LogError("FactionShirts: ItemDrop null for " + assetName);
                return;
            }

            ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
            s.m_name        = "Faction Chest Wolf (" + faction + ") NEW";
            s.m_description = "A wolf-armor chestpiece with the new "
                              + faction + " household rune crest.";
            s.m_setStatusEffect   = null;
            s.m_equipStatusEffect = null;
            s.m_setName           = string.Empty;
            s.m_setSize           = 0;

            ApplyWolfChestStats(s);

            if (s.m_damageModifiers != null)
            {
                s.m_damageModifiers.RemoveAll(delegate (HitData.DamageModPair m)
                {
                    return m.m_type == HitData.DamageType.Frost;
                });
            }

            if (iconTex != null)
            {
                Sprite iconSprite = Sprite.Create(
                    iconTex,
                    new Rect(0f, 0f, iconTex.width, iconTex.height),
                    new Vector2(0.5f, 0.5f));
                s.m_icons = new Sprite[] { iconSprite };
            }

            // The "NEW_" prefix keeps these material names apart from the legacy shirt's:
            // "FactionMat_NEW_Red_0" versus "FactionMat_Red_0".
            ApplyFactionMaterial(item.ItemPrefab, chestTex, "NEW_" + faction);
            ItemManager.Instance.AddItem(item);
            FactionEquipmentConfig.RegisterStatRefresher(delegate () { ApplyWolfChestStats(drop.m_itemData.m_shared); });
            Plugin.Log.LogInfo("FactionShirts: registered " + assetName);
        }

        /// <summary>
        /// Reads the five config entries at call time, so it serves both initial creation and the
        /// registered refreshers.
        /// </summary>
        private static void ApplyWolfChestStats(ItemDrop.ItemData.SharedData shared)
        {
            shared.m_armor = FactionEquipmentConfig.WolfChestArmor.Value;
            shared.m_weight = FactionEquipmentConfig.WolfChestWeight.Value;
            shared.m_maxDurability = FactionEquipmentConfig.WolfChestDurability.Value;
            shared.m_movementModifier = FactionEquipmentConfig.WolfChestMovementModifier.Value;
            shared.m_heatResistanceModifier = FactionEquipmentConfig.WolfChestHeatResistance.Value;
        }

        private static void ApplyFactionMaterial(GameObject prefab, Texture2D chestTex, string faction)
        {
            // Passing true includes renderers on inactive children, so hidden mesh variants are
            // retextured too.
            SkinnedMeshRenderer[] renderers = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (SkinnedMeshRenderer sm in renderers)
            {
                Material[] mats = sm.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    // Create a per-faction instance so the texture change
                    // doesn't affect other items sharing the same material.
                    Material instance = new Material(mats[i]);
                    // The index restarts for each renderer, so two renderers with one material
                    // each both produce "FactionMat_Red_0".
                    instance.name = string.Format("FactionMat_{0}_{1}", faction, i);
                    instance.SetTexture("_MainTex", chestTex);
                    mats[i] = instance;
                }
                // Unity hands out a copy of the sharedMaterials array, so the replaced entries
                // only take effect once the array is assigned back.
                sm.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Resolved on the first texture load and reused for every later call, so the reflection
        /// lookup happens at most once while it succeeds.
        /// </summary>
        private static MethodInfo _loadImage;

        /// <summary>
        /// Returns null when the resource is absent, when no LoadImage method can be found, or when
        /// decoding fails.
        /// </summary>
        private static Texture2D LoadEmbeddedTexture(string resourceName)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null) return null;
                byte[] bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                // The 2x2 size is only a starting value; a successful LoadImage resizes the
                // texture to the decoded image.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (_loadImage == null)
                {
                    // Tries the instance form Texture2D.LoadImage(byte[]) first, then the static
                    // ImageConversion.LoadImage(Texture2D, byte[]) in its separate module.
                    _loadImage = typeof(Texture2D).GetMethod("LoadImage", new Type[] { typeof(byte[]) });
                    if (_loadImage == null)
                    {
                        Type imgType = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                        if (imgType != null)
                        {
                            _loadImage = imgType.GetMethod("LoadImage",
                                new Type[] { typeof(Texture2D), typeof(byte[]) });
                        }
                    }
                }
                if (_loadImage == null)
                {
                    Plugin.Log.LogError("LoadImage method not found");
                    return null;
                }
                // The parameter count tells which form was found: one parameter means an instance
                // call on tex, two means a static call with tex as the first argument.
                object res = _loadImage.GetParameters().Length == 1
                    ? _loadImage.Invoke(tex, new object[] { bytes })
                    : _loadImage.Invoke(null, new object[] { tex, bytes });
                // A false result from LoadImage means the bytes did not decode, and null is
                // returned rather than the placeholder texture.
                return ((bool)res) ? tex : null;
            }
        }
    }
}
