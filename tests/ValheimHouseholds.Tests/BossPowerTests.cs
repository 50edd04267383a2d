/*
 * Tests that the plug-in's BlockBossPowers setting gates guardian powers. The first test grants a
 * power with blocking on, when nothing is set or shown. It then turns blocking off inside a Set
 * scope, where the HUD shows the power, clicking it applies the effect and the cooldown runs;
 * after the scope, activation fails. The second test turns blocking off by rewriting the cfg file
 * on disk and waits for the running game to pick that up before a boss stone grants its power.
 */
using System.IO;
using UnityEngine;
using Xunit;
using static ValheimHouseholds.Tests.GameFixture;

namespace ValheimHouseholds.Tests
{
    /// <summary>
    /// xUnit runs the classes of one collection one at a time, which these tests need because they
    /// share the game's static state, such as Player.m_localPlayer and the config values.
    /// </summary>
    [Collection("Game")]
    public class BossPowerTests
    {
        private readonly GameFixture _game;
        public BossPowerTests(GameFixture game) { _game = game; }

        [Fact]
        public void GuardianPowersAndTheirHudWorkOnlyWhileBlockBossPowersIsOff()
        {
            _game.NewSession(ZNet.SessionType.ListenServer, "Ragnar");
            var player = Player.m_localPlayer;
            player.SetGuardianPower("GP_Bonemass");
            EngineHost.RunFrame();
            Assert.Equal(("", ""), (player.GetGuardianPowerName(), Hud.instance.GetShownGuardianPower()));

            using (Set(ConfigValues.BlockBossPowers, false))
            {
                player.SetGuardianPower("GP_Bonemass");
                EngineHost.RunFrame();
                Assert.Equal("GP_Bonemass", Hud.instance.GetShownGuardianPower());
                Hud.instance.OnGuardianPowerClicked();
                Assert.True(player.HaveStatusEffect("GP_Bonemass"));
                EngineHost.RunFrames(50);
                Assert.Equal(1199f, player.GetGuardianPowerCooldown(), 2);
            }
            EngineHost.RunFrames(50);
            // The same 1199 after fifty more frames outside the scope shows that the countdown
            // stops once powers are blocked again.
            Assert.Equal(1199f, player.GetGuardianPowerCooldown(), 2);
            Assert.False(player.ActivateGuardianPower());
            Assert.False(player.StartGuardianPower());
        }

        [Fact]
        public void ABossStoneGrantsItsPowerOnlyAfterTheCfgTurnsBlockingOff()
        {
            _game.NewSession(ZNet.SessionType.ListenServer, "Ragnar");
            var player = Player.m_localPlayer;
            var stand = new GameObject("BossStone_Eikthyr").AddComponent<ItemStand>();
            stand.m_attachedItem = "TrophyEikthyr";
            stand.m_guardianPower = new StatusEffect { name = "GP_Eikthyr" };

            Assert.True(stand.Interact(player, false, false));
            EngineHost.RunFrames(10);
            Assert.Equal("", player.GetGuardianPowerName());
            Assert.False(stand.IsGuardianPowerActive(player));
            Assert.Equal("", Hud.instance.GetShownGuardianPower());

            string cfg = Path.Combine(_game.ConfigDir, "com.velterix.valheimhouseholds.cfg");
            try
            {
                // Saved as an editor does, emptied first, while the game runs its frames.
                string edited = File.ReadAllText(cfg).Replace("BlockBossPowers = true", "BlockBossPowers = false");
                // The save runs on a worker thread so that WaitUntil can keep the main thread
                // running frames; Wait then rethrows any failure of the save.
                var save = System.Threading.Tasks.Task.Run(() => SaveFile(cfg, edited, emptyFirst: true));
                Assert.True(WaitUntil(() => !ConfigValues.BlockBossPowers.Value));
                save.Wait();
                Assert.True(stand.Interact(player, false, false));
                EngineHost.RunFrames(10);
                Assert.True(stand.IsGuardianPowerActive(player));
                Assert.Equal("GP_Eikthyr", Hud.instance.GetShownGuardianPower());
                Hud.instance.OnGuardianPowerClicked();
                Assert.True(player.HaveStatusEffect("GP_Eikthyr"));
            }
            finally { ConfigValues.BlockBossPowers.Value = true; }
            Assert.False(stand.IsGuardianPowerActive(player));
            Object.Destroy(stand.gameObject);
        }
    }
}
