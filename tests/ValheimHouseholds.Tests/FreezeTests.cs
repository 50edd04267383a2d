/*
 * Drives the freeze feature through console commands and the VH_FreezeSync routed call. Server
 * tests type vh_freeze, vh_unfreeze and vh_freezestatus, then read what each connected peer was
 * sent; LastFreeze decodes that package as two bools and a subtitle. Client tests deliver the same
 * package by hand and step engine frames to watch movement, damage and the drawn banner. The state
 * lives both in the static FreezeManager and in FreezeState.json in the config folder, and each
 * test starts with NewSession, which unfreezes and deletes that file. Settings changed here are
 * put back in finally blocks or by disposing Set.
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
    public class FreezeTests
    {
        private readonly GameFixture _game;
        /// <summary>
        /// The fixture supplies sessions, console runs and the config folder.
        /// </summary>
        public FreezeTests(GameFixture game) { _game = game; }

        /// <summary>(you frozen, world frozen, subtitle) of the peer's last VH_FreezeSync.</summary>
        private static (bool, bool, string) LastFreeze(ZNetPeer peer)
        {
            // Last takes the newest send; Sent reads a copy from its start, so repeated reads of
            // the same send give the same values.
            var pkg = Sent(peer.Received("VH_FreezeSync").Last());
            return (pkg.ReadBool(), pkg.ReadBool(), pkg.ReadString());
        }

        [Fact]
        public void FreezeCommandsSaveTheStateAndSyncEveryPeer()
        {
            _game.NewSession(ZNet.SessionType.ListenServer, "Ragnar");
            // The admin is registered before the connects, so the peer from "admin-host" joins as
            // an admin.
            ZNet.instance.AddAdmin("admin-host");
            var guest = ZNet.instance.Connect("Guest", "guest-host");
            var admin = ZNet.instance.Connect("Admin", "admin-host");
            Assert.Equal(new[] { "Not frozen." }, _game.Run("vh_freezestatus"));
            Assert.Equal(new[] { "World frozen. — raid in progress" }, _game.Run("vh_freeze raid in progress"));
            Assert.Matches(@"^Frozen for \d+s\. — raid in progress$", Assert.Single(_game.Run("vh_freezestatus")));
            // The guest is told both that it is frozen and that the world is frozen. The admin is
            // told only that the world is frozen, because FreezeAdmins is off.
            Assert.Equal((true, true, "raid in progress"), LastFreeze(guest));
            Assert.Equal((false, true, "raid in progress"), LastFreeze(admin));
            // A peer that connects after the freeze is sent the current state on joining.
            Assert.Equal((true, true, "raid in progress"), LastFreeze(ZNet.instance.Connect("Late", "late-host")));
            Assert.Contains("\"isFrozen\":true", File.ReadAllText(Path.Combine(_game.ConfigDir, "FreezeState.json")));

            Assert.Equal(new[] { "World unfrozen." }, _game.Run("vh_unfreeze"));
            Assert.Equal((false, false, ""), LastFreeze(guest));
            Assert.Contains("\"isFrozen\":false", File.ReadAllText(Path.Combine(_game.ConfigDir, "FreezeState.json")));
        }

        [Fact]
        public void SettingTheSameStateDoesNothingAndFreezeAdminsFreezesAdminsToo()
        {
            _game.NewSession(ZNet.SessionType.Dedicated);
            ZNet.instance.AddAdmin("admin-host");
            var admin = ZNet.instance.Connect("Admin", "admin-host");
            // Unfreezing an unfrozen world sends nothing.
            _game.Run("vh_unfreeze");
            Assert.Empty(admin.Received("VH_FreezeSync"));
            _game.Run("vh_freeze first");
            // A freeze while already frozen is ignored: one sync in total, and the first reason is
            // kept.
            _game.Run("vh_freeze second");
            Assert.Single(admin.Received("VH_FreezeSync"));
            Assert.Equal("first", FreezeManager.Reason);

            string cfg = Path.Combine(_game.ConfigDir, "com.velterix.valheimhouseholds.cfg");
            try
            {
                // Switches FreezeAdmins on by editing the config file in place. The edit is
                // retried every second because the file watcher's debounce can drop it, and the
                // wait ends once the admin's latest sync says it is frozen.
                Assert.True(WaitUntil(() => LastFreeze(admin).Item1,
                    () => EditFile(cfg, File.ReadAllText(cfg).Replace("FreezeAdmins = false", "FreezeAdmins = true"))));
            }
            finally { ConfigValues.FreezeAdmins.Value = false; }
        }

        [Fact]
        public void ASavedFreezeIsRestoredAtTheNextStart()
        {
            _game.NewSession(ZNet.SessionType.Dedicated);
            _game.Run("vh_freeze x");
            string path = Path.Combine(_game.ConfigDir, "FreezeState.json");
            string saved = File.ReadAllText(path);
            DateTime since = FreezeManager.FrozenSince.Value;
            _game.Run("vh_unfreeze");
            // Unfreezing saved isFrozen false, so writing the earlier text back recreates a saved
            // freeze for LoadOnStartup to read.
            File.WriteAllText(path, saved);
            FreezeManager.LoadOnStartup();
            Assert.True(FreezeManager.IsFrozen);
            // Both the reason and the exact start time come back from the file.
            Assert.Equal(("x", since), (FreezeManager.Reason, FreezeManager.FrozenSince.Value));
            Assert.Matches(@"^Frozen for \d+s\. — x$", Assert.Single(_game.Run("vh_freezestatus")));
        }

        /// <summary>
        /// Holds forward movement for the given number of frames, one engine frame each, and
        /// returns where the player ends up.
        /// </summary>
        private static Vector3 Walk(Player player, int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                player.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, false, false, false);
                EngineHost.RunFrame();
            }
            return player.transform.position;
        }

        [Fact]
        public void AFrozenClientStandsStillTakesNoDamageAndSeesTheBanner()
        {
            _game.NewSession(ZNet.SessionType.Client, "Ragnar");
            long server = ZNet.instance.GetServerPeer().m_uid;
            var player = Player.m_localPlayer;
            var boar = PlaceAt("Boar", new Vector3(20f, 0f, 0f));
            var raft = PlaceAt("raft", new Vector3(40f, 0f, 0f));
            // The package layout is the one LastFreeze reads: you frozen, world frozen, subtitle.
            ZRoutedRpc.instance.Deliver(server, "VH_FreezeSync", Package(true, true, "raid"));

            Vector3 start = player.transform.position, boarAt = boar.transform.position, raftAt = raft.transform.position;
            // After 100 frames of forward input the frozen player has not moved at all.
            Assert.Equal(start, Walk(player, 100));
            Assert.Equal((boarAt, raftAt), (boar.transform.position, raft.transform.position));
            // The 10 damage is ignored, so health stays at 100.
            player.RPC_Damage(server, new HitData { m_damage = 10f });
            Assert.Equal(100f, player.GetHealth());
            // (1, 0.2, 0.2) is the default "#FF3333", since 0x33 / 255 = 0.2.
            var main = GUI.Drawn.Last(l => l.text == "WORLD FROZEN");
            Assert.Equal(new Color(1f, 0.2f, 0.2f), main.color);
            // The subtitle is drawn below the bottom edge of the main banner.
            Assert.True(GUI.Drawn.Last(l => l.text == "raid").rect.y > main.rect.yMax);

            ZRoutedRpc.instance.Deliver(server, "VH_FreezeSync", Package(false, false, ""));
            Assert.NotEqual(start, Walk(player, 10));
            Assert.NotEqual((boarAt, raftAt), (boar.transform.position, raft.transform.position));
            Assert.DoesNotContain(GUI.Drawn, l => l.text == "WORLD FROZEN");
            // The unfreeze gives a damage-immunity window. A hit 240 frames later (10 walked plus
            // 230) is still ignored, and one 20 frames after that lands, taking health from 100 to
            // 90.
            EngineHost.RunFrames(230);
            player.RPC_Damage(server, new HitData { m_damage = 10f });
            Assert.Equal(100f, player.GetHealth());
            EngineHost.RunFrames(20);
            player.RPC_Damage(server, new HitData { m_damage = 10f });
            Assert.Equal(90f, player.GetHealth());
        }

        [Fact]
        public void ImmunityFollowsOnlyAnUnfreezeAndTheWorldFlagAloneStopsOnlyCreatures()
        {
            _game.NewSession(ZNet.SessionType.Client, "Ragnar");
            long server = ZNet.instance.GetServerPeer().m_uid;
            var player = Player.m_localPlayer;
            var boar = PlaceAt("Boar", new Vector3(20f, 0f, 0f));
            // An unfreeze that arrives while not frozen grants no immunity, so the hit lands.
            ZRoutedRpc.instance.Deliver(server, "VH_FreezeSync", Package(false, false, ""));
            player.RPC_Damage(server, new HitData { m_damage = 10f });
            Assert.Equal(90f, player.GetHealth());

            // An unreadable colour setting must fall back to the default red when the banner is
            // drawn below.
            ConfigValues.FreezeBannerColor.Value = "not a colour";
            try
            {
                // With only the world flag set, creatures stop, but the player still walks and no
                // banner is drawn.
                ZRoutedRpc.instance.Deliver(server, "VH_FreezeSync", Package(false, true, "admins watch"));
                Vector3 boarAt = boar.transform.position;
                Assert.NotEqual(Vector3.zero, Walk(player, 10));
                Assert.Equal(boarAt, boar.transform.position);
                Assert.DoesNotContain(GUI.Drawn, l => l.text == "WORLD FROZEN");
                ZRoutedRpc.instance.Deliver(server, "VH_FreezeSync", Package(true, true, ""));
                // One frame lets the banner be drawn after the freeze arrives.
                EngineHost.RunFrame();
                Assert.Equal(new Color(1f, 0.2f, 0.2f), GUI.Drawn.Last(l => l.text == "WORLD FROZEN").color);
            }
            finally { ConfigValues.FreezeBannerColor.Value = "#FF3333"; }
        }

        [Fact]
        public void FreezingAndUnfreezingPostOnceEachToTheWebhook()
        {
            _game.NewSession(ZNet.SessionType.Dedicated);
            // This freeze and unfreeze happen before the webhook below exists, so the bodies read
            // later come from the next pair.
            _game.Run("vh_freeze unposted");
            _game.Run("vh_unfreeze");
            using var webhook = new Webhook();
            // The label is put back when the result is disposed at the end of the test.
            using var label = Set(ConfigValues.DiscordServerLabel, "S01");
            _game.Run("vh_freeze @everyone `raid`");
            // The server label is shown in backticks. In the reason, the backticks are dropped and
            // a zero-width space after "@" keeps "@everyone" from pinging.
            Assert.Equal("{\"content\":\"**[ValheimHouseholds] World FROZEN** `S01`\\nReason: @\u200Beveryone raid\"}", webhook.NextBody());
            _game.Run("vh_unfreeze");
            // The unfreeze post carries no reason.
            Assert.Equal("{\"content\":\"**[ValheimHouseholds] World unfrozen** `S01`\"}", webhook.NextBody());
        }
    }
}
