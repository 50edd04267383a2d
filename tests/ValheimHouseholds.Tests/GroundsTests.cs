/*
 * Covers faction grounds: the commands that set and clear them, the marker objects and sync they
 * produce, and the rules that decide whether a piece can be placed or a door or chest used.
 * SetGrounds moves the local player to a point before typing the command, because the command
 * takes the player's position as the centre. Place sets the placement ghost, calls PlacePiece, and
 * turns the outcome into "placed" or the single top-left message shown. Ward checks use
 * WardIsLove's WardMonoscript, whose assembly the fixture loads, and each test starts a new
 * session and resets changed settings in finally blocks.
 */
using System.Linq;
using UnityEngine;
using WardIsLove.Util;
using Xunit;
using static ValheimHouseholds.Tests.GameFixture;

namespace ValheimHouseholds.Tests
{
    [Collection("Game")]
    public class GroundsTests
    {
        private readonly GameFixture _game;
        public GroundsTests(GameFixture game) { _game = game; }

        /// <summary>
        /// Builds a point at ground height, with y at 0.
        /// </summary>
        private static Vector3 At(float x, float z) => new Vector3(x, 0f, z);

        /// <summary>Sets a faction's grounds by typing the command while standing at the point.</summary>
        private void SetGrounds(string faction, Vector3 centre)
        {
            Player.m_localPlayer.transform.position = centre;
            _game.Run("vh_setgrounds " + faction);
        }

        /// <summary>Places the prefab's piece with the ghost at the point (none: no ghost); the message shown, or "placed".</summary>
        private static string Place(string prefab, Vector3? ghost)
        {
            var player = Player.m_localPlayer;
            player.SetPlacementGhost(ghost);
            // Drains older messages, so only this placement's messages are read.
            MessageHud.instance.TakeMessages();
            bool placed = player.PlacePiece(ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>());
            var messages = MessageHud.instance.TakeMessages();
            Assert.All(messages, m => Assert.Equal(MessageHud.MessageType.TopLeft, m.type));
            // A refusal must show exactly one message; Single throws otherwise.
            return placed ? "placed" : messages.Single().text;
        }

        [Fact]
        public void GroundsCommandsStoreSyncAndShowTheGrounds()
        {
            _game.NewSession(ZNet.SessionType.ListenServer, "Ragnar");
            var peer = ZNet.instance.Connect("Sigrid", "sigrid-host");
            Player.m_localPlayer.transform.position = new Vector3(12.4f, 3f, -7.6f);
            // The centre is rounded to whole metres: (12.4, -7.6) becomes (12, -8). Red is faction
            // 1, Ironforge, with a 50 m radius.
            Assert.Equal(new[] { "Ironforge (Red Team) grounds set at (12, -8), radius 50 m." }, _game.Run("vh_setgrounds red"));
            var bubble = GameObject.Find("VH_Grounds_1").transform.Find("GroundsBubble");
            Assert.Equal(new Vector3(12.4f, 3f, -7.6f), bubble.position);
            // A scale of 100 is twice the 50 m radius.
            Assert.Equal(new Vector3(100f, 100f, 100f), bubble.lossyScale);
            // The bubble has no collider.
            Assert.Null(bubble.GetComponent<Collider>());
            Assert.NotNull(GameObject.Find("VH_Grounds_1").transform.Find("GroundsFlag"));
            Assert.Contains("\"grounds\": [\n    { \"factionId\": 1", System.IO.File.ReadAllText(System.IO.Path.Combine(_game.ConfigDir, "ValheimHouseholds.json")));
            // The sync package starts with the grounds count: 1 here, and 0 after the clear below.
            Assert.Equal(1, Sent(peer.Received("VH_GroundsSync").Last()).ReadInt());

            // An unknown faction name prints the usage line.
            Assert.Equal(new[] { "Usage: vh_setgrounds <red|white|blue> (run in-game; your position is the centre)" }, _game.Run("vh_setgrounds purple"));
            Assert.Equal(new[] { "Stormwind (Blue Team) has no grounds set." }, _game.Run("vh_cleargrounds blue"));
            // Grounds can also be cleared by faction id.
            Assert.Equal(new[] { "Cleared Ironforge (Red Team) grounds." }, _game.Run("vh_cleargrounds 1"));
            Assert.Null(GameObject.Find("VH_Grounds_1"));
            Assert.Equal(0, Sent(peer.Received("VH_GroundsSync").Last()).ReadInt());

            _game.NewSession(ZNet.SessionType.Dedicated);
            // A dedicated server has no local player, so the command is refused.
            Assert.Equal(new[] { "Stand in the world to set grounds (your position is the centre)." }, _game.Run("vh_setgrounds red"));
            // Applying grounds on a dedicated server builds no marker object.
            Utils.GroundsMap.Apply(new[] { new GroundsEntry { factionId = 2 } });
            Assert.Null(GameObject.Find("VH_Grounds_2"));
        }

        [Fact]
        public void PlacingAPieceFollowsTheBuildRulesInOrder()
        {
            _game.NewSession(ZNet.SessionType.ListenServer, "Ragnar");
            // Faction membership is checked before any grounds rule.
            Assert.Equal("You must be assigned to a faction to build. Ask an admin.", Place("piece_workbench", At(100f, 0f)));
            _game.Run("vh_assignfaction Ragnar 1");
            // White grounds sit at the origin and the player's own red grounds at x = 200.
            SetGrounds("white", At(0f, 0f));
            SetGrounds("red", At(200f, 0f));
            Player.m_localPlayer.transform.position = At(0f, 0f);

            Assert.Equal("These grounds belong to Frosthelm (White Team).", Place("stone_wall_1x1", At(10f, 0f)));
            // (30, 40) is exactly 50 m from the centre, so it still counts as inside.
            Assert.Equal("These grounds belong to Frosthelm (White Team).", Place("piece_workbench", At(30f, 40f)));
            // With no ghost, the refusal matches the player standing at the origin.
            Assert.Equal("These grounds belong to Frosthelm (White Team).", Place("piece_workbench", null));
            // (30.1, 40) is about 50.06 m away, just outside the grounds.
            Assert.Equal("placed", Place("piece_workbench", At(30.1f, 40f)));
            // In the wilds a stone wall is refused while the workbench above was placed.
            Assert.Equal("Permanent industry is restricted to Faction Hubs.", Place("stone_wall_1x1", At(100f, 0f)));
            Assert.Equal("placed", Place("stone_wall_1x1", At(210f, 0f)));
            // Portals are refused even on the player's own grounds.
            Assert.Equal("Portals are disabled on this server.", Place("portal_wood", At(210f, 0f)));

            ConfigValues.AllowBuildingInWilds.Value = false;
            try { Assert.Equal("Building in the Wilds is currently disabled.", Place("piece_workbench", At(100f, 0f))); }
            finally { ConfigValues.AllowBuildingInWilds.Value = true; }

            // A ward with no permitted players refuses building near it.
            var ward = new GameObject("ward");
            ward.transform.position = At(100f, 100f);
            var wardScript = ward.AddComponent<WardMonoscript>();
            try
            {
                Assert.Equal("You are not permitted to build in this ward.", Place("stone_wall_1x1", At(105f, 100f)));
                // The player's own grounds at the ward's centre let the wall through.
                SetGrounds("red", At(100f, 100f));
                Assert.Equal("placed", Place("stone_wall_1x1", At(105f, 100f)));
                _game.Run("vh_cleargrounds red");
                // Once the grounds are cleared, being on the ward's permitted list is what allows
                // the build.
                wardScript.m_permitted.Add(Player.m_localPlayer.GetPlayerID());
                Assert.Equal("placed", Place("stone_wall_1x1", At(105f, 100f)));
            }
            finally { Object.Destroy(ward); }
            // The log shows the ward integration was detected.
            Assert.Contains(_game.LogLines, l => l.Contains("WardIsLove detected - Will enforce Wilds building restrictions"));
        }

        [Fact]
        public void AListenHostWithAdminBypassPlacesAnything()
        {
            _game.NewSession(ZNet.SessionType.ListenServer, "Ragnar");
            // With admin bypass on, the listen host places pieces that the rules above refuse.
            ConfigValues.AdminBypassEnabled.Value = true;
            try
            {
                // The host is not yet in a faction, yet the piece is placed.
                Assert.Equal("placed", Place("stone_wall_1x1", At(100f, 0f)));
                _game.Run("vh_assignfaction Ragnar 1");
                SetGrounds("blue", At(0f, 0f));
                Assert.Equal("placed", Place("portal_wood", At(0f, 0f)));
                Assert.Equal("placed", Place("stone_wall_1x1", At(0f, 0f)));
            }
            finally { ConfigValues.AdminBypassEnabled.Value = false; }
        }

        [Fact]
        public void DoorsAndChestsOnForeignGroundsAreRefusedToTheLocalPlayer()
        {
            _game.NewSession(ZNet.SessionType.ListenServer, "Ragnar");
            _game.Run("vh_assignfaction Ragnar 1");
            SetGrounds("blue", At(0f, 0f));
            SetGrounds("red", At(200f, 0f));
            var player = Player.m_localPlayer;
            // Local helpers place a real door or chest prefab at a point.
            Door Door(Vector3 at) => PlaceAt("wood_door", at).GetComponent<Door>();
            Container Chest(Vector3 at) => PlaceAt("piece_chest_wood", at).GetComponent<Container>();

            MessageHud.instance.TakeMessages();
            var door = Door(At(5f, 0f));
            var chest = Chest(At(6f, 0f));
            // Both refusals on blue grounds each show the same message.
            Assert.False(door.Interact(player, false, false));
            Assert.False(chest.Interact(player, false, false));
            Assert.False(door.IsOpen());
            Assert.False(InventoryGui.instance.IsContainerOpen());
            Assert.Equal(new[] { "These grounds belong to Stormwind (Blue Team).", "These grounds belong to Stormwind (Blue Team)." },
                MessageHud.instance.TakeMessages().Select(m => m.text));

            // Another player at the same spot can open the door, so the refusal applies only to
            // the local player.
            var other = Player.Spawn("Sigrid", At(5f, 0f));
            Assert.True(door.Interact(other, false, false));
            Assert.True(door.IsOpen());

            // On the player's own red grounds the door opens and the chest's inventory shows.
            var ownDoor = Door(At(205f, 0f));
            Assert.True(ownDoor.Interact(player, false, false));
            Assert.True(Chest(At(206f, 0f)).Interact(player, false, false));
            Assert.True(ownDoor.IsOpen());
            Assert.True(InventoryGui.instance.IsContainerOpen());
        }
    }
}
