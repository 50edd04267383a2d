// Stand-in for the Jotunn mod library: its GUID, the prefab cache and vanilla-prefabs event, custom
// items and pieces cloned from the game's prefabs, their managers, and config synchronisation.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";

        private static GameObject s_holder;

        /// <summary>The inactive parent of every custom prefab, so none of them runs or shows.</summary>
        internal static Transform PrefabHolder
        {
            get
            {
                if (s_holder == null)
                {
                    s_holder = new GameObject("JotunnPrefabs");
                    s_holder.SetActive(false);
                }
                return s_holder.transform;
            }
        }

        internal static GameObject CloneInactive(string name, string baseName)
        {
            GameObject basePrefab = Managers.PrefabManager.Cache.GetPrefab<GameObject>(baseName);
            if (basePrefab == null)
            {
                new BepInEx.Logging.ManualLogSource("Jotunn").LogError($"Base prefab '{baseName}' for '{name}' not found");
                return null;
            }
            GameObject clone = UnityEngine.Object.Instantiate(basePrefab, PrefabHolder);
            clone.name = name;
            return clone;
        }
    }
}

namespace Jotunn.Configs
{
    public class ItemConfig { }

    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; }
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public Sprite Icon { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }

        /// <summary>Clones the base item prefab under the new name; both stay null when the base is missing.</summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = Main.CloneInactive(name, basePrefabName);
            ItemDrop = ItemPrefab != null ? ItemPrefab.GetComponent<ItemDrop>() : null;
        }
    }

    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig PieceConfig { get; }

        /// <summary>Clones the base piece prefab under the new name and applies the config to its Piece.</summary>
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            PieceConfig = pieceConfig;
            PiecePrefab = Main.CloneInactive(name, baseName);
            Piece = PiecePrefab != null ? PiecePrefab.GetComponent<Piece>() : null;
            if (Piece == null) return;
            if (pieceConfig.Name != null) Piece.m_name = pieceConfig.Name;
            if (pieceConfig.Description != null) Piece.m_description = pieceConfig.Description;
            if (pieceConfig.Icon != null) Piece.m_icon = pieceConfig.Icon;
            Piece.m_category = pieceConfig.Category;
            Piece.m_resources = (pieceConfig.Requirements ?? new RequirementConfig[0]).Select(r => new Piece.Requirement
            {
                m_resItem = Managers.PrefabManager.Cache.GetPrefab<ItemDrop>(r.Item),
                m_amount = r.Amount
            }).ToArray();
        }
    }
}

namespace Jotunn.Utils
{
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; }
        public ConfigurationSynchronizationEventArgs(bool initial) { InitialSynchronization = initial; }
    }
}

namespace Jotunn.Managers
{
    public static class PrefabManager
    {
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>Host: the game has created its prefabs.</summary>
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public static class Cache
        {
            /// <summary>The game's prefab of that name, or the component of that type on it.</summary>
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                if (prefab == null) return null;
                if (typeof(T) == typeof(GameObject)) return (T)(UnityEngine.Object)prefab;
                return prefab.GetComponent<T>();
            }
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        /// <summary>Makes the item's prefab known to the game by its name.</summary>
        public bool AddItem(CustomItem customItem)
        {
            if (customItem?.ItemPrefab == null || ZNetScene.instance == null) return false;
            if (ZNetScene.instance.GetPrefab(customItem.ItemPrefab.name) != null) return false;
            ZNetScene.instance.AddPrefab(customItem.ItemPrefab);
            return true;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        /// <summary>Puts the piece in its piece table and makes its prefab placeable by name.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece?.Piece == null || ZNetScene.instance == null) return false;
            PieceTable table = ZNetScene.instance.GetPieceTable(customPiece.PieceConfig.PieceTable);
            if (table == null || ZNetScene.instance.GetPrefab(customPiece.PiecePrefab.name) != null) return false;
            table.m_pieces.Add(customPiece.PiecePrefab);
            ZNetScene.instance.AddPrefab(customPiece.PiecePrefab);
            return true;
        }
    }

    public class SynchronizationManager
    {
        private readonly List<ConfigFile> m_configs = new List<ConfigFile>();

        public static SynchronizationManager Instance { get; } = new SynchronizationManager();
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        public void RegisterCustomConfig(ConfigFile config)
        {
            if (!m_configs.Contains(config)) m_configs.Add(config);
        }

        /// <summary>
        /// Host, on a client: the server's values arrive. Each entry of a registered file whose tags
        /// carry IsAdminOnly = true takes the server's value; then OnConfigurationSynchronized is raised.
        /// </summary>
        public void ReceiveServerValues(params (string section, string key, string value)[] values)
        {
            foreach (ConfigEntryBase entry in m_configs.SelectMany(c => c.Entries).Where(IsAdminOnly))
                foreach (var v in values.Where(v => v.section == entry.Definition.Section && v.key == entry.Definition.Key))
                    entry.SetSerializedValue(v.value);
            OnConfigurationSynchronized?.Invoke(this, new ConfigurationSynchronizationEventArgs(false));
        }

        private static bool IsAdminOnly(ConfigEntryBase entry) => entry.Description.Tags.Any(tag =>
        {
            var type = tag?.GetType();
            object flag = type?.GetField("IsAdminOnly")?.GetValue(tag) ?? type?.GetProperty("IsAdminOnly")?.GetValue(tag);
            return flag is bool b && b;
        });
    }
}
