/*
 * Turns the tent prefabs in an embedded AssetBundle into decorative Hammer pieces. Register runs
 * once: it finds a vanilla floor prefab in Jotunn's cache to clone, loads the bundle, then
 * registers each entry of Tents. Each tent loads its visual and a matching "_Icon" sprite and gets
 * a fixed wood, hide and fine-wood cost. Its visual is nested into the cloned floor piece, whose
 * own renderers are then disabled.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ValheimHouseholds.Tents
{
    /// <summary>
    /// Registers the decorative tent prefabs from the embedded asset bundle
    /// as Hammer build pieces. Each prefab needs a matching "_Icon" sprite.
    /// </summary>
    public static class HouseholdTentPiece
    {
        /// <summary>
        /// Suffix matched with EndsWith against manifest resource names, so the assembly's
        /// namespace prefix does not matter.
        /// </summary>
        private const string BundleResourceSuffix = ".Assets.Tents.catostents";
        /// <summary>
        /// Each entry gives the piece id, the bundle asset name and the hammer menu name. The icon
        /// is looked up as the asset name plus "_Icon".
        /// </summary>
        private static readonly TentDefinition[] Tents =
        {
            new TentDefinition("catostent_market_01", "ZenvovikTent_Market_01_Visual", "Market Tent 01"),
            new TentDefinition("catostent_market_02", "ZenvovikTent_Market_02_Visual", "Market Tent 02"),
            new TentDefinition("catostent_market_props_01", "ZenvovikTent_Market_Props_01_Visual", "Market Tent Props 01"),
            new TentDefinition("catostent_market_props_02", "ZenvovikTent_Market_Props_02_Visual", "Market Tent Props 02")
        };

        private sealed class TentDefinition
        {
            public TentDefinition(string pieceId, string visualPrefabName, string displayName)
            {
                PieceId = pieceId;
                VisualPrefabName = visualPrefabName;
                DisplayName = displayName;
            }

            public string PieceId { get; }
            public string VisualPrefabName { get; }
            public string DisplayName { get; }
        }

        /// <summary>
        /// Set on the first Register call, even if registration then stops, so nothing is retried.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Loaded once and kept for the process, so the assets are never unloaded.
        /// </summary>
        private static AssetBundle _bundle;

        public static void Register()
        {
            if (_registered) return;
            _registered = true;

            string buildSourceName = FindBuildPiecePrefabName();
            // With no floor prefab cached, registration stops before the bundle is read, and no
            // tent is added.
            if (buildSourceName == null) return;
            if (!LoadBundle()) return;

            foreach (var tent in Tents)
            {
                // Each tent is independent. A missing visual or icon skips only that tent.
                RegisterTent(buildSourceName, tent);
            }
        }

        private static void RegisterTent(string buildSourceName, TentDefinition tent)
        {
            // Exact asset names. For example, "ZenvovikTent_Market_01_Visual" needs the sprite
            // "ZenvovikTent_Market_01_Visual_Icon".
            GameObject visualPrefab = _bundle.LoadAsset<GameObject>(tent.VisualPrefabName);
            Sprite icon = _bundle.LoadAsset<Sprite>(tent.VisualPrefabName + "_Icon");
            if (visualPrefab == null || icon == null)
            {
                Plugin.Log.LogError($"HouseholdTents: missing visual or icon for {tent.PieceId}.");
                return;
            }

            var config = new PieceConfig
            {
                PieceTable = "Hammer",
                Category   = "Households",
                Name       = tent.DisplayName,
                Description = "A decorative placeable tent for household camps and market scenes.",
                Icon = icon,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Wood", Amount = 20 },
                    new RequirementConfig { Item = "DeerHide", Amount = 6 },
                    new RequirementConfig { Item = "FineWood", Amount = 4 },
                }
            };

            // Cloned from the floor prefab, so the tent keeps that piece's components while
            // showing the nested visual.
            var piece = new CustomPiece(tent.PieceId, buildSourceName, config);
            // The visual is nested before AddPiece, so the registered prefab already shows the
            // tent and no longer shows the floor.
            AttachVisual(piece.PiecePrefab, visualPrefab);
            // Lets a placed tent be removed with the hammer.
            piece.PiecePrefab.GetComponent<Piece>().m_canBeRemoved = true;

            PieceManager.Instance.AddPiece(piece);
            Plugin.Log.LogInfo($"Registered household tent piece '{tent.PieceId}'");
        }

        /// <summary>
        /// Finds a safe vanilla build-mode prefab to clone as a builder template.
        /// We prefer a neutral floor/base unlike workbenches, doors, roofs, or portals.
        /// </summary>
        private static string FindBuildPiecePrefabName()
        {
            // Candidate names to try, in order
            string[] candidates =
            {
                "piece_wood_floor",
                "wood_floor",
                "piece_stone_floor",
                "stone_floor",
            };

            // The list is tried in order, and the first name present in PrefabManager's cache
            // wins.
            string found = candidates.FirstOrDefault(candidate =>
                PrefabManager.Cache.GetPrefab<GameObject>(candidate) != null);

            if (found == null)
                Plugin.Log.LogError("HouseholdTents: no neutral vanilla build-piece found: " + string.Join(", ", candidates));

            return found;
        }

        private static void AttachVisual(GameObject functionalPrefab, GameObject source)
        {
            // The source visual is instantiated as a child of the functional prefab.
            GameObject visualRoot = Object.Instantiate(source);
            // Instantiate appends "(Clone)" to the name, so the source name is restored.
            visualRoot.name = source.name;
            // The false argument keeps the source prefab's local position, rotation and scale
            // under the new parent.
            visualRoot.transform.SetParent(functionalPrefab.transform, false);

            // Hide the original builder renderers so only our tent remains.
            foreach (Renderer renderer in functionalPrefab.GetComponentsInChildren<Renderer>(true))
            {
                // IsChildOf is true for visualRoot and its descendants, so only the floor's
                // renderers are disabled.
                if (!renderer.transform.IsChildOf(visualRoot.transform)) renderer.enabled = false;
            }
        }

        private static bool LoadBundle()
        {
            // Repeat calls reuse the bundle that is already loaded.
            if (_bundle != null) return true;

            var assembly = typeof(HouseholdTentPiece).Assembly;
            string resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(name => name.EndsWith(BundleResourceSuffix, System.StringComparison.OrdinalIgnoreCase));
            if (resourceName == null)
            {
                Plugin.Log.LogError($"HouseholdTents: embedded bundle ending with '{BundleResourceSuffix}' was not found.");
                return false;
            }

            // Both the resource stream and the buffer are disposed once the bytes are handed to
            // LoadFromMemory.
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            using (MemoryStream buffer = new MemoryStream())
            {
                if (stream == null)
                {
                    Plugin.Log.LogError($"HouseholdTents: embedded bundle stream '{resourceName}' was empty.");
                    return false;
                }

                stream.CopyTo(buffer);
                _bundle = AssetBundle.LoadFromMemory(buffer.ToArray());
            }

            // A bundle that fails to load leaves _bundle null, and Register then adds no tent.
            if (_bundle == null)
            {
                Plugin.Log.LogError("HouseholdTents: AssetBundle.LoadFromMemory returned null.");
                return false;
            }

            return true;
        }
    }
}
