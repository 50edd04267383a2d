/*
 * Adds a household chest to the hammer through Jotunn by cloning the game's wooden chest, then
 * adds HouseholdChestMarker and a custom model from an asset bundle embedded in the plugin
 * assembly. The bundle and model prefab are loaded once and kept in static fields, and the
 * _registered guard means later Register calls add nothing. AttachVisual parents the model under
 * the clone and disables the clone's own renderers. The clone's other components are left as they
 * are.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimHouseholds.Chest
{
    public static class HouseholdChestPiece
    {
        private const string VisualPrefabName = "HouseholdChest_Visual";
        private const string VisualBundleResourceSuffix = ".Assets.Chest.valheimhouseholds_household_chest";
        private static bool _registered;
        private static AssetBundle? _visualBundle;
        private static GameObject? _visualPrefab;

		public static void Register()
		{
			if (_registered)
				return;

			// Set before any work is done, so a failure partway through still blocks a second
			// registration.
			_registered = true;
			var pieceName = "piece_vh_household_chest";

			var pieceConfig = new PieceConfig();
			pieceConfig.PieceTable = "Hammer";
			pieceConfig.Category = "Households";
			pieceConfig.Name = "Household Chest";
			pieceConfig.Description = "A hoard chest watched by your household. The server announces spoils of war.";
			pieceConfig.Requirements = new RequirementConfig[] 

            {
				new RequirementConfig()
				{
					Item = "SwordCheat",
					Amount = 1
				}
            };
			var hoardChest = new CustomPiece(pieceName, "piece_chest_wood", pieceConfig);
			// Lets players deconstruct the placed chest.
			hoardChest.PiecePrefab.GetComponent<Piece>().m_canBeRemoved = true;

            // The check stops a second marker from being added if the cloned prefab already
            // carries one.
            if (hoardChest.PiecePrefab.GetComponent<HouseholdChestMarker>() == null)
                hoardChest.PiecePrefab.AddComponent<HouseholdChestMarker>();

            // If the model fails to load, AttachVisual returns before hiding any renderers, so the
            // chest keeps the wooden chest's look.
            AttachVisual(hoardChest.PiecePrefab);

			PieceManager.Instance.AddPiece(hoardChest);

			Plugin.Log.LogInfo($"HouseholdChestPiece registered");
		}

        private static void AttachVisual(GameObject functionalPrefab)
        {
            var visualPrefab = LoadVisualPrefab();
            if (visualPrefab == null)
            {
                Plugin.Log.LogError("HouseholdChest: visual prefab '" + VisualPrefabName + "' could not be loaded.");
                return;
            }

            // A child that already has the visual's name means the model is attached, so it is not
            // added twice.
            if (functionalPrefab.transform.Find(VisualPrefabName) != null)
                return;

            // It is parented without keeping its world position, then reset to zero local position
            // and rotation so it sits on the chest's origin.
            var visualInstance = UnityEngine.Object.Instantiate(visualPrefab, functionalPrefab.transform, false);
            visualInstance.name = VisualPrefabName;
            visualInstance.transform.localPosition = Vector3.zero;
            visualInstance.transform.localRotation = Quaternion.identity;

            // The true argument includes inactive renderers, so none of the original meshes can
            // show later. Renderers inside the new model are skipped.
            foreach (var renderer in functionalPrefab.GetComponentsInChildren<Renderer>(true))
            {
                if (!renderer.transform.IsChildOf(visualInstance.transform))
                    renderer.enabled = false;
            }
        }

        /// <summary>
        /// Returns the cached prefab once it is found. On failure it returns null and retries on
        /// the next call, but a bundle that loaded successfully is reused.
        /// </summary>
        private static GameObject? LoadVisualPrefab()
        {
            if (_visualPrefab != null)
                return _visualPrefab;

            if (_visualBundle == null)
            {
                var assembly = typeof(HouseholdChestPiece).Assembly;
                var manifestNames = assembly.GetManifestResourceNames();
                // Matched by a case-insensitive suffix, because embedded resource names carry the
                // assembly's namespace and folder path in front of the file name.
                var resourceName = manifestNames.FirstOrDefault(name =>
                    name.EndsWith(VisualBundleResourceSuffix, StringComparison.OrdinalIgnoreCase));
                if (resourceName == null)
                {
                    Plugin.Log.LogError("HouseholdChest: embedded resource ending with '" + VisualBundleResourceSuffix + "' was not found.");
                    return null;
                }

                byte[] bytes;
                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        Plugin.Log.LogError("HouseholdChest: embedded visual bundle stream '" + resourceName + "' was empty.");
                        return null;
                    }
                    using (var memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        bytes = memory.ToArray();
                    }
                }

                _visualBundle = AssetBundle.LoadFromMemory(bytes);
            }

            if (_visualBundle == null)
            {
                Plugin.Log.LogError("HouseholdChest: AssetBundle.LoadFromMemory returned null.");
                return null;
            }

            // Searches every GameObject in the bundle for the visual's name, ignoring case, and
            // yields null if none matches.
            _visualPrefab = _visualBundle.LoadAllAssets<GameObject>().FirstOrDefault(asset =>
                asset != null && string.Equals(asset.name, VisualPrefabName, StringComparison.OrdinalIgnoreCase));
            return _visualPrefab;
        }
    }
}
