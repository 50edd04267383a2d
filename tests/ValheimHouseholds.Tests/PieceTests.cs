/*
 * Tests for the household build pieces: what the Hammer offers, how the sorting portal sends a
 * player to their faction's portal, and how tent registration copes with a missing icon. Each test
 * starts a session through the shared GameFixture, places pieces or portals, and steps the engine
 * frame by frame with EngineHost. It then checks positions, HUD messages, renderer states, ZDO
 * values or log lines. The Visuals table is shared by the Hammer test and the tent test.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using ValheimHouseholds.Chest;
using ValheimHouseholds.Portal;
using ValheimHouseholds.Tents;
using Xunit;
using static ValheimHouseholds.Tests.GameFixture;

namespace ValheimHouseholds.Tests
{
    /// <summary>
    /// Every test class in the "Game" collection shares one GameFixture instance, and xUnit runs
    /// them one after another rather than in parallel.
    /// </summary>
    [Collection("Game")]
    public class PieceTests
    {
        private readonly GameFixture _game;
        public PieceTests(GameFixture game) { _game = game; }

        /// <summary>
        /// Maps each expected household prefab to the name of the child transform that holds its
        /// visual. The keys are the exact set of eight pieces the Hammer must list. The values
        /// starting with "Zenvovik" also name the tent assets in the registration test.
        /// </summary>
        private static readonly Dictionary<string, string> Visuals = new Dictionary<string, string>
        {
            ["piece_vh_household_chest"] = "HouseholdChest_Visual",
            ["piece_vh_sorting_portal"] = "HouseholdSortingPortal_Visual",
            ["piece_vh_market_wagon_open"] = "HouseholdMarketWagon_Open_Visual",
            ["piece_vh_market_wagon_closed"] = "HouseholdMarketWagon_Closed_Visual",
            ["catostent_market_01"] = "ZenvovikTent_Market_01_Visual",
            ["catostent_market_02"] = "ZenvovikTent_Market_02_Visual",
            ["catostent_market_props_01"] = "ZenvovikTent_Market_Props_01_Visual",
            ["catostent_market_props_02"] = "ZenvovikTent_Market_Props_02_Visual",
        };

        [Fact]
        public void TheHammerHoldsTheEightHouseholdPiecesWithOnlyTheirVisualsShowing()
        {
            var table = ZNetScene.instance.GetPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            // Only pieces in the "Households" category are compared, so the Hammer's other pieces
            // don't affect the test.
            var households = table.m_pieces.Where(p => p.GetComponent<Piece>().m_category == "Households").ToList();
            // Both sides are sorted, so only the set of names matters, not the table's order. A
            // missing or extra household piece fails here.
            Assert.Equal(Visuals.Keys.OrderBy(k => k), households.Select(p => p.name).OrderBy(n => n));
            foreach (var prefab in households)
            {
                var piece = prefab.GetComponent<Piece>();
                Assert.True(piece.m_canBeRemoved);
                var requirements = piece.m_resources.Select(r => (r.m_resItem.name, r.m_amount)).ToList();
                // Tent prefabs cost 20 Wood, 6 DeerHide and 4 FineWood, in that order, since the
                // tuple sequences are compared element by element. Their icon is named after the
                // visual plus "_Icon". Every other household piece costs a single SwordCheat.
                if (prefab.name.StartsWith("catostent"))
                {
                    Assert.Equal(new[] { ("Wood", 20), ("DeerHide", 6), ("FineWood", 4) }, requirements);
                    Assert.Equal(Visuals[prefab.name] + "_Icon", piece.m_icon.name);
                }
                else Assert.Equal(new[] { ("SwordCheat", 1) }, requirements);
                // The sorting portal hides the vanilla renderers once placed (its own test checks that).
                Transform visual = prefab.transform.Find(Visuals[prefab.name]);
                // Passing true includes renderers on inactive objects, so the visual counts even
                // if part of it is switched off.
                Assert.NotEmpty(visual.GetComponentsInChildren<Renderer>(true));
                // For every other piece, a renderer must be enabled exactly when it sits under the
                // visual child. The prefab's own renderers must be disabled.
                if (prefab.name != "piece_vh_sorting_portal")
                    Assert.All(prefab.GetComponentsInChildren<Renderer>(true), r => Assert.Equal(r.transform.IsChildOf(visual), r.enabled));
            }
            Assert.NotNull(ZNetScene.instance.GetPrefab("piece_vh_household_chest").GetComponent<HouseholdChestMarker>());
            Assert.NotNull(ZNetScene.instance.GetPrefab("piece_vh_sorting_portal").GetComponent<HouseholdSortingPortal>());
            // The ArmorFactionRed prefab must be registered under that exact name.
            Assert.Equal("ArmorFactionRed", ZNetScene.instance.GetPrefab("ArmorFactionRed").name);

            _game.NewSession(ZNet.SessionType.ListenServer, "Ragnar");
            // Admin bypass stays on until the method returns and the returned object is disposed.
            // All eight placements below run with it set.
            using var bypass = Set(ConfigValues.AdminBypassEnabled, true);
            foreach (var prefab in households)
                Assert.True(Player.m_localPlayer.PlacePiece(prefab.GetComponent<Piece>()));
            // Each of the eight placements must leave a household Piece in the scene.
            Assert.Equal(8, Object.FindObjectsOfType<Piece>().Count(p => p.m_category == "Households"));
        }

        /// <summary>
        /// Places a portal prefab and, when a tag is given, writes it as the portal's text. A null
        /// tag leaves the prefab's text as it is.
        /// </summary>
        private static TeleportWorld PlacePortal(string prefab, Vector3 at, string tag = null)
        {
            var portal = PlaceAt(prefab, at).GetComponent<TeleportWorld>();
            if (tag != null) portal.SetText(tag);
            return portal;
        }

        [Fact]
        public void StandingAtTheSortingPortalWarpsToTheFactionsPortal()
        {
            _game.NewSession(ZNet.SessionType.ListenServer, "Ragnar");
            // Faction 1 is "Ironforge (Red Team)", so only the portal tagged "ironforge (red
            // team)" at x = 200 matches, and in lowercase. The "__vh_hub__" portal at x = -50 is
            // not the destination.
            _game.Run("vh_assignfaction Ragnar 1");
            var player = Player.m_localPlayer;
            var sorting = PlacePortal("piece_vh_sorting_portal", Vector3.zero);
            PlacePortal("portal_wood", new Vector3(-50f, 0f, 0f), "__vh_hub__");
            PlacePortal("portal_wood", new Vector3(200f, 0f, 0f), "ironforge (red team)");
            player.transform.position = new Vector3(1f, 0f, 0f);

            // After 95 frames one unit from the portal, the player has not moved yet, but the
            // target marker is on and exactly one connected effect exists.
            EngineHost.RunFrames(95);
            Assert.Equal(new Vector3(1f, 0f, 0f), player.transform.position);
            Assert.True(sorting.m_target_found.activeSelf);
            Assert.Single(Object.FindObjectsOfType<Transform>(), t => t.name == "vfx_portal_connected(Clone)");
            // Stepping away for a single frame resets the wait. Another 95 frames still leave the
            // player in place, and only after 10 more does the warp happen.
            player.transform.position = new Vector3(5f, 0f, 0f);
            EngineHost.RunFrame();
            player.transform.position = new Vector3(1f, 0f, 0f);
            EngineHost.RunFrames(95);
            Assert.Equal(new Vector3(1f, 0f, 0f), player.transform.position);
            EngineHost.RunFrames(10);
            // The player arrives 0.5 above the destination portal at (200, 0, 0) and 0.5 along z
            // from it.
            Assert.Equal(new Vector3(200f, 0.5f, 0.5f), player.transform.position);

            // After the warp, the portal's light and target-marker renderer are off, while the
            // household visual's renderer is on.
            Assert.False(sorting.GetComponentsInChildren<Light>(true).Single().enabled);
            Assert.False(sorting.m_target_found.GetComponent<Renderer>().enabled);
            Assert.True(sorting.transform.Find("HouseholdSortingPortal_Visual").GetComponentInChildren<Renderer>().enabled);
            var zdo = sorting.GetComponent<ZNetView>().GetZDO();
            Assert.True(zdo.GetBool("vh_household_portal"));
            // Writing a faction name into the sorting portal's tag is undone within one frame,
            // back to "__vh_hub__".
            zdo.Set("tag", "Ironforge (Red Team)");
            EngineHost.RunFrame();
            Assert.Equal("__vh_hub__", zdo.GetString("tag"));
        }

        [Fact]
        public void TheSortingPortalRefusesWithoutADestinationAndNeverTargetsASortingPortal()
        {
            _game.NewSession(ZNet.SessionType.ListenServer, "Ragnar");
            var player = Player.m_localPlayer;
            var sorting = PlacePortal("piece_vh_sorting_portal", Vector3.zero);
            player.transform.position = new Vector3(1f, 0f, 0f);
            // Clears any pending HUD messages, so only those raised while standing at the portal
            // are counted.
            MessageHud.instance.TakeMessages();
            EngineHost.RunFrames(105);
            // An unassigned player gets exactly one refusal message in 105 frames.
            Assert.Equal(new[] { "You are unassigned — no destination portal." }, MessageHud.instance.TakeMessages().Select(m => m.text));

            _game.Run("vh_assignfaction Ragnar 1");
            // Faction 1's name is set to the hub tag, which the sorting portals themselves carry.
            // The second sorting portal at x = 300 is then the only match, and it must not be
            // chosen as a target.
            using var name = Set(ConfigValues.Faction1Name, "__vh_hub__");
            PlacePortal("piece_vh_sorting_portal", new Vector3(300f, 0f, 0f));
            EngineHost.RunFrames(420);
            // Over 420 frames the player stays put and sees this refusal exactly twice.
            Assert.Equal(Enumerable.Repeat("No portal found tagged \"__vh_hub__\". Ask an admin to place one.", 2),
                MessageHud.instance.TakeMessages().Select(m => m.text));
            Assert.Equal(new Vector3(1f, 0f, 0f), player.transform.position);
            Assert.False(sorting.m_target_found.activeSelf);
        }

        [Fact]
        public void ATentMissingItsIconIsLeftOutAndTheOthersRegister()
        {
            // The private static fields are reached by reflection so the test can swap in its own
            // asset bundle and run Register again.
            var registered = typeof(HouseholdTentPiece).GetField("_registered", BindingFlags.NonPublic | BindingFlags.Static);
            var bundle = typeof(HouseholdTentPiece).GetField("_bundle", BindingFlags.NonPublic | BindingFlags.Static);
            object original = bundle.GetValue(null);
            // Lists every tent visual with its icon, except ZenvovikTent_Market_02_Visual_Icon.
            // The list is newline-joined and handed to LoadFromMemory as the bundle's bytes.
            string names = string.Join("\n", Visuals.Values.Where(v => v.StartsWith("Zenvovik")).SelectMany(v => new[] { v, v + "_Icon" })
                .Where(n => n != "ZenvovikTent_Market_02_Visual_Icon"));
            // Records the log length so only lines written by this Register call are checked.
            int logged = _game.LogLines.Count;
            try
            {
                // The flag is cleared before Register and set back to true afterwards. The finally
                // block restores the original bundle and flag even if Register throws.
                registered.SetValue(null, false);
                bundle.SetValue(null, AssetBundle.LoadFromMemory(System.Text.Encoding.UTF8.GetBytes(names)));
                HouseholdTentPiece.Register();
            }
            finally
            {
                bundle.SetValue(null, original);
                registered.SetValue(null, true);
            }
            var log = _game.LogLines.Skip(logged).ToList();
            Assert.Contains("[Error  :ValheimHouseholds] HouseholdTents: missing visual or icon for catostent_market_02.", log);
            // Only the three tents with both assets are registered, in this order. Split('\'')[1]
            // takes the text between the first pair of single quotes in each log line.
            Assert.Equal(new[] { "catostent_market_01", "catostent_market_props_01", "catostent_market_props_02" },
                log.Where(l => l.Contains("Registered household tent piece")).Select(l => l.Split('\'')[1]));
        }
    }
}
