/*
 * Tests the Household Chest. A peer sends VH_ChestDeposit with a protocol number, the chest's ZDO
 * id, the item's prefab name and a count, and the server answers with a VH_ChestDepositAck bool.
 * Counted deposits are tallied per faction, announced through VH_ChestBanner, posted to the
 * webhook, and can freeze the game once a faction's listed items are complete. The tests also
 * cover the client side (moves into an open chest send deposits, and acks consume items), the
 * vh_chest console commands, the F-key lick and reloading of the deposits JSON file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using ValheimHouseholds.Utils;
using Xunit;
using static ValheimHouseholds.Tests.GameFixture;

namespace ValheimHouseholds.Tests
{
    [Collection("Game")]
    public class ChestTests
    {
        private readonly GameFixture _game;
        public ChestTests(GameFixture game) { _game = game; }

        /// <summary>
        /// Places a chest at the origin and returns the ZDO id that deposits name; passing another
        /// prefab gives a chest that is not a Household Chest.
        /// </summary>
        private static ZDOID Chest(string prefab = "piece_vh_household_chest") => PlaceAt(prefab, Vector3.zero).GetComponent<ZNetView>().GetZDO().m_uid;

        /// <summary>The peer deposits one item into the chest on this server; returns the ack it gets.</summary>
        private static bool Deposit(ZNetPeer peer, ZDOID chest, string item, int protocol = 2, int count = 1)
        {
            // The fields are written in the order the server reads them: protocol, chest id, item
            // name, count.
            var pkg = new ZPackage();
            pkg.Write(protocol);
            pkg.Write(chest);
            pkg.Write(item);
            pkg.Write(count);
            ZRoutedRpc.instance.Deliver(peer.m_uid, "VH_ChestDeposit", pkg);
            // The result is the first argument of the most recent ack this peer has received.
            return ((ZPackage)peer.Received("VH_ChestDepositAck").Last()[0]).ReadBool();
        }

        /// <summary>
        /// Every banner text sent to that peer so far, in order; Sent turns one recorded argument
        /// list into a package to read from.
        /// </summary>
        private static List<string> Banners(ZNetPeer peer) =>
            peer.Received("VH_ChestBanner").Select(a => Sent(a).ReadString()).ToList();

        /// <summary>A dedicated server where Ragnar, of faction 1, is connected.</summary>
        private ZNetPeer ServerWithRagnar()
        {
            _game.NewSession(ZNet.SessionType.Dedicated);
            // The faction is set before connecting, and faction 1 shows as "Ironforge (Red Team)"
            // in status lines and banners.
            HouseholdData.SetFaction("Ragnar", 1);
            return ZNet.instance.Connect("Ragnar", "ragnar-host");
        }

        /// <summary>
        /// True only when one status line equals the given text exactly.
        /// </summary>
        private bool StatusShows(string line) => _game.Run("vh_chest_status").Contains(line);

        [Fact]
        public void TheServerCreditsDepositsAnnouncesThemAndFreezesOnCompletion()
        {
            using var items = Set(ConfigValues.ChestDetectedItems, "ArmorWolfChest, TrophyBonemass");
            using var mode = Set(ConfigValues.ChestFreezeMode, "All");
            var ragnar = ServerWithRagnar();
            var other = ZNet.instance.Connect("Sigrid", "sigrid-host");
            ZDOID chest = Chest();

            // With mode All, the first of two listed items is credited and announced to other
            // peers but does not freeze.
            Assert.True(Deposit(ragnar, chest, "ArmorWolfChest"));
            Assert.True(StatusShows("Ironforge (Red Team): ArmorWolfChest x1"));
            Assert.Equal(new[] { "Ironforge (Red Team) deposited ArmorWolfChest into the Household Chest." }, Banners(other));
            Assert.False(FreezeManager.IsFrozen);

            // The second listed item completes the set: the completion banner reaches both peers,
            // including the depositor, and becomes the freeze reason.
            Assert.True(Deposit(ragnar, chest, "TrophyBonemass"));
            Assert.Equal("Ironforge (Red Team) has claimed all spoils!", Banners(other).Last());
            Assert.Equal("Ironforge (Red Team) has claimed all spoils!", Banners(ragnar).Last());
            Assert.Equal("Ironforge (Red Team) has claimed all spoils!", FreezeManager.Reason);

            _game.Run("vh_unfreeze");
            // After vh_unfreeze, a repeat deposit is still acked but neither freezes nor announces
            // again, since freezing happens once by default.
            Assert.True(Deposit(ragnar, chest, "TrophyBonemass"));
            Assert.False(FreezeManager.IsFrozen);
            Assert.Single(Banners(other), b => b.EndsWith("has claimed all spoils!"));
            using (Set(ConfigValues.ChestFreezeOnlyOnce, false))
            {
                // With the once-only rule off, the same completed set freezes again.
                Assert.True(Deposit(ragnar, chest, "TrophyBonemass"));
                Assert.True(FreezeManager.IsFrozen);
            }
        }

        [Fact]
        public void DepositsThatDoNotCountAreAckedFalseAndNotRecorded()
        {
            using var items = Set(ConfigValues.ChestDetectedItems, "ArmorWolfChest, Trophy, FineWood");
            var ragnar = ServerWithRagnar();
            var stranger = ZNet.instance.Connect("Stranger", "stranger-host");
            ZDOID chest = Chest();

            // In order, these are refused: a player in no faction, a plain wood chest, an unlisted
            // item, "Trophy" not matching TrophyBonemass exactly, protocol 1, a zero count, two
            // wolf chests and a negative count.
            Assert.False(Deposit(stranger, chest, "ArmorWolfChest"));
            Assert.False(Deposit(ragnar, Chest("piece_chest_wood"), "ArmorWolfChest"));
            Assert.False(Deposit(ragnar, chest, "Wood"));
            Assert.False(Deposit(ragnar, chest, "TrophyBonemass"));
            Assert.False(Deposit(ragnar, chest, "ArmorWolfChest", protocol: 1));
            Assert.False(Deposit(ragnar, chest, "ArmorWolfChest", count: 0));
            Assert.False(Deposit(ragnar, chest, "ArmorWolfChest", count: 2));
            Assert.False(Deposit(ragnar, chest, "FineWood", count: -50));
            // All three factions still show no deposits, so none of the refused calls was
            // recorded.
            Assert.Equal(3, _game.Run("vh_chest_status").Count(l => l.EndsWith("(no deposits)")));
            Assert.True(Deposit(ragnar, chest, "FineWood", count: 50));

            // In Contains mode the listed "Trophy" matches TrophyBonemass.
            using (Set(ConfigValues.ChestMatchMode, "Contains"))
                Assert.True(Deposit(ragnar, chest, "TrophyBonemass"));
            // With non-faction players no longer ignored, the stranger's deposit is acked, yet the
            // faction 1 line below shows nothing of it.
            using (Set(ConfigValues.ChestIgnoreNonFactionPlayers, false))
                Assert.True(Deposit(stranger, chest, "ArmorWolfChest"));
            Assert.True(StatusShows("Ironforge (Red Team): FineWood x50, TrophyBonemass x1"));
        }

        [Fact]
        public void AnyCompletesOnTheFirstListedItemAndAllOnlyOnEvery()
        {
            using var items = Set(ConfigValues.ChestDetectedItems, "ArmorWolfChest, TrophyBonemass");
            var ragnar = ServerWithRagnar();
            HouseholdData.SetFaction("Sigrid", 2);
            var sigrid = ZNet.instance.Connect("Sigrid", "sigrid-host");
            ZDOID chest = Chest();

            using (Set(ConfigValues.ChestFreezeMode, "All"))
                Deposit(ragnar, chest, "ArmorWolfChest");
            Assert.False(FreezeManager.IsFrozen);
            using (Set(ConfigValues.ChestFreezeMode, "Any"))
                Deposit(sigrid, chest, "TrophyBonemass");
            Assert.Equal("Frosthelm (White Team) has claimed all spoils!", FreezeManager.Reason);
        }

        [Fact]
        public void MovingAListedItemIntoAnOpenHouseholdChestSendsOneDepositAndAnAckConsumesIt()
        {
            _game.NewSession(ZNet.SessionType.Client, "Ragnar");
            var server = ZNet.instance.GetServerPeer();
            var player = Player.m_localPlayer;
            var container = PlaceAt("piece_vh_household_chest", new Vector3(0f, 0f, 2f)).GetComponent<Container>();
            // Clones the prefab's item data into the local player's inventory, so each call gives
            // a new item.
            ItemDrop.ItemData Item(string name)
            {
                var item = ZNetScene.instance.GetPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone();
                player.GetInventory().AddItem(item);
                return item;
            }
            var wolf = Item("ArmorWolfChest");
            var planks = Item("FineWood");
            planks.m_stack = 5;
            var wood = Item("Wood");
            wood.m_stack = 2;
            // Opening the chest comes first, since only moves into an open Household Chest send
            // deposits.
            Assert.True(container.Interact(player, false, false));
            Inventory chest = container.GetInventory();

            Assert.True(chest.MoveItemToThis(player.GetInventory(), wolf));
            var sent = (ZPackage)Assert.Single(server.Received("VH_ChestDeposit"))[0];
            // The deposit names the item by its prefab name, not by its "$item_" display name.
            Assert.Equal((2, container.GetComponent<ZNetView>().GetZDO().m_uid, "ArmorWolfChest", 1), (sent.ReadInt(), sent.ReadZDOID(), sent.ReadString(), sent.ReadInt()));
            // Moving 3 of the 5 planks to slot (3, 1) sends a count of 3, and adding the 2 wood
            // straight to the chest sends 2, which gives counts 1, 3, 2.
            Assert.True(chest.MoveItemToThis(player.GetInventory(), planks, 3, 3, 1));
            chest.AddItem(wood);
            Assert.Equal(new[] { 1, 3, 2 }, server.Received("VH_ChestDeposit").Select(a =>
            {
                var pkg = Sent(a);
                pkg.ReadInt(); pkg.ReadZDOID(); pkg.ReadString();
                return pkg.ReadInt();
            }));

            // The acks false, true, false answer the three deposits in turn: only the planks,
            // acked true, are taken out of the chest, and one coin sound plays.
            ZRoutedRpc.instance.Deliver(server.m_uid, "VH_ChestDepositAck", Package(false));
            ZRoutedRpc.instance.Deliver(server.m_uid, "VH_ChestDepositAck", Package(true));
            ZRoutedRpc.instance.Deliver(server.m_uid, "VH_ChestDepositAck", Package(false));
            Assert.Equal(new[] { "$item_armorwolfchest", "$item_wood" }, chest.GetAllItems().Select(i => i.m_shared.m_name));
            Assert.Single(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name == "sfx_coins(Clone)");

            InventoryGui.instance.Hide();
            // With the inventory screen hidden, neither a move within the chest nor an add to the
            // player's own inventory sends anything, so the count stays at 3.
            chest.MoveItemToThis(chest, wood);
            player.GetInventory().AddItem(Item("Wood"));
            Assert.Equal(3, server.Received("VH_ChestDeposit").Count);

            // A full chest takes nothing more, so nothing is deposited.
            ItemDrop.ItemData Sword() => ZNetScene.instance.GetPrefab("SwordCheat").GetComponent<ItemDrop>().m_itemData.Clone();
            for (int i = 0; i < 8; i++) Assert.True(chest.AddItem(Sword()));
            // The chest is opened again after the hide, so the refusals below come from the full
            // grid and not from a closed chest.
            Assert.True(container.Interact(player, false, false));
            Assert.False(chest.AddItem(Sword()));
            Assert.False(chest.MoveItemToThis(player.GetInventory(), Item("TrophyBonemass")));
            Assert.Equal(3, server.Received("VH_ChestDeposit").Count);
        }

        [Fact]
        public void ChestCommandsRecordResetAndAnnounce()
        {
            _game.NewSession(ZNet.SessionType.ListenServer, "Ragnar");
            // The test command records TrophyBonemass for faction 2, "Frosthelm (White Team)", and
            // prints the status, header first.
            var status = _game.Run("vh_chest_test 2 TrophyBonemass");
            Assert.Equal("=== Household Chest Deposits ===", status[0]);
            Assert.Contains("Frosthelm (White Team): TrophyBonemass x1", status);
            // GUI.Drawn holds the labels drawn on screen; the banner is drawn in gold, and after
            // 510 frames nothing is drawn, so it has gone.
            var banner = GUI.Drawn.Last(l => l.text == "Frosthelm (White Team) deposited TrophyBonemass into the Household Chest.");
            Assert.Equal(new Color(1f, 0.85f, 0.2f), banner.color);
            EngineHost.RunFrames(510);
            Assert.Empty(GUI.Drawn);

            // Bad arguments only print usage text; resetting with no argument clears every
            // faction.
            Assert.Equal(new[] { "Faction must be 1, 2, or 3." }, _game.Run("vh_chest_test 5 X"));
            Assert.Equal(new[] { "Usage: vh_chest_test <faction#> <itemName>" }, _game.Run("vh_chest_test 1"));
            Assert.Equal(new[] { "Chest deposits cleared for faction 2." }, _game.Run("vh_chest_reset 2"));
            Assert.True(StatusShows("Frosthelm (White Team): (no deposits)"));
            Assert.Equal(new[] { "Usage: vh_chest_reset [1|2|3]  (omit to reset all factions)" }, _game.Run("vh_chest_reset x"));
            Assert.Equal(new[] { "Chest deposits cleared for all factions." }, _game.Run("vh_chest_reset"));
        }

        [Fact]
        public void DepositsAndCompletionPostToTheWebhook()
        {
            using var items = Set(ConfigValues.ChestDetectedItems, "ArmorWolfChest");
            using var mode = Set(ConfigValues.ChestFreezeMode, "Any");
            // Freeze posts are turned off for this test; the two bodies may arrive in either
            // order, so each is checked with Contains.
            using var freezePosts = Set(ConfigValues.DiscordPostFreezeToggle, false);
            var ragnar = ServerWithRagnar();
            using var webhook = new Webhook();
            Assert.True(Deposit(ragnar, Chest(), "ArmorWolfChest"));
            var bodies = new[] { webhook.NextBody(), webhook.NextBody() };
            Assert.Contains("{\"content\":\"**[ValheimHouseholds]** Ironforge (Red Team) deposited **1× ArmorWolfChest** into a Household Chest.\"}", bodies);
            Assert.Contains("{\"content\":\"**[ValheimHouseholds] Ironforge (Red Team) has claimed all spoils!**\"}", bodies);
        }

        [Fact]
        public void PressingFAtAChestWithinReachLicksOnceASecond()
        {
            _game.NewSession(ZNet.SessionType.ListenServer, "Ragnar");
            var camera = Camera.main.transform;
            // With the camera at height 1.2 and looking along +z, the near chest is 3 units ahead
            // and the far chest, at x 10, is 8 units beyond the camera's later spot.
            camera.position = new Vector3(0f, 1.2f, 0f);
            camera.rotation = Quaternion.identity;
            PlaceAt("piece_vh_household_chest", new Vector3(0f, 1f, 3f));
            var far = PlaceAt("piece_vh_household_chest", new Vector3(10f, 1f, 8f));
            int Pets() => UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.name == "fx_boar_pet(Clone)");
            void PressF() { Input.PressKey(KeyCode.F); EngineHost.RunFrame(); }

            // Earlier messages are drained so that the assertion sees only what this press
            // produced.
            MessageHud.instance.TakeMessages();
            PressF();
            Assert.Equal(new[] { (MessageHud.MessageType.Center, "*Licks you*") }, MessageHud.instance.TakeMessages());
            Assert.Equal(1, Pets());
            // The pet effect sits at the chest's position raised by 1.5: (0, 1, 3) gives (0, 2.5,
            // 3).
            Assert.Equal(new Vector3(0f, 2.5f, 3f), UnityEngine.Object.FindObjectsOfType<Transform>().First(t => t.name == "fx_boar_pet(Clone)").position);
            EngineHost.RunFrames(10);
            // A second press 10 frames later gives nothing while the first lick is still cooling
            // down.
            PressF();
            Assert.Empty(MessageHud.instance.TakeMessages());

            EngineHost.RunFrames(60);
            camera.position = new Vector3(10f, 1.2f, 0f);
            // After 70 frames in all, the camera faces the far chest from 8 units away, which is
            // out of reach, so nothing happens and no new effect appears.
            PressF();
            Assert.Empty(MessageHud.instance.TakeMessages());
            Assert.Equal(1, Pets());
        }

        [Fact]
        public void EditingTheDepositsFileReloadsTheTally()
        {
            _game.NewSession(ZNet.SessionType.Dedicated);
            // Faction 3, "Stormwind (Blue Team)", gets one TrophyEikthyr, which also writes the
            // deposits file.
            _game.Run("vh_chest_test 3 TrophyEikthyr");
            string path = Path.Combine(_game.ConfigDir, "HouseholdChestDeposits.json");
            string saved = File.ReadAllText(path);
            // WaitUntil polls the status while frames run, until the edited count of 7 is loaded.
            SaveFile(path, saved.Replace("\"count\": 1", "\"count\": 7"));
            Assert.True(WaitUntil(() => _game.Run("vh_chest_status").Contains("Stormwind (Blue Team): TrophyEikthyr x7")));
            // Restoring the file with an empty write first must end at x1, so the empty moment
            // does not stick.
            SaveFile(path, saved, emptyFirst: true);
            Assert.True(WaitUntil(() => _game.Run("vh_chest_status").Contains("Stormwind (Blue Team): TrophyEikthyr x1")));

            // A file that fails to parse leaves the tally as it was.
            int logged = _game.LogLines.Count;
            SaveFile(path, "{\"factionDeposits\": [{\"factionId\": \"3}]}");
            Assert.True(WaitUntil(() => _game.LogLines.Skip(logged).Any(l => l.Contains("Failed to load HouseholdChestDeposits.json"))));
            Assert.True(StatusShows("Stormwind (Blue Team): TrophyEikthyr x1"));
        }
    }
}
