/*
 * Adds a Hammer build piece to Jotunn, cloned from portal_wood, that carries
 * HouseholdSortingPortal and a nested custom visual. The visual comes from an AssetBundle embedded
 * in the assembly. The bundle and the prefab are cached in static fields, so each is loaded at
 * most once per process once it loads successfully. The visual child's name must match what
 * HouseholdSortingPortal.Awake looks up.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

using BepInEx;

using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

using UnityEngine;

namespace ValheimHouseholds.Portal
{
    /// <summary>
    /// Register is the only entry point, and a static flag keeps it one-shot.
    /// </summary>
    public static class HouseholdSortingPortalPiece
    {
        private const string VisualPrefabName = "HouseholdSortingPortal_Visual";
        /// <summary>
        /// Matched with EndsWith against the manifest resource names, so any prefix before it does
        /// not matter. The first match wins.
        /// </summary>
        private const string VisualBundleResourceSuffix = ".Assets.Portal.valheimhouseholds_sorting_portal";
        private static bool _registered;
        private static AssetBundle _visualBundle;
        private static GameObject _visualPrefab;

        public static void Register()
        {
            if (_registered)
                return;

            // Set before any work, so a registration that fails partway is not retried by later
            // calls.
            _registered = true;

            string pieceName = "piece_vh_sorting_portal";

            string basePrefabName =
                "portal_wood";

            // The description gives the tag texts players must type on vanilla portals.
            // TryFindPortalByTag compares them case-insensitively against the configured faction
            // names.
            var pieceConfig = new PieceConfig
            {
                PieceTable = "Hammer",

                Category = "Households",

                Name = "Household Portal",

                Description =
                    "Routes faction members to their household portal. "
                    + "Place vanilla portals named "
                    + "\"Ironforge (Red Team)\", "
                    + "\"Frosthelm (White Team)\", "
                    + "or \"Stormwind (Blue Team)\" "
                    + "at each household's base.",
            };

            // Requires SwordCheat, so only admins can build this piece.
            pieceConfig.Requirements = new RequirementConfig[]
            {
                new RequirementConfig
                {
                    Item = "SwordCheat",
                    Amount = 1
                }
            };

            CustomPiece piece =
                new CustomPiece(
                    pieceName,
                    basePrefabName,
                    pieceConfig
                );

            // Lets the placed piece be removed with the hammer.
            piece.PiecePrefab
                .GetComponent<Piece>()
                .m_canBeRemoved = true;

            // Checked first so the piece never carries two copies of the component.
            if (piece.PiecePrefab.GetComponent<HouseholdSortingPortal>() == null)
                piece.PiecePrefab.AddComponent<HouseholdSortingPortal>();

            // Runs before AddPiece. If the visual can't load, only an error is logged and the
            // piece registers without it, so HouseholdSortingPortal then hides all its renderers.
            AttachVisual(piece.PiecePrefab);

            PieceManager.Instance.AddPiece(piece);

            Plugin.Log.LogInfo(
                "HouseholdSortingPortalPiece registered"
            );
        }

        private static void AttachVisual(GameObject functionalPrefab)
        {
            GameObject visualPrefab = LoadVisualPrefab();
            if (visualPrefab == null)
            {
                Plugin.Log.LogError($"HouseholdSortingPortal: visual prefab '{VisualPrefabName}' could not be loaded.");
                return;
            }

            // A child with this name already exists, so no second copy is nested.
            if (functionalPrefab.transform.Find(VisualPrefabName) != null)
                return;

            // The functional portal owns TeleportWorld, ZNetView, Piece and hover.
            // The custom visual is added as a child of the functional prefab.
            GameObject visualRoot =
                UnityEngine.Object.Instantiate(visualPrefab, functionalPrefab.transform, false);
            // The name is reset because HouseholdSortingPortal.Awake finds the child by this exact
            // name.
            visualRoot.name = VisualPrefabName;
            // Zero local offsets place the visual at the piece origin.
            visualRoot.transform.localPosition = Vector3.zero;
            visualRoot.transform.localRotation = Quaternion.identity;
        }

        private static GameObject LoadVisualPrefab()
        {
            // Later calls reuse the cached prefab without touching the bundle.
            if (_visualPrefab != null) return _visualPrefab;
            if (_visualBundle == null)
            {
                var assembly = typeof(HouseholdSortingPortalPiece).Assembly;
                // Takes the first embedded resource whose name ends with the suffix, ignoring
                // case.
                string resourceName = assembly.GetManifestResourceNames()
                    .FirstOrDefault(name => name.EndsWith(VisualBundleResourceSuffix, StringComparison.OrdinalIgnoreCase));
                if (resourceName == null)
                {
                    Plugin.Log.LogError($"HouseholdSortingPortal: embedded resource ending with '{VisualBundleResourceSuffix}' was not found.");
                    return null;
                }

                byte[] bundleBytes;
                // The stream is copied into a byte array, because AssetBundle.LoadFromMemory takes
                // bytes.
                using (var resourceStream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (resourceStream == null)
                    {
                        Plugin.Log.LogError($"HouseholdSortingPortal: embedded visual bundle stream '{resourceName}' was empty.");
                        return null;
                    }

                    using (var memory = new MemoryStream())
                    {
                        resourceStream.CopyTo(memory);
                        bundleBytes = memory.ToArray();
                    }
                }

                // If loading fails this stays null, and the next call reads the resource again.
                _visualBundle = AssetBundle.LoadFromMemory(bundleBytes);
            }

            if (_visualBundle == null)
            {
                Plugin.Log.LogError("HouseholdSortingPortal: AssetBundle.LoadFromStream returned null.");
                return null;
            }

            // Case-insensitive name match. If nothing matches this stays null, and a later call
            // searches the cached bundle again.
            _visualPrefab = _visualBundle
                .LoadAllAssets<GameObject>()
                .FirstOrDefault(asset =>
                    asset != null &&
                    string.Equals(
                        asset.name,
                        VisualPrefabName,
                        StringComparison.OrdinalIgnoreCase));

            return _visualPrefab;
        }
    }
}
