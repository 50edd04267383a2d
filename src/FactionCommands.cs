/*
 * Registers eight vh_ console commands when a terminal initialises, and routes each one through
 * SendToServer. SendToServer collects the arguments after the command word and, for setgrounds,
 * appends the local player's position. On the server process the command runs directly with admin
 * rights. Anywhere else it is packed into a ZPackage and sent to the server peer over the
 * VH_AdminCmd routed RPC. The server reads the package, checks the sender's admin status, runs
 * RunCommand and returns the output lines over VH_AdminCmdReply, which the client writes to the
 * terminal that sent the latest request. RunCommand dispatches to one handler per command, and
 * each handler updates HouseholdData, FreezeManager or GroundsMap and returns its own output
 * lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimHouseholds.Utils;

namespace ValheimHouseholds
{
    /// <summary>
    /// Admin console commands for managing faction assignments, freeze state, and grounds.
    /// A listen-server host runs them in-process; remote clients route them to the server,
    /// which checks admin rights before acting and replies with the output lines.
    /// </summary>
    [HarmonyPatch]
    public static class FactionCommands
    {
        /// <summary>
        /// Both RPC names must match on server and client, since RegisterRpcHandlers registers both
        /// names on every process that calls it.
        /// </summary>
        private const string RpcCmd = "VH_AdminCmd";
        private const string RpcReply = "VH_AdminCmdReply";

        /// <summary>
        /// Set on the first InitTerminal postfix so that later postfix runs return early and do not
        /// create the same commands again.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// This is a single slot holding the terminal that issued the most recent remote command.
        /// If two requests are outstanding, both replies are written to the later terminal.
        /// </summary>
        private static Terminal _pendingTerminal;

        /// <summary>
        /// Runs as a Harmony postfix after Terminal.InitTerminal, so the commands are created once
        /// the game's own terminal setup has finished.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        [HarmonyPostfix]
        private static void RegisterCommands()
        {
            if (_registered) return;
            _registered = true;

            // Every command only calls SendToServer with an internal key such as "assign".
            // RunCommand switches on that key, not on the console name.
            new Terminal.ConsoleCommand(
                "vh_assignfaction",
                "<PlayerName> <1|2|3> — Assign a player to a faction.",
                args => SendToServer(args, "assign"),
                true, false, false, false, false, false, null, false, false, false);

            new Terminal.ConsoleCommand(
                "vh_removefaction",
                "<PlayerName> — Remove a player's faction assignment.",
                args => SendToServer(args, "remove"),
                true, false, false, false, false, false, null, false, false, false);

            new Terminal.ConsoleCommand(
                "vh_listfactions",
                "List all faction assignments.",
                args => SendToServer(args, "list"),
                true, false, false, false, false, false, null, false, false, false);

            new Terminal.ConsoleCommand(
                "vh_freeze",
                "[reason...] — Freeze the world (admin only).",
                args => SendToServer(args, "freeze"),
                true, false, false, false, false, false, null, false, false, false);

            new Terminal.ConsoleCommand(
                "vh_unfreeze",
                "Unfreeze the world (admin only).",
                args => SendToServer(args, "unfreeze"),
                true, false, false, false, false, false, null, false, false, false);

            new Terminal.ConsoleCommand(
                "vh_freezestatus",
                "Show current freeze state.",
                args => SendToServer(args, "freezestatus"),
                true, false, false, false, false, false, null, false, false, false);

            new Terminal.ConsoleCommand(
                "vh_setgrounds",
                "<red|white|blue> — Set that faction's 100 m grounds at your position (admin only).",
                args => SendToServer(args, "setgrounds"),
                true, false, false, false, false, false, null, false, false, false);

            new Terminal.ConsoleCommand(
                "vh_cleargrounds",
                "<red|white|blue> — Remove that faction's grounds (admin only).",
                args => SendToServer(args, "cleargrounds"),
                true, false, false, false, false, false, null, false, false, false);

            Plugin.Log.LogInfo("Registered console commands: vh_assignfaction, vh_removefaction, vh_listfactions, vh_freeze, vh_unfreeze, vh_freezestatus, vh_setgrounds, vh_cleargrounds");
        }

        /// <summary>
        /// Must be called with the routed RPC instance on both server and clients: the server side
        /// answers VH_AdminCmd and the client side consumes VH_AdminCmdReply.
        /// </summary>
        public static void RegisterRpcHandlers(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>(RpcCmd, (sender, pkg) => HandleCmdServer(sender, pkg));
            rpc.Register<ZPackage>(RpcReply, (sender, pkg) => HandleReplyClient(pkg));
        }

        private static void SendToServer(Terminal.ConsoleEventArgs args, string cmd)
        {
            // Args[0] is the command word itself, so skipping it leaves only the user's arguments.
            // For example, "vh_assignfaction Bjorn 2" yields ["Bjorn", "2"].
            var cmdArgs = args.Args.Skip(1).ToArray();

            if (ZNet.instance == null)
            {
                args.Context.AddString("Not connected.");
                return;
            }

            // vh_setgrounds needs the player's world position as the circle centre:
            // append x/y/z as (invariant) arguments before routing to the server.
            if (cmd == "setgrounds")
            {
                var local = Player.m_localPlayer;
                if (local == null)
                {
                    args.Context.AddString("Stand in the world to set grounds (your position is the centre).");
                    return;
                }
                var p = local.transform.position;
                // Invariant culture always formats with a '.' decimal separator, which matches the
                // invariant parse in RunSetGrounds. For example, position (12.5, 30, -4.25)
                // appends "12.5", "30", "-4.25" after the faction word.
                cmdArgs = cmdArgs.Concat(new[]
                {
                    p.x.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    p.y.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    p.z.ToString(System.Globalization.CultureInfo.InvariantCulture)
                }).ToArray();
            }

            // Listen-server host invoking the command — execute in-process.
            if (ZNet.instance.IsServer())
            {
                // The host path passes isAdmin true without any AuthHelper check, and prints the
                // lines straight into the calling terminal.
                var hostResult = RunCommand(cmd, cmdArgs, isAdmin: true);
                foreach (var line in hostResult) args.Context.AddString(line);
                return;
            }

            // Remote admin — RPC the server.
            if (ZRoutedRpc.instance == null) { args.Context.AddString("RPC not ready."); return; }

            // The server peer id is first read from ZRoutedRpc's private m_serverPeerID field
            // through Traverse. If that throws or yields 0, the uid of ZNet's server peer is used
            // instead, and a remaining 0 aborts with a message.
            long serverPeerId = 0L;
            try
            {
                serverPeerId = Traverse.Create(ZRoutedRpc.instance).Field("m_serverPeerID").GetValue<long>();
            }
            catch { /* private field disappeared */ }
            if (serverPeerId == 0 && ZNet.instance.GetServerPeer() is ZNetPeer sp) serverPeerId = sp.m_uid;
            if (serverPeerId == 0) { args.Context.AddString("No server peer."); return; }

            // Package layout is the command string, then the argument count, then each argument in
            // order. HandleCmdServer reads the fields back in exactly this sequence.
            var pkg = new ZPackage();
            pkg.Write(cmd);
            pkg.Write(cmdArgs.Length);
            foreach (var a in cmdArgs) pkg.Write(a);

            // Stored before the invoke so that HandleReplyClient can find the terminal when the
            // reply arrives.
            _pendingTerminal = args.Context;
            ZRoutedRpc.instance.InvokeRoutedRPC(serverPeerId, RpcCmd, pkg);
        }

        private static void HandleCmdServer(long sender, ZPackage pkg)
        {
            // Clients also register this handler, so any process that is not the server ignores
            // the call.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            var senderPeer = ZNet.instance.GetPeer(sender);
            // Admin rights are decided from the server's own peer record. An unknown sender counts
            // as non-admin, and RunCommand then answers only "Admin only.".
            bool isAdmin = senderPeer != null && AuthHelper.IsAdmin(senderPeer);

            string cmd;
            string[] cmdArgs;
            // A malformed package is logged and dropped without a reply, so the client terminal
            // shows nothing for that request.
            try
            {
                cmd = pkg.ReadString();
                int n = pkg.ReadInt();
                cmdArgs = new string[n];
                for (int i = 0; i < n; i++) cmdArgs[i] = pkg.ReadString();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"VH_AdminCmd: bad package from {sender}: {ex.Message}");
                return;
            }

            Plugin.Log.LogInfo($"VH_AdminCmd: sender={sender} cmd={cmd} args=[{string.Join(",", cmdArgs)}] isAdmin={isAdmin}");
            var lines = RunCommand(cmd, cmdArgs, isAdmin);

            // Reply layout is the line count, then each line. Null lines are written as empty
            // strings so the number of strings written always equals the count.
            var response = new ZPackage();
            response.Write(lines.Count);
            foreach (var l in lines) response.Write(l ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcReply, response);
        }

        private static void HandleReplyClient(ZPackage pkg)
        {
            // All lines are read before any of them is shown, so a truncated reply prints nothing
            // at all rather than a partial list.
            var lines = new List<string>();
            try
            {
                int n = pkg.ReadInt();
                for (int i = 0; i < n; i++) lines.Add(pkg.ReadString());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"VH_AdminCmdReply: bad package: {ex.Message}");
                return;
            }

            // With no terminal recorded, the reply lines go to the plugin log prefixed with
            // "[reply]".
            var term = _pendingTerminal;
            if (term == null)
            {
                foreach (var l in lines) Plugin.Log.LogInfo($"[reply] {l}");
                return;
            }

            foreach (var l in lines) term.AddString(l);
        }

        private static List<string> RunCommand(string cmd, string[] cmdArgs, bool isAdmin)
        {
            var output = new List<string>();

            // The admin gate comes before dispatch, so a non-admin gets "Admin only." even for
            // read-only commands like list or freezestatus, and even for unknown keys.
            if (!isAdmin)
            {
                output.Add("Admin only.");
                return output;
            }

            switch (cmd)
            {
                case "assign": return RunAssign(cmdArgs);
                case "remove": return RunRemove(cmdArgs);
                case "list": return RunList();
                case "freeze": return RunFreeze(cmdArgs);
                case "unfreeze": return RunUnfreeze();
                case "freezestatus": return RunFreezeStatus();
                case "setgrounds": return RunSetGrounds(cmdArgs);
                case "cleargrounds": return RunClearGrounds(cmdArgs);
                default:
                    output.Add($"Unknown command: {cmd}");
                    return output;
            }
        }

        private static List<string> RunAssign(string[] cmdArgs)
        {
            var output = new List<string>();
            if (cmdArgs.Length < 2) { output.Add("Usage: vh_assignfaction <PlayerName> <1|2|3>"); return output; }

            string playerName = cmdArgs[0];
            // Only the integers 1, 2 and 3 pass. For example, "0", "4" or "two" all produce the
            // faction-range message.
            if (!int.TryParse(cmdArgs[1], out int factionId) || factionId < 1 || factionId > 3)
            {
                output.Add("Faction must be 1, 2, or 3.");
                return output;
            }

            // A null result means two or more online players share the name case-insensitively. A
            // name with no online match comes back unchanged and still proceeds.
            var canonicalName = ResolveCanonicalName(playerName);
            if (canonicalName == null) { output.Add($"No online player matches '{playerName}'."); return output; }

            // SetFaction reports the name the assignment was stored under, and that name is used
            // for the push, the broadcast message and the log.
            var (success, matchedName) = HouseholdData.SetFaction(canonicalName, factionId);
            if (!success) { output.Add("Failed to assign faction."); return output; }

            // The affected player is pushed their own faction first, then every player receives
            // the full assignment table.
            Patches.PushFactionToPlayer(matchedName);
            Patches.BroadcastAllFactionsToAll();

            output.Add($"Assigned {matchedName} to {ConfigValues.GetFactionName(factionId)}.");
            Plugin.Log.LogInfo($"vh_assignfaction: {matchedName} -> {ConfigValues.GetFactionName(factionId)}");
            return output;
        }

        private static List<string> RunRemove(string[] cmdArgs)
        {
            var output = new List<string>();
            if (cmdArgs.Length < 1) { output.Add("Usage: vh_removefaction <PlayerName>"); return output; }

            string playerName = cmdArgs[0];
            var canonicalName = ResolveCanonicalName(playerName);
            if (canonicalName == null) { output.Add($"No online player matches '{playerName}'."); return output; }

            // RemoveFaction returning false means nothing was stored under that name, so no push
            // or broadcast happens.
            if (!HouseholdData.RemoveFaction(canonicalName))
            {
                output.Add($"No assignment found for '{playerName}'.");
                return output;
            }

            // Pushed even though the assignment is gone, so the player's client receives its
            // cleared state alongside the broadcast.
            Patches.PushFactionToPlayer(canonicalName);
            Patches.BroadcastAllFactionsToAll();

            output.Add($"Removed faction assignment for {canonicalName}.");
            Plugin.Log.LogInfo($"vh_removefaction: {canonicalName}");
            return output;
        }

        private static List<string> RunList()
        {
            var output = new List<string>();
            var all = HouseholdData.ListAssignments();
            if (all.Count == 0) { output.Add("No faction assignments."); return output; }

            output.Add($"=== Faction Assignments ({all.Count}) ===");
            foreach (var a in all)
                output.Add($"  {a.name} -> {ConfigValues.GetFactionName(a.factionId)}");
            return output;
        }

        private static List<string> RunFreeze(string[] cmdArgs)
        {
            var output = new List<string>();
            // All arguments are joined with single spaces. For example, ["raid", "tonight"]
            // becomes "raid tonight", while no arguments give a null reason and no suffix.
            string reason = cmdArgs.Length > 0 ? string.Join(" ", cmdArgs) : null;
            FreezeManager.SetFrozen(true, reason);
            string suffix = string.IsNullOrEmpty(reason) ? "" : $" — {reason}";
            output.Add("World frozen." + suffix);
            Plugin.Log.LogInfo($"vh_freeze:{suffix}");
            return output;
        }

        private static List<string> RunUnfreeze()
        {
            var output = new List<string>();
            // Unfreezing always passes a null reason, so a later freeze status shows no old reason
            // text.
            FreezeManager.SetFrozen(false, null);
            output.Add("World unfrozen.");
            Plugin.Log.LogInfo("vh_unfreeze");
            return output;
        }

        private static List<string> RunFreezeStatus()
        {
            var output = new List<string>();
            if (FreezeManager.IsFrozen)
            {
                string reason = FreezeManager.Reason;
                string suffix = string.IsNullOrEmpty(reason) ? "" : $" — {reason}";
                // FrozenSince is nullable. When it is set, elapsed time is truncated to whole
                // seconds, so 95.8 s prints "Frozen for 95s.".
                if (FreezeManager.FrozenSince is DateTime since)
                {
                    var elapsed = DateTime.UtcNow - since;
                    output.Add($"Frozen for {(int)elapsed.TotalSeconds}s.{suffix}");
                }
                else
                {
                    output.Add("Frozen." + suffix);
                }
            }
            else
            {
                output.Add("Not frozen.");
            }
            return output;
        }

        private static List<string> RunSetGrounds(string[] cmdArgs)
        {
            var output = new List<string>();
            // Args arrive via InvariantCulture strings: <faction> <x> <y> <z>.
            if (cmdArgs.Length < 4
                || !GroundsMap.TryParseFaction(cmdArgs[0], out int factionId)
                || !float.TryParse(cmdArgs[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(cmdArgs[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                || !float.TryParse(cmdArgs[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
            {
                output.Add("Usage: vh_setgrounds <red|white|blue> (run in-game; your position is the centre)");
                return output;
            }

            // The grounds are stored first, then broadcast to all players, then applied to this
            // process's own map using the full grounds list.
            HouseholdData.SetGrounds(factionId, new Vector3(x, y, z));
            Patches.BroadcastGroundsToAll();
            GroundsMap.Apply(HouseholdData.ListGrounds());
            // Only x and z appear in the message, rounded to whole units; y is kept in storage but
            // not shown.
            output.Add($"{ConfigValues.GetFactionName(factionId)} grounds set at ({x:0}, {z:0}), radius 50 m.");
            Plugin.Log.LogInfo($"vh_setgrounds: faction={factionId} center=({x},{y},{z})");
            return output;
        }

        private static List<string> RunClearGrounds(string[] cmdArgs)
        {
            var output = new List<string>();
            if (cmdArgs.Length < 1 || !GroundsMap.TryParseFaction(cmdArgs[0], out int factionId))
            {
                output.Add("Usage: vh_cleargrounds <red|white|blue>");
                return output;
            }
            // ClearGrounds returning false means that faction had no grounds, so nothing is
            // broadcast or re-applied.
            if (!HouseholdData.ClearGrounds(factionId))
            {
                output.Add($"{ConfigValues.GetFactionName(factionId)} has no grounds set.");
                return output;
            }
            Patches.BroadcastGroundsToAll();
            GroundsMap.Apply(HouseholdData.ListGrounds());
            output.Add($"Cleared {ConfigValues.GetFactionName(factionId)} grounds.");
            Plugin.Log.LogInfo($"vh_cleargrounds: faction={factionId}");
            return output;
        }

        /// <summary>
        /// Resolves a typed name to canonical casing when an online player matches case-insensitively.
        /// Returns null on duplicate names. Falls back to the raw string when no online player matches.
        /// </summary>
        private static string ResolveCanonicalName(string rawName)
        {
            // Players with empty names are skipped. For example, typing "bjorn" while "Bjorn" is
            // online resolves to "Bjorn", whereas an offline name passes through with the casing
            // as typed.
            var matches = ZNet.instance.GetPlayerList()
                .Where(p => !string.IsNullOrEmpty(p.m_name) &&
                            string.Equals(p.m_name, rawName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (matches.Count > 1) return null;
            if (matches.Count == 1) return matches[0].m_name;
            return rawName;
        }

    }
}
