/*
 * Tests for the faction roster and its network sync. They cover console assignment, removal and
 * listing; how typed names resolve against online players; what a joining peer is sent and in what
 * order; and how a client applies and later drops the server's state. They also cover rejection of
 * malformed packages, admin checks on routed commands, resends when the cfg or roster file
 * changes, and faction glow colours. Sessions come from GameFixture, and peers record the RPCs
 * they receive, so tests inspect Received or ReceivedCalls and replay calls with
 * ZRoutedRpc.Deliver.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static ValheimHouseholds.Tests.GameFixture;

namespace ValheimHouseholds.Tests
{
    [Collection("Game")]
    public class RosterTests
    {
        private readonly GameFixture _game;
        public RosterTests(GameFixture game) { _game = game; }

        /// <summary>
        /// Decodes a roster package: an entry count followed by that many name and faction-id
        /// pairs. For each entry, ToDictionary runs the key selector before the value selector,
        /// which keeps the reads in package order. A duplicate name would make ToDictionary throw.
        /// </summary>
        private static Dictionary<string, int> Roster(object[] args)
        {
            var pkg = Sent(args);
            return Enumerable.Range(0, pkg.ReadInt()).ToDictionary(_ => pkg.ReadString(), _ => pkg.ReadInt());
        }

        /// <summary>
        /// Reads the bypass flag from the latest VH_AdminBypassSync sent to the peer. Last throws
        /// if the peer has received none.
        /// </summary>
        private static bool Bypass(ZNetPeer peer) => (bool)peer.Received("VH_AdminBypassSync").Last()[0];

        [Fact]
        public void AssignRemoveAndListStoreTheRosterAndPushIt()
        {
            _game.NewSession(ZNet.SessionType.ListenServer, "Ragnar");
            var sigrid = ZNet.instance.Connect("Sigrid", "sigrid-host");

            // The lowercase "ragnar" is stored under the online spelling "Ragnar". Faction 2's
            // default name is "Frosthelm (White Team)". Because Ragnar is the host's own player,
            // the local faction id changes too.
            Assert.Equal(new[] { "Assigned Ragnar to Frosthelm (White Team)." }, _game.Run("vh_assignfaction ragnar 2"));
            Assert.Equal(2, ConfigValues.LocalFactionId);
            Assert.Equal(new[] { "Assigned Sigrid to Ironforge (Red Team)." }, _game.Run("vh_assignfaction SIGRID 1"));
            // The assigned player's peer is told its own new faction id directly.
            Assert.Equal(1, sigrid.Received("VH_FactionSync").Last()[0]);
            // Every peer also receives the whole roster. The dictionary comparison ignores entry
            // order.
            Assert.Equal(new Dictionary<string, int> { ["Sigrid"] = 1, ["Ragnar"] = 2 }, Roster(sigrid.Received("VH_FactionsAllSync").Last()));
            // The assignment is written to ValheimHouseholds.json in the config directory.
            Assert.Contains("{ \"name\": \"Sigrid\", \"factionId\": 1 }", File.ReadAllText(Path.Combine(_game.ConfigDir, "ValheimHouseholds.json")));
            // The header shows the entry count, and each line maps a player to its faction's
            // display name.
            Assert.Equal(new[] { "=== Faction Assignments (2) ===", "  Sigrid -> Ironforge (Red Team)", "  Ragnar -> Frosthelm (White Team)" },
                _game.Run("vh_listfactions"));

            Assert.Equal(new[] { "Removed faction assignment for Sigrid." }, _game.Run("vh_removefaction sigrid"));
            // Removing an assignment sends the player faction id 0, which is what unassigned reads
            // as everywhere in these tests.
            Assert.Equal(0, sigrid.Received("VH_FactionSync").Last()[0]);
            // A second removal finds nothing; the message echoes the stored spelling "Sigrid", not
            // the typed one.
            Assert.Equal(new[] { "No assignment found for 'Sigrid'." }, _game.Run("vh_removefaction Sigrid"));
            // Fewer than two arguments prints the usage line, and a faction that is not a number
            // is rejected.
            Assert.Equal(new[] { "Usage: vh_assignfaction <PlayerName> <1|2|3>" }, _game.Run("vh_assignfaction Ragnar"));
            Assert.Equal(new[] { "Faction must be 1, 2, or 3." }, _game.Run("vh_assignfaction Ragnar x"));
        }

        [Fact]
        public void TypedNamesTakeTheOnlinePlayersSpellingUnlessSeveralMatch()
        {
            _game.NewSession(ZNet.SessionType.ListenServer, "Ragnar");
            // With no online player named eRik, the typed spelling is kept as entered. The lookup
            // that follows with "ERIK" still returns 3, so lookups ignore case.
            Assert.Equal(new[] { "Assigned eRik to Stormwind (Blue Team)." }, _game.Run("vh_assignfaction eRik 3"));
            Assert.Equal(3, HouseholdData.GetFactionId("ERIK"));
            ZNet.instance.Connect("Bob", "bob-1");
            // "Bob" and "bob" both match "BOB" without regard to case. The assignment is refused
            // and nothing is stored.
            ZNet.instance.Connect("bob", "bob-2");
            Assert.Equal(new[] { "No online player matches 'BOB'." }, _game.Run("vh_assignfaction BOB 1"));
            Assert.Equal(0, HouseholdData.GetFactionId("bob"));
        }

        /// <summary>A dedicated server holding Ragnar→1, Sigrid→3 and faction 2's grounds, with bypass on: what a joining admin "Ragnar" is sent.</summary>
        private List<(string method, object[] args)> JoinAsAdmin(out ZNetPeer earlier, out int earlierBefore)
        {
            _game.NewSession(ZNet.SessionType.Dedicated);
            HouseholdData.SetFaction("Ragnar", 1);
            HouseholdData.SetFaction("Sigrid", 3);
            HouseholdData.SetGrounds(2, new Vector3(10f, 0f, 20f));
            ZNet.instance.AddAdmin("ragnar-host");
            earlier = ZNet.instance.Connect("Sigrid", "sigrid-host");
            // Counts Sigrid's calls before Ragnar joins, so callers can look only at what his
            // arrival sent her.
            earlierBefore = earlier.ReceivedCalls().Count;
            return ZNet.instance.Connect("Ragnar", "ragnar-host").ReceivedCalls();
        }

        [Fact]
        public void AJoiningPeerIsSentBypassNamesFactionRosterAndGroundsInOrder()
        {
            // The bypass setting is switched on directly and turned off again in finally, because
            // the fixture and config are shared with the other tests.
            ConfigValues.AdminBypassEnabled.Value = true;
            try
            {
                var calls = JoinAsAdmin(out var sigrid, out int before);
                // The joining admin receives exactly these five RPCs in this order: bypass,
                // faction names, own faction, full roster, grounds.
                Assert.Equal(new[] { "VH_AdminBypassSync", "VH_FactionNamesSync", "VH_FactionSync", "VH_FactionsAllSync", "VH_GroundsSync" },
                    calls.Select(c => c.method));
                Assert.True((bool)calls[0].args[0]);
                // Ragnar's own faction is 1 and the roster holds both players. The grounds package
                // starts with the count 1, for faction 2's grounds.
                Assert.Equal(1, calls[2].args[0]);
                Assert.Equal(2, Roster(calls[3].args).Count);
                Assert.Equal(1, ((ZPackage)calls[4].args[0]).ReadInt());
                // Sigrid, who joined earlier, receives the roster again when Ragnar joins. Her
                // bypass stays false because her host is not an admin.
                Assert.Contains(sigrid.ReceivedCalls().Skip(before), c => c.method == "VH_FactionsAllSync");
                Assert.False(Bypass(sigrid));
            }
            finally { ConfigValues.AdminBypassEnabled.Value = false; }
        }

        [Fact]
        public void AClientTakesTheServersStateAndANewConnectionClearsIt()
        {
            List<(string method, object[] args)> calls;
            ConfigValues.AdminBypassEnabled.Value = true;
            // The calls are captured while faction 2 is named "Server Two". The setting is then
            // put back to its default, so the client's later name can only come from the replayed
            // names RPC.
            ConfigValues.Faction2Name.Value = "Server Two";
            try { calls = JoinAsAdmin(out _, out _); }
            finally
            {
                ConfigValues.AdminBypassEnabled.Value = false;
                ConfigValues.Faction2Name.Value = (string)ConfigValues.Faction2Name.DefaultValue;
            }

            _game.NewSession(ZNet.SessionType.Client, "Ragnar");
            long server = ZNet.instance.GetServerPeer().m_uid;
            // Each captured call is replayed into the new client session as though the server had
            // sent it.
            foreach (var call in calls) ZRoutedRpc.instance.Deliver(server, call.method, call.args);
            Assert.Equal(1, ConfigValues.LocalFactionId);
            Assert.True(ConfigValues.LocalCanBypass);
            Assert.Equal(3, FactionMap.GetFactionId("sigrid"));
            Assert.Equal("Server Two", ConfigValues.GetFactionName(2));
            // Standing at faction 2's grounds, a faction 1 player is on foreign grounds owned by
            // faction 2.
            Assert.Equal(2, Utils.GroundsMap.ForeignGroundsAt(new Vector3(10f, 0f, 20f), 1));

            ZRoutedRpc.instance.Deliver(server, "VH_FreezeSync", Package(true, true, "raid"));

            // Building a new ZRoutedRpc stands for a new connection. It clears the faction,
            // bypass, roster and both freeze flags, and restores faction 2's default name.
            new ZRoutedRpc(false);
            Assert.Equal((0, false, 0), (ConfigValues.LocalFactionId, ConfigValues.LocalCanBypass, FactionMap.GetFactionId("sigrid")));
            Assert.Equal((false, false), (ConfigValues.LocalIsFrozen, ConfigValues.WorldIsFrozen));
            Assert.Equal("Frosthelm (White Team)", ConfigValues.GetFactionName(2));
        }

        [Fact]
        public void BadPackagesAreLoggedAndKeepThePreviousState()
        {
            _game.NewSession(ZNet.SessionType.Client, "Ragnar");
            long server = ZNet.instance.GetServerPeer().m_uid;
            // The first roster and names packages are valid and applied. The next roster claims
            // two entries but carries one, and the next names package carries one name instead of
            // three.
            ZRoutedRpc.instance.Deliver(server, "VH_FactionsAllSync", Package(1, "Sigrid", 3));
            ZRoutedRpc.instance.Deliver(server, "VH_FactionNamesSync", Package("One", "Two", "Three"));
            ZRoutedRpc.instance.Deliver(server, "VH_FactionsAllSync", Package(2, "Erik", 1));
            ZRoutedRpc.instance.Deliver(server, "VH_FactionNamesSync", Package("Only"));
            // Both malformed packages are rejected whole: Sigrid keeps faction 3, Erik stays
            // unassigned, and faction 2 is still "Two". The bad roster is logged as an error.
            Assert.Equal((3, 0), (FactionMap.GetFactionId("Sigrid"), FactionMap.GetFactionId("Erik")));
            Assert.Equal("Two", ConfigValues.GetFactionName(2));
            Assert.Contains(_game.LogLines, l => l.StartsWith("[Error") && l.Contains("VH_FactionsAllSync: bad package"));

            _game.NewSession(ZNet.SessionType.Dedicated);
            ZNet.instance.AddAdmin("admin-host");
            var admin = ZNet.instance.Connect("Admin", "admin-host");
            // An admin command with a negative argument count, or with two declared arguments but
            // only one present, gets no reply and changes nothing.
            ZRoutedRpc.instance.Deliver(admin.m_uid, "VH_AdminCmd", Package("assign", -1));
            ZRoutedRpc.instance.Deliver(admin.m_uid, "VH_AdminCmd", Package("assign", 2, "Sigrid"));
            Assert.Empty(admin.Received("VH_AdminCmdReply"));
            Assert.Equal(0, HouseholdData.GetFactionId("Sigrid"));
        }

        [Fact]
        public void ConsoleCommandsRouteToTheServerWhichChecksAdminRights()
        {
            _game.NewSession(ZNet.SessionType.Client, "Ragnar");
            var server = ZNet.instance.GetServerPeer();
            // On a client the command prints nothing locally. It sends VH_AdminCmd carrying the
            // command name and its argument count, here "list" with 0.
            Assert.Empty(_game.Run("vh_listfactions"));
            var request = (ZPackage)Assert.Single(server.Received("VH_AdminCmd"))[0];
            Assert.Equal(("list", 0), (request.ReadString(), request.ReadInt()));
            int shown = GameLoader.Console.Lines.Count;
            // A reply package holds a line count followed by the lines, which the client prints to
            // the console in order.
            ZRoutedRpc.instance.Deliver(server.m_uid, "VH_AdminCmdReply", Package(2, "=== Faction Assignments (1) ===", "  Sigrid -> X"));
            Assert.Equal(new[] { "=== Faction Assignments (1) ===", "  Sigrid -> X" }, GameLoader.Console.Lines.Skip(shown));
            // Chest commands use their own RPC, VH_ChestAdminCmd.
            _game.Run("vh_chest_status");
            Assert.Single(server.Received("VH_ChestAdminCmd"));

            _game.NewSession(ZNet.SessionType.Dedicated);
            ZNet.instance.AddAdmin("admin-host");
            // The peer with an empty host is refused below, even with an empty entry in the admin
            // list.
            ZNet.instance.AddAdmin("");
            var guest = ZNet.instance.Connect("Guest", "guest-host");
            var nameless = ZNet.instance.Connect("Nameless", "");
            var admin = ZNet.instance.Connect("Admin", "admin-host");
            foreach (var peer in new[] { guest, nameless, admin })
                ZRoutedRpc.instance.Deliver(peer.m_uid, "VH_AdminCmd", Package("assign", 2, "Sigrid", "2"));
            Assert.Equal(new[] { "Admin only." }, ReplyLines(guest.Received("VH_AdminCmdReply").Single()));
            Assert.Equal(new[] { "Admin only." }, ReplyLines(nameless.Received("VH_AdminCmdReply").Single()));
            Assert.Equal(new[] { "Assigned Sigrid to Frosthelm (White Team)." }, ReplyLines(admin.Received("VH_AdminCmdReply").Single()));

            ZRoutedRpc.instance.Deliver(guest.m_uid, "VH_ChestAdminCmd", Package("status", 0));
            ZRoutedRpc.instance.Deliver(guest.m_uid, "VH_ChestAdminCmd", Package("reset", 0));
            var chestReplies = guest.Received("VH_ChestAdminCmdReply");
            // A non-admin may read chest status, whose reply starts with the deposits header, but
            // a reset is refused.
            Assert.Equal("=== Household Chest Deposits ===", ReplyLines(chestReplies[0])[0]);
            Assert.Equal(new[] { "Admin only." }, ReplyLines(chestReplies[1]));

            ZNet.EndSession();
            // Once the session has ended, both routed command families report "Not connected."
            // instead of sending.
            Assert.Equal(new[] { "Not connected." }, _game.Run("vh_listfactions"));
            Assert.Equal(new[] { "Not connected." }, _game.Run("vh_chest_status"));
        }

        [Fact]
        public void ChangingAdminBypassInTheCfgResendsEveryPeerItsDecision()
        {
            _game.NewSession(ZNet.SessionType.Dedicated);
            ZNet.instance.AddAdmin("admin-host");
            var admin = ZNet.instance.Connect("Admin", "admin-host");
            var guest = ZNet.instance.Connect("Guest", "guest-host");
            Assert.False(Bypass(admin));
            // The plugin's cfg file is edited on disk to turn bypass on. The test waits until the
            // admin's latest bypass message is true, while the guest keeps false.
            string cfg = Path.Combine(_game.ConfigDir, "com.velterix.valheimhouseholds.cfg");
            try
            {
                Assert.True(WaitUntil(() => Bypass(admin),
                    () => EditFile(cfg, File.ReadAllText(cfg).Replace("AdminBypassEnabled = false", "AdminBypassEnabled = true"))));
                Assert.False(Bypass(guest));
            }
            finally { ConfigValues.AdminBypassEnabled.Value = false; }
            Assert.False(Bypass(admin));
        }

        [Fact]
        public void PlayersGlowInTheirFactionsColourAndFollowTheRoster()
        {
            _game.NewSession(ZNet.SessionType.Client, "Ragnar");
            long server = ZNet.instance.GetServerPeer().m_uid;
            var sigrid = Player.Spawn("Sigrid", new Vector3(5f, 0f, 0f));
            EngineHost.RunFrames(2);
            // Reads the start colour of the first particle system under a player.
            Color Glow(Player p) => p.GetComponentInChildren<ParticleSystem>().main.startColor.color;
            // A player with no faction glows grey at alpha 0.6.
            Assert.Equal(new Color(0.5f, 0.5f, 0.5f, 0.6f), Glow(sigrid));

            // Sigrid is put in faction 1 and the local player in faction 2. After 55 frames,
            // Sigrid glows red and the local player white.
            ZRoutedRpc.instance.Deliver(server, "VH_FactionsAllSync", Package(1, "Sigrid", 1));
            ZRoutedRpc.instance.Deliver(server, "VH_FactionSync", 2);
            EngineHost.RunFrames(55);
            Assert.Equal(new Color(1f, 0f, 0f, 0.6f), Glow(sigrid));
            Assert.Equal(new Color(1f, 1f, 1f, 0.6f), Glow(Player.m_localPlayer));

            // A new roster moving Sigrid to faction 3 turns her glow blue within 55 frames.
            ZRoutedRpc.instance.Deliver(server, "VH_FactionsAllSync", Package(1, "Sigrid", 3));
            EngineHost.RunFrames(55);
            Assert.Equal(new Color(0f, 0f, 1f, 0.6f), Glow(sigrid));

            _game.NewSession(ZNet.SessionType.Dedicated);
            // A dedicated server adds no FactionParticles to spawned players.
            Assert.Null(Player.Spawn("Sigrid", Vector3.zero).GetComponent<FactionParticles>());
        }

        [Fact]
        public void EditingTheRosterFileReachesEveryPeer()
        {
            _game.NewSession(ZNet.SessionType.Dedicated);
            var peer = ZNet.instance.Connect("Sigrid", "sigrid-host");
            string path = Path.Combine(_game.ConfigDir, "ValheimHouseholds.json");
            // A roster file with one assignment to faction 2 and no grounds. The name "Hand" is
            // replaced per pass.
            string json = "{\n  \"pvpState\": 0,\n  \"playerAssignments\": [\n    { \"name\": \"Hand\", \"factionId\": 2 }\n  ],\n  \"grounds\": []\n}\n";
            int joined = peer.Received("VH_FactionsAllSync").Count;
            Assert.True(WaitUntil(() => peer.Received("VH_FactionsAllSync").Count > joined)); // the session's own first save is reloaded and pushed first
            foreach (string name in new[] { "Hand", "Foot" })
            {
                int sent = peer.Received("VH_FactionsAllSync").Count;
                // The "Foot" pass empties the file before writing it.
                SaveFile(path, json.Replace("Hand", name), emptyFirst: name == "Foot");
                Assert.True(WaitUntil(() => peer.Received("VH_FactionsAllSync").Count > sent));
                // Every roster pushed after the save carries only the new entry, including in the
                // emptied-first pass.
                Assert.All(peer.Received("VH_FactionsAllSync").Skip(sent), a => Assert.Equal(new Dictionary<string, int> { [name] = 2 }, Roster(a)));
            }
            // The server's own roster reloads from the file, and the grounds are pushed to the
            // peer as well.
            Assert.Equal(2, HouseholdData.GetFactionId("Foot"));
            Assert.NotEmpty(peer.Received("VH_GroundsSync"));
        }
    }
}
