/*
 * Register works only once. It picks the first vanilla floor prefab found in Jotunn's cache, loads
 * the embedded asset bundle, and then registers an open and a closed wagon as Hammer pieces cloned
 * from that floor. Each clone gets a copy of its bundle visual parented at the origin, and every
 * other renderer on the clone is disabled, so only the wagon mesh shows while the floor's
 * components stay. If no base prefab or bundle is found, Register returns before setting
 * _registered, so a later call tries again.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimHouseholds.Wagon
{
    /// <summary>
    /// Registers the household market wagon pieces.
    /// Each wagon clones a light vanilla build piece as its functional base and
    /// attaches the bundled wagon mesh as a decorative child, hiding the base's
    /// own renderers.
    /// </summary>
    public static class HouseholdWagonPiece
    {
        /// <summary>
        /// The resource is matched as a case-insensitive suffix, so the prefix of the manifest
        /// resource name does not need to be known here.
        /// </summary>
        private const string BundleResourceSuffix = ".Assets.Wagon.valheimhouseholds_market_wagons";
        /// <summary>
        /// These names must match the asset names inside the bundle exactly, because LoadAsset
        /// looks them up by name.
        /// </summary>
        private const string OpenVisualName = "HouseholdMarketWagon_Open_Visual";
        private const string ClosedVisualName = "HouseholdMarketWagon_Closed_Visual";

        private static bool _registered;
        private static AssetBundle _visualBundle;

        public static void Register()
        {
            // This guard keeps the same piece names from being added to PieceManager twice.
            if (_registered) return;

            string buildSourceName = FindBuildPiecePrefabName();
            if (buildSourceName == null)
                return; // error already logged

            if (!LoadBundle())
                return; // error already logged

            RegisterWagon(
                buildSourceName: buildSourceName,
                pieceName: "piece_vh_market_wagon_open",
                visualName: OpenVisualName,
                displayName: "Open Market Wagon",
                description: "A decorative market wagon with its canopy open.");

            RegisterWagon(
                buildSourceName: buildSourceName,
                pieceName: "piece_vh_market_wagon_closed",
                visualName: ClosedVisualName,
                displayName: "Closed Market Wagon",
                description: "A decorative market wagon with its canopy closed.");

            // The flag is set even when a RegisterWagon call logged an error and returned early,
            // so a missing visual is not retried.
            _registered = true;
            Plugin.Log.LogInfo("Household market wagon pieces registered");
        }

        private static void RegisterWagon(string buildSourceName, string pieceName, string visualName, string displayName, string description)
        {
            // A missing visual skips only this wagon; the other one can still register.
            GameObject visualSource = LoadVisualPrefab(visualName);
            if (visualSource == null)
            {
                Plugin.Log.LogError($"Household wagons: visual prefab '{visualName}' could not be loaded.");
                return;
            }

            // buildSourceName names the prefab Jotunn clones. The clone keeps that floor's
            // components, and AttachVisual only swaps what is rendered.
            var customPiece = new CustomPiece(pieceName, buildSourceName, new PieceConfig
            {
                PieceTable = "Hammer",
                Category = "Households",
                Name = displayName,
                Description = description,
                Requirements = new RequirementConfig[]
                {
                    new RequirementConfig { Item = "SwordCheat", Amount = 1 }
                }
            });

            // Decorative mesh child on the vanilla build clone
            AttachVisual(customPiece.PiecePrefab, visualSource);

            // If the cloned base has no Piece component, setting the removable flag is simply
            // skipped.
            Piece piece = customPiece.PiecePrefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_canBeRemoved = true;
            }

            PieceManager.Instance.AddPiece(customPiece);
            Plugin.Log.LogInfo($"Registered {pieceName} using visual {visualName}");
        }

        private static string FindBuildPiecePrefabName()
        {
            string[] candidates = new[] { "piece_wood_floor", "wood_floor", "piece_stone_floor", "stone_floor" };
            // The first candidate present in the prefab cache wins, in array order. For example,
            // if piece_wood_floor is absent but wood_floor exists, wood_floor is used.
            string found = candidates.FirstOrDefault(candidate => PrefabManager.Cache.GetPrefab<GameObject>(candidate) != null);
            if (found == null)
            {
                Plugin.Log.LogError("Household wagons: no neutral vanilla build-piece found: " + string.Join(", ", candidates));
            }
            return found;
        }

        private static void AttachVisual(GameObject functionalPrefab, GameObject source)
        {
            // The bundle prefab is copied, so the bundle asset itself is not reparented. The name
            // is reset to drop the "(Clone)" suffix Unity appends.
            GameObject visual = UnityEngine.Object.Instantiate(source);
            visual.name = source.name;
            // Passing false keeps local values while parenting. They are then set explicitly so
            // the wagon sits at the piece origin with no rotation and unit scale.
            visual.transform.SetParent(functionalPrefab.transform, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            visual.transform.localScale = Vector3.one;

            // Passing true includes inactive children, so hidden base renderers stay disabled if
            // those children are activated later. IsChildOf is also true for the visual's own
            // transform, so the wagon's root renderer is skipped too.
            Renderer[] renderers = functionalPrefab.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                if (renderer.transform.IsChildOf(visual.transform))
                    continue;

                renderer.enabled = false;
            }
        }

        private static GameObject LoadVisualPrefab(string visualName)
        {
            // This returns null when the bundle is not loaded or the asset name is absent.
            return _visualBundle != null ? _visualBundle.LoadAsset<GameObject>(visualName) : null;
        }

        private static bool LoadBundle()
        {
            // Reusing the loaded bundle avoids a second LoadFromMemory of the same bundle.
            if (_visualBundle != null)
                return true;

            Assembly asm = typeof(HouseholdWagonPiece).Assembly;
            string[] resources = asm.GetManifestResourceNames();
            string resourceName = resources.FirstOrDefault(name => name.EndsWith(BundleResourceSuffix, StringComparison.OrdinalIgnoreCase));
            if (resourceName == null)
            {
                Plugin.Log.LogError($"Household wagons: embedded bundle ending with '{BundleResourceSuffix}' was not found.");
                return false;
            }

            // The resource is copied into a byte array because LoadFromMemory takes bytes, not a
            // stream. A null stream is still handled by the check below, since using skips Dispose
            // on null.
            using (Stream stream = asm.GetManifestResourceStream(resourceName))
            using (var memory = new MemoryStream())
            {
                if (stream == null)
                {
                    Plugin.Log.LogError($"Household wagons: embedded bundle stream '{resourceName}' was empty.");
                    return false;
                }

                stream.CopyTo(memory);
                _visualBundle = AssetBundle.LoadFromMemory(memory.ToArray());
            }

            // LoadFromMemory signals unreadable bundle data by returning null rather than
            // throwing.
            if (_visualBundle == null)
            {
                Plugin.Log.LogError("Household wagons: AssetBundle.LoadFromMemory returned null.");
                return false;
            }

            return true;
        }
    }
}
