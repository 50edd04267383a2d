/*
 * Adds three chest console commands and carries them between client and server over a pair of
 * routed RPCs. Register creates the commands, and RegisterRpcHandlers must also run so that the
 * request and reply routes exist. SendToServer runs a command in-process on a server or host.
 * Anywhere else, it remembers the issuing terminal in _pendingTerminal and sends the command name
 * and arguments to the server peer. HandleCmdServer checks the sender's admin status, runs
 * RunCommand and sends the output lines back, and HandleReplyClient prints them in the remembered
 * terminal.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimHouseholds;
using ValheimHouseholds.Utils;

namespace ValheimHouseholds.Chest
{
    /// <summary>
    /// Chest-specific admin and status console commands:
    ///   vh_chest_status
    ///   vh_chest_reset [1|2|3]
    ///   vh_chest_test &lt;faction#&gt; &lt;itemName&gt;
    /// Commands are executed on the server and the reply is printed in the
    /// terminal that issued them.
    /// </summary>
    public static class ChestCommands
    {
        /// <summary>
        /// Both sides register and invoke these exact strings, so renaming one on a single side
        /// breaks the round trip.
        /// </summary>
        private const string RpcCmd = "VH_ChestAdminCmd";
        private const string RpcReply = "VH_ChestAdminCmdReply";

        /// <summary>
        /// Only one terminal is kept: each remote send overwrites it, and nothing clears it after a
        /// reply arrives.
        /// </summary>
        private static Terminal _pendingTerminal;

        /// <summary>
        /// Each lambda forwards only its action word; the user's arguments are read later from args
        /// in SendToServer.
        /// </summary>
        public static void Register()
        {
            new Terminal.ConsoleCommand(
                "vh_chest_status",
                "Show household chest deposit status",
                (Terminal.ConsoleEventArgs args) => SendToServer(args, "status"),
                false, false, false, false, false, false, null, false, false, false
            );

            new Terminal.ConsoleCommand(
                "vh_chest_reset",
                "[Admin] Reset household chest deposits — vh_chest_reset [1|2|3] (omit for all)",
                (Terminal.ConsoleEventArgs args) => SendToServer(args, "reset"),
                false, false, false, false, false, false, null, false, false, false
            );

            new Terminal.ConsoleCommand(
                "vh_chest_test",
                "[Admin] Simulate a deposit without an actual item — vh_chest_test <faction#> <itemName>",
                (Terminal.ConsoleEventArgs args) => SendToServer(args, "test"),
                false, false, false, false, false, false, null, false, false, false
            );
        }

        /// <summary>
        /// Both routes are registered on every peer; HandleCmdServer returns early when it is not
        /// running on the server.
        /// </summary>
        public static void RegisterRpcHandlers(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>(RpcCmd, (sender, pkg) => HandleCmdServer(sender, pkg));
            rpc.Register<ZPackage>(RpcReply, (sender, pkg) => HandleReplyClient(pkg));
        }

        // ======================================================================
        // SendToServer
        // ======================================================================
        private static void SendToServer(Terminal.ConsoleEventArgs args, string cmd)
        {
            // Args[0] is the typed command name, so skipping it leaves only the user's arguments;
            // "vh_chest_reset 2" gives ["2"].
            string[] cmdArgs = args.Args.Skip(1).ToArray();

            if (ZNet.instance == null) { args.Context.AddString("Not connected."); return; }

            // A server or host runs the command locally with isAdmin true, so no admin check is
            // made and no RPC is sent.
            if (ZNet.instance.IsServer())
            {
                foreach (var l in RunCommand(cmd, cmdArgs, true))
                    args.Context.AddString(l);
                return;
            }

            if (ZRoutedRpc.instance == null)
            {
                args.Context.AddString("RPC not ready.");
                return;
            }

            // The server peer id is read from ZRoutedRpc's private m_serverPeerID by reflection.
            // Any failure is swallowed and leaves 0, which falls through to ZNet's server peer
            // uid.
            long serverId = 0L;
            try
            {
                serverId = Traverse.Create(ZRoutedRpc.instance)
                    .Field("m_serverPeerID").GetValue<long>();
            }
            catch { }
            if (serverId == 0L)
            {
                var sp = ZNet.instance.GetServerPeer();
                if (sp != null) serverId = sp.m_uid;
            }
            if (serverId == 0L)
            {
                args.Context.AddString("No server peer.");
                return;
            }

            // The wire format is the command, the argument count, then each argument, and
            // HandleCmdServer reads them in that order.
            var pkg = new ZPackage();
            pkg.Write(cmd);
            pkg.Write(cmdArgs.Length);
            foreach (var ca in cmdArgs) pkg.Write(ca);

            // The terminal is stored before the send, because the reply arrives later in a
            // separate RPC callback.
            _pendingTerminal = args.Context;
            ZRoutedRpc.instance.InvokeRoutedRPC(serverId, RpcCmd, pkg);
        }

        // ======================================================================
        // SERVER: receive request
        // ======================================================================
        private static void HandleCmdServer(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            var peer = ZNet.instance.GetPeer(sender);
            // Admin status comes from the sender's peer, not from the package contents. An unknown
            // peer counts as non-admin.
            bool isAdmin = peer != null && AuthHelper.IsAdmin(peer);

            string cmd;
            string[] cmdArgs;
            // A truncated or malformed package throws while reading; the error is logged and no
            // reply is sent.
            try
            {
                cmd = pkg.ReadString();
                int cnt = pkg.ReadInt();
                cmdArgs = new string[cnt];
                for (int i = 0; i < cnt; i++) cmdArgs[i] = pkg.ReadString();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"VH_ChestAdminCmd: bad package from {sender}: {ex.Message}");
                return;
            }

            Plugin.Log.LogInfo($"VH_ChestAdminCmd: sender={sender} cmd={cmd} args=[{string.Join(",", cmdArgs)}] isAdmin={isAdmin}");

            var lines = RunCommand(cmd, cmdArgs, isAdmin);

            // The reply is a line count followed by the lines. Nulls become empty strings, so the
            // client reads exactly that many strings.
            var reply = new ZPackage();
            reply.Write(lines.Count);
            foreach (var l in lines) reply.Write(l ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcReply, reply);
        }

        private static void HandleReplyClient(ZPackage pkg)
        {
            var lines = new List<string>();
            try
            {
                int cnt = pkg.ReadInt();
                for (int i = 0; i < cnt; i++) lines.Add(pkg.ReadString());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"VH_ChestAdminCmdReply: bad package: {ex.Message}");
                return;
            }

            // A reply that arrives when no terminal is pending goes to the log instead.
            var term = _pendingTerminal;
            if (term == null)
            {
                foreach (var l in lines) Plugin.Log.LogInfo($"[chest reply] {l}");
                return;
            }
            foreach (var l in lines) term.AddString(l);
        }

        // ======================================================================
        // Chest command implementation (server-side)
        // ======================================================================
        private static List<string> RunCommand(string cmd, string[] cmdArgs, bool isAdmin)
        {
            var lines = new List<string>();

            // status is checked before the admin gate, so any player may run it; every other
            // command, known or unknown, needs admin.
            if (cmd == "status")
                return RunStatus();

            if (!isAdmin) { lines.Add("Admin only."); return lines; }

            switch (cmd)
            {
                case "reset":
                    return RunReset(cmdArgs);
                case "test":
                    return RunTest(cmdArgs);
            }

            lines.Add($"Unknown chest command: {cmd}");
            return lines;
        }

        private static List<string> RunStatus()
        {
            // GetStatus returns one string, which is split on newlines with empty lines dropped,
            // giving one terminal entry per line.
            return ChestState.GetStatus().Split('\n').Where(l => !string.IsNullOrEmpty(l)).ToList();
        }

        private static List<string> RunReset(string[] cmdArgs)
        {
            var lines = new List<string>();
            // The faction stays 0, meaning all factions, when no argument is given; an explicit
            // "0" does the same.
            int factionId = 0;
            if (cmdArgs.Length > 0 && !int.TryParse(cmdArgs[0], out factionId))
            {
                lines.Add("Usage: vh_chest_reset [1|2|3]  (omit to reset all factions)");
                return lines;
            }
            ChestState.Reset(factionId);
            lines.Add(factionId == 0 ? "Chest deposits cleared for all factions." : $"Chest deposits cleared for faction {factionId}.");
            return lines;
        }

        private static List<string> RunTest(string[] cmdArgs)
        {
            var lines = new List<string>();
            if (cmdArgs.Length < 2) { lines.Add("Usage: vh_chest_test <faction#> <itemName>"); return lines; }

            if (!int.TryParse(cmdArgs[0], out int factionId) || factionId < 1 || factionId > 3)
            {
                lines.Add("Faction must be 1, 2, or 3.");
                return lines;
            }

            string itemName = cmdArgs[1];
            string factionName = ConfigValues.GetFactionName(factionId);

            // Records one unit and then repeats the deposit side effects with "Admin" as the
            // depositor. It skips HandleChestDeposit's detected-item and stack checks and sends no
            // ack.
            ChestState.RecordDeposit(factionId, itemName, 1);
            Plugin.Log.LogInfo($"[ChestTest] Simulated: faction {factionId} deposited {itemName}");

            DiscordPoster.PostChestDeposit(factionName, itemName, 1, "Admin");

            if (ConfigValues.ChestBroadcastInGame.Value)
            {
                // With template "{faction} gave {count} {itemName}", faction Red and item Wood,
                // this produces "Red gave 1 Wood".
                string message = ConfigValues.ChestBroadcastTemplate.Value
                    .Replace("{faction}", factionName)
                    .Replace("{itemName}", itemName)
                    .Replace("{count}", "1");
                ChestDepositPatches.BroadcastBanner(message, ConfigValues.ChestBroadcastCompletionDuration.Value);
            }

            // Uses the same check as real deposits, so a simulated deposit can trigger a real
            // completion and freeze.
            if (ChestState.IsCompletionReached(factionId, ConfigValues.ChestFreezeMode.Value, ConfigValues.ChestDetectedItems.Value))
                ChestDepositPatches.TriggerCompletion(factionId);

            lines.AddRange(RunStatus());
            return lines;
        }
    }
}
