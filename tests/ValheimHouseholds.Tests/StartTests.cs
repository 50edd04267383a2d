/*
 * Checks the plugin's startup in the shared game fixture. Both settings files are written with
 * every entry at its default. The Harmony patches owned by the plugin's GUID come from exactly
 * four classes. A fresh ZRoutedRpc holds the plugin's RPC names, the console gains exactly the
 * eleven vh_ commands, and no error has been logged.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using ValheimHouseholds.Bosses;
using ValheimHouseholds.Chest;
using Xunit;

namespace ValheimHouseholds.Tests
{
    [Collection("Game")]
    public class StartTests
    {
        private readonly GameFixture _game;
        public StartTests(GameFixture game) { _game = game; }

        /// <summary>Every "Key = value" line in the file equals the "# Default value:" above it; returns how many.</summary>
        private static int CountEntriesAtDefault(string path)
        {
            string[] lines = File.ReadAllLines(path);
            int count = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                if (!lines[i].StartsWith("# Default value: ")) continue;
                // Takes the text after the first '=' on the following line, trimmed; for example,
                // "Enabled = false" gives "false". The line two above must be the "## "
                // description.
                string value = lines[i + 1].Substring(lines[i + 1].IndexOf('=') + 1).Trim();
                Assert.Equal(lines[i].Substring("# Default value: ".Length), value);
                Assert.StartsWith("## ", lines[i - 2]);
                count++;
            }
            return count;
        }

        [Fact]
        public void LoadedPluginWritesBothSettingsFilesAndItsPatchesAreLive()
        {
            // The main cfg must hold 26 entries and the equipment cfg 23, each still at its
            // default.
            Assert.Equal(26, CountEntriesAtDefault(Path.Combine(_game.ConfigDir, "com.velterix.valheimhouseholds.cfg")));
            Assert.Equal(23, CountEntriesAtDefault(Path.Combine(_game.ConfigDir, "HouseholdHeim.FactionEquipment.cfg")));

            // Gathers the declaring classes of every prefix and postfix registered under the
            // plugin's GUID, without duplicates.
            var patchClasses = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(info => info.Prefixes.Concat(info.Postfixes))
                .Where(p => p.owner == Plugin.GUID).Select(p => p.PatchMethod.DeclaringType).Distinct().ToList();
            Assert.Equal(new[] { typeof(Patches), typeof(FactionCommands), typeof(ChestDepositPatches), typeof(BossPowerPatches) }
                .OrderBy(t => t.Name), patchClasses.OrderBy(t => t.Name));

            // A freshly built ZRoutedRpc must already contain all thirteen names. Other registered
            // names are allowed, since only containment is checked.
            var rpc = new ZRoutedRpc(false);
            foreach (string name in new[] { "VH_AdminBypassSync", "VH_FactionSync", "VH_FactionsAllSync", "VH_FactionNamesSync",
                         "VH_FreezeSync", "VH_ChestBanner", "VH_GroundsSync", "VH_AdminCmd", "VH_AdminCmdReply",
                         "VH_ChestDeposit", "VH_ChestDepositAck", "VH_ChestAdminCmd", "VH_ChestAdminCmdReply" })
                Assert.Contains(name, rpc.RegisteredNames);

            Terminal.InitTerminal();
            // The vh_ commands must be exactly these eleven, compared in sorted order.
            Assert.Equal(new[] { "vh_assignfaction", "vh_chest_reset", "vh_chest_status", "vh_chest_test", "vh_cleargrounds",
                    "vh_freeze", "vh_freezestatus", "vh_listfactions", "vh_removefaction", "vh_setgrounds", "vh_unfreeze" },
                Terminal.commands.Keys.Where(k => k.StartsWith("vh_")).OrderBy(k => k));
            Assert.DoesNotContain(_game.LogLines, l => l.StartsWith("[Error"));
        }
    }
}
