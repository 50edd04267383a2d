// ValheimHouseholds
// File: Patches.cs
// Project: Valheim-Faction-System

using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimHouseholds.Chest;
using ValheimHouseholds.Utils;

namespace ValheimHouseholds
{
    /// <summary>
    /// Harmony hooks and RPC plumbing for faction sync, the build and use gates, and the freeze.
    /// Most client checks read ConfigValues fields that the server fills through these RPCs.
    /// </summary>
    [HarmonyPatch]
    public static class Patches
    {
        private const string RpcAdminBypassSync = "VH_AdminBypassSync";

        // Portals only.
        private static readonly HashSet<string> BlockedEverywhere = new HashSet<string>
        {
            "portal_wood"
        };

        // Pieces allowed in the Wilds (outside any ward and outside own grounds).
        private static readonly HashSet<string> AllowedOutsideWard = new HashSet<string>
        {
            "raft", "karve", "vikingship", "vikingship_ashlands",
            "fire_pit", "bed", "piece_bed02", "piece_workbench"
        };

        /////////////////////////////////////////////
        /// ---------  RPC REGISTRATION  ---------///
        /////////////////////////////////////////////

        [HarmonyPatch(typeof(ZRoutedRpc), MethodType.Constructor, new Type[] { typeof(bool) })]
        [HarmonyPostfix]
        private static void OnZRoutedRpcCtor(ZRoutedRpc __instance)
        {
            // A new ZRoutedRpc means a fresh session, so handlers have to be registered on this
            // instance every time it is created.
            if (__instance == null) return;

            // Reset local state on ANY new connection (client connects, host re-creates routed RPC).
            // Without this a value cached from a previous session sticks across reconnects.
            ConfigValues.LocalCanBypass = false;
            ConfigValues.LocalFactionId = 0;
            ConfigValues.SyncedFactionNames = null;
            ConfigValues.LocalIsFrozen = false;
            ConfigValues.WorldIsFrozen = false;
            FactionMap.Replace(null);

            // Receives the server's per-peer decision on whether admin bypass is allowed.
            __instance.Register<bool>(RpcAdminBypassSync, delegate (long sender, bool value)
            {
                ConfigValues.LocalCanBypass = value;
                Plugin.Log.LogInfo("Received server bypass-allowed: " + value);
            });

            // Single peer's faction (their own).
            __instance.Register<int>("VH_FactionSync", delegate (long sender, int factionId)
            {
                ConfigValues.LocalFactionId = factionId;
                Plugin.Log.LogInfo("Received server faction: " + factionId);
            });

            // Full roster broadcast used to populate the Factions screen. Payload
            // is a list of (playerName, factionId) pairs.
            __instance.Register<ZPackage>("VH_FactionsAllSync", delegate (long sender, ZPackage pkg)
            {
                try
                {
                    // The payload is a count followed by count pairs of (string name, int
                    // factionId). It must match the order written in BroadcastAllFactionsToAll.
                    int count = pkg.ReadInt();
                    var list = new List<KeyValuePair<string, int>>();
                    for (int i = 0; i < count; i++)
                    {
                        string name = pkg.ReadString();
                        int factionId = pkg.ReadInt();
                        list.Add(new KeyValuePair<string, int>(name, factionId));
                    }
                    // A short or corrupt package throws before this line, so the previous roster
                    // is kept.
                    FactionMap.Replace(list);
                    Plugin.Log.LogInfo("Received factions-all sync: " + count + " entries");
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("VH_FactionsAllSync: bad package: " + ex.Message);
                }
            });

            // Server's effective (1,2,3) display names — used for in-game UI
            // dialogs so all clients (not just the host who edits the .cfg)
            // see the same label for the same faction.
            __instance.Register<ZPackage>("VH_FactionNamesSync", delegate (long sender, ZPackage pkg)
            {
                try
                {
                    // Exactly three names in faction order 1, 2, 3, matching
                    // SendFactionNamesToPeer.
                    string[] names = new string[3];
                    for (int i = 0; i < 3; i++)
                        names[i] = pkg.ReadString();
                    ConfigValues.SyncedFactionNames = names;
                    Plugin.Log.LogInfo("Received faction names from server: "
                                       + names[0] + " / " + names[1] + " / " + names[2]);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("VH_FactionNamesSync: bad package: " + ex.Message);
                }
            });

            // Freeze state sync. Per-player flag carries the subtitle text
            // when YOU are frozen; the world flag is true whenever ANY
            // player is frozen.
            __instance.Register<ZPackage>("VH_FreezeSync", delegate (long sender, ZPackage pkg)
            {
                try
                {
                    // Field order is bool you-frozen, bool world-frozen, then string subtitle. The
                    // sender must write them in that order.
                    bool youAreFrozen = pkg.ReadBool();
                    bool worldIsFrozen = pkg.ReadBool();
                    string subtitle = pkg.ReadString();

                    // The old value is read before it is overwritten so the frozen-to-unfrozen
                    // edge can be detected.
                    bool wasFrozen = ConfigValues.LocalIsFrozen;
                    ConfigValues.LocalIsFrozen = youAreFrozen;
                    ConfigValues.WorldIsFrozen = worldIsFrozen;
                    ConfigValues.LocalBannerSubtitle = subtitle ?? "";

                    // Just-unfrozen edge → 5s damage immunity so a mob you
                    // gave up on during freeze doesn't swing the instant
                    // the overlay drops.
                    if (wasFrozen && !youAreFrozen)
                    {
                        // For example, unfreezing at Time.time 120 blocks hits until 125.
                        // OnCharacterRPCDamage checks this value.
                        ConfigValues.LocalDamageImmunityUntilTime = Time.time + 5f;
                        Plugin.Log.LogInfo("Received unfreeze — damage immunity granted until " + ConfigValues.LocalDamageImmunityUntilTime);
                    }

                    Plugin.Log.LogInfo("VH_FreezeSync: youAreFrozen=" + youAreFrozen
                                       + " worldIsFrozen=" + worldIsFrozen
                                       + " subtitle=" + subtitle);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("VH_FreezeSync: bad package: " + ex.Message);
                }
            });

            FactionCommands.RegisterRpcHandlers(__instance);
            ChestDepositPatches.RegisterRpcHandlers(__instance);
            ChestCommands.RegisterRpcHandlers(__instance);

            // Banner push from server when a faction chest is claimed.
            __instance.Register<ZPackage>("VH_ChestBanner",
                delegate (long sender, ZPackage pkg)
                {
                    try
                    {
                        // The payload is a string message followed by a float duration in seconds.
                        string message = pkg.ReadString();
                        float durationSec = pkg.ReadSingle();
                        ChestBanner.Instance?.ShowBanner(message, durationSec);
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning("VH_ChestBanner: bad package: " + ex.Message);
                    }
                });

            __instance.Register<ZPackage>("VH_GroundsSync",
                delegate (long sender, ZPackage pkg)
                {
                    try
                    {
                        // The payload is a count followed by count records of (int factionId,
                        // float x, float y, float z), matching SendGroundsToPeer.
                        int count = pkg.ReadInt();
                        var list = new List<GroundsEntry>();
                        for (int i = 0; i < count; i++)
                        {
                            int factionId = pkg.ReadInt();
                            float x = pkg.ReadSingle();
                            float y = pkg.ReadSingle();
                            float z = pkg.ReadSingle();
                            list.Add(new GroundsEntry { factionId = factionId, x = x, y = y, z = z });
                        }
                        GroundsMap.Apply(list);
                        Plugin.Log.LogInfo("Received grounds sync: " + count + " entries");
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogError("VH_GroundsSync: bad package: " + ex.Message);
                    }
                });

            Plugin.Log.LogInfo("Registered RPCs " + RpcAdminBypassSync + ", VH_FactionSync, VH_FactionsAllSync, VH_ChestDeposit, VH_ChestDepositAck, VH_ChestBanner, VH_ChestAdminCmd, VH_AdminCmd, VH_AdminCmdReply, VH_GroundsSync (LocalCanBypass=false, LocalFactionId=0)");
        }

        /////////////////////////////////////////////
        /// ---------  SERVER: PEER JOIN  ---------///
        /////////////////////////////////////////////

        [HarmonyPatch(typeof(ZRoutedRpc), "AddPeer")]
        [HarmonyPostfix]
        private static void OnAddPeer(ZRoutedRpc __instance, ZNetPeer peer)
        {
            // Runs on the server only, once for each joining peer.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || peer == null)
                return;
            // The bypass decision goes first so a joining admin is not blocked by the gate before
            // their flag arrives.
            SendBypassDecisionTo(peer);
            // Faction names must arrive FIRST so the receipt of any later
            // RPC (factions-all roster) sees populated names on the client.
            SendFactionNamesToPeer(peer);
            SendFactionToPeer(peer);
            // The whole roster is rebroadcast to everyone, so existing clients also see the
            // newcomer.
            BroadcastAllFactionsToAll();
            // Grounds — so the joining peer gets the persisted grounds state.
            SendGroundsToPeer(peer);
            // Catch late joiners mid-freeze.
            if (ValheimHouseholds.Utils.FreezeManager.IsFrozen)
                ValheimHouseholds.Utils.FreezeManager.SendFreezeToPeer(peer);
        }

        [HarmonyPatch(typeof(Player), "Awake")]
        [HarmonyPostfix]
        private static void OnPlayerAwake(Player __instance)
        {
            // Adds FactionParticles to every Player object on clients and hosts, and skips
            // dedicated servers.
            if (__instance == null) return;
            // Only add on the client/host (not the headless dedicated server).
            try
            {
                if (ZNet.instance != null
                    && ZNet.instance.IsDedicated())
                    return;
            }
            catch { /* ZNet not ready yet */ }

            if (__instance.GetComponent<FactionParticles>() == null)
                __instance.gameObject.AddComponent<FactionParticles>();
        }

        /// <summary>
        /// Bypass needs both the global config flag and the peer's host being on the admin list. An
        /// empty host name always yields false.
        /// </summary>
        private static void SendBypassDecisionTo(ZNetPeer peer)
        {
            try
            {
                bool globalFlag = ConfigValues.AdminBypassEnabled.Value;
                string host = peer.m_socket?.GetHostName() ?? "";
                bool isAdmin = !string.IsNullOrEmpty(host) && ZNet.instance.IsAdmin(host);
                bool allowed = globalFlag && isAdmin;
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcAdminBypassSync, allowed);
                Plugin.Log.LogInfo("Sent bypass-allowed=" + allowed + " to peer " + peer.m_uid
                                   + " (host=" + host + " isAdmin=" + isAdmin
                                   + " bypassEnabled=" + globalFlag + ")");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("SendBypassDecisionTo failed: " + e.Message);
            }
        }

        private static void SendFactionNamesToPeer(ZNetPeer peer)
        {
            try
            {
                var pkg = new ZPackage();
                pkg.Write(ConfigValues.Faction1Name.Value ?? "");
                pkg.Write(ConfigValues.Faction2Name.Value ?? "");
                pkg.Write(ConfigValues.Faction3Name.Value ?? "");
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "VH_FactionNamesSync", pkg);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("SendFactionNamesToPeer failed: " + e.Message);
            }
        }

        /// <summary>
        /// Looks up the faction by peer player name. It is sent as-is, and 0 means unassigned on
        /// the client.
        /// </summary>
        private static void SendFactionToPeer(ZNetPeer peer)
        {
            try
            {
                string playerName = peer.m_playerName;
                int factionId = HouseholdData.GetFactionId(playerName);
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "VH_FactionSync", factionId);
                Plugin.Log.LogInfo("Sent faction=" + factionId + " to peer " + peer.m_uid
                                   + " (player=" + playerName + ")");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("SendFactionToPeer failed: " + e.Message);
            }
        }

        /// <summary>
        /// Reapplies a single player's faction. On the local client, this updates
        /// ConfigValues.LocalFactionId immediately. On the server, it also picks
        /// up the peer if they're online and pushes a VH_FactionSync RPC, then
        /// rebroadcasts the full roster.
        /// </summary>
        public static void PushFactionToPlayer(string playerName)
        {
            // Player names are compared case-insensitively, both for the local player and for peer
            // lookup.
            int factionId = HouseholdData.GetFactionId(playerName);
            // Client-side: if this is the local player, update immediately.
            Player lp = Player.m_localPlayer;
            if (lp != null
                && string.Equals(lp.GetPlayerName(), playerName, StringComparison.OrdinalIgnoreCase))
            {
                ConfigValues.LocalFactionId = factionId;
                Plugin.Log.LogInfo("Updated local faction state: player=" + playerName
                                   + ", faction=" + factionId);
            }
            // Server-side: find the peer and push.
            if (ZNet.instance == null
                || !ZNet.instance.IsServer()
                || ZRoutedRpc.instance == null) return;

            ZNetPeer peer = ZNet.instance.GetPeers().FirstOrDefault(p =>
                p != null && string.Equals(p.m_playerName, playerName, System.StringComparison.OrdinalIgnoreCase));
            if (peer != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "VH_FactionSync", factionId);
                Plugin.Log.LogInfo("Pushed faction=" + factionId + " to player " + playerName
                                   + " (peer " + peer.m_uid + ")");
            }

            // Also broadcast the full roster so any client with the Factions
            // screen open sees the change. Cheap enough; the roster is small.
            BroadcastAllFactionsToAll();
        }

        /// <summary>
        /// Push the current grounds list to every connected peer.
        /// </summary>
        public static void BroadcastGroundsToAll()
        {
            if (ZNet.instance == null
                || !ZNet.instance.IsServer()
                || ZRoutedRpc.instance == null) return;
            int n = 0;
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer == null) continue;
                SendGroundsToPeer(peer);
                n++;
            }
            Plugin.Log.LogInfo("Broadcast grounds (" + HouseholdData.ListGrounds().Count
                               + " entries) to " + n + " peer(s)");
        }

        /// <summary>
        /// Sends the full grounds list each time rather than deltas, so the client can replace its
        /// state wholesale.
        /// </summary>
        private static void SendGroundsToPeer(ZNetPeer peer)
        {
            try
            {
                var entries = HouseholdData.ListGrounds();
                var pkg = new ZPackage();
                pkg.Write(entries.Count);
                foreach (var g in entries)
                {
                    pkg.Write(g.factionId);
                    pkg.Write(g.x);
                    pkg.Write(g.y);
                    pkg.Write(g.z);
                }
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "VH_GroundsSync", pkg);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("SendGroundsToPeer failed: " + e.Message);
            }
        }

        /// <summary>
        /// Used after a config change so connected peers get a bypass decision based on the new
        /// values.
        /// </summary>
        public static void BroadcastAdminBypassToAll()
        {
            if (ZNet.instance == null
                || !ZNet.instance.IsServer()
                || ZRoutedRpc.instance == null) return;
            int peersCount = 0;
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer == null) continue;
                SendBypassDecisionTo(peer);
                peersCount++;
            }
            Plugin.Log.LogInfo("Rebroadcast bypass decision to " + peersCount + " peer(s) after config change");
        }

        /// <summary>
        /// Push every connected peer's current faction, then push the full
        /// roster to every connected peer. Skips peers with empty playerName
        /// (still handshaking).
        /// </summary>
        public static void BroadcastFactionAssignmentsToAll()
        {
            if (ZNet.instance == null
                || !ZNet.instance.IsServer()
                || ZRoutedRpc.instance == null) return;
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer == null) continue;
                if (string.IsNullOrEmpty(peer.m_playerName)) continue;
                SendFactionToPeer(peer);
            }
            BroadcastAllFactionsToAll();
        }

        /// <summary>
        /// Push the full (playerName → faction) roster to every connected peer.
        /// </summary>
        public static void BroadcastAllFactionsToAll()
        {
            if (ZNet.instance == null
                || !ZNet.instance.IsServer()
                || ZRoutedRpc.instance == null) return;

            var assignments = HouseholdData.ListAssignments();
            int peersCount = 0;
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer == null) continue;
                // A fresh package is built for each peer; the same ZPackage instance is not reused
                // across sends.
                var pkg = new ZPackage();
                pkg.Write(assignments.Count);
                foreach (var a in assignments)
                {
                    pkg.Write(a.name ?? "");
                    pkg.Write(a.factionId);
                }
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "VH_FactionsAllSync", pkg);
                peersCount++;
            }
            Plugin.Log.LogInfo("Broadcast factions-all (" + assignments.Count + " entries) to " + peersCount + " peer(s)");
        }

        /////////////////////////////////////////////
        /// ---------  BUILD GATE  ---------///
        /////////////////////////////////////////////

        [HarmonyPatch(typeof(Player), "PlacePiece")]
        [HarmonyPrefix]
        private static bool OnPlacePiece(Player __instance, Piece piece)
        {
            // Returning true lets vanilla placement proceed; returning false cancels it. Checks
            // run in a fixed order: no faction, portals, foreign grounds, then Wilds or ward.
            if (piece == null) return true;
            bool canBypass = HasLocalHostAdminBypass(__instance);
            // Unassigned players (faction 0) cannot build anything unless they have bypass.
            if (ConfigValues.LocalFactionId == 0)
            {
                if (canBypass) return true;
                __instance.Message(MessageHud.MessageType.TopLeft,
                    "You must be assigned to a faction to build. Ask an admin.");
                return false;
            }

            // Prefab names are normalised so they match the lowercase entries in BlockedEverywhere
            // and AllowedOutsideWard.
            string pieceName = piece.name.Replace("(Clone)", "").ToLower();

            // Use the ghost's position — that's where the piece will appear
            // in the world; fall back to the player's position.
            GameObject ghost = Traverse.Create(__instance).Field("m_placementGhost").GetValue<GameObject>();
            Vector3 checkPos = ghost != null
                ? ghost.transform.position
                : __instance.transform.position;

            GameObject ward = WardIsLoveHelper.GetWardAt(checkPos);
            bool insideWard = ward != null;
            Plugin.Log.LogInfo("PlacePiece: '" + pieceName + "'"
                + " insideWard=" + insideWard
                + " pos=" + checkPos
                + " canBypass=" + canBypass
                + " factionId=" + ConfigValues.LocalFactionId);

            // Portals — server-locked OFF everywhere.
            if (BlockedEverywhere.Contains(pieceName))
            {
                if (canBypass) return true;
                __instance.Message(MessageHud.MessageType.TopLeft,
                    "Portals are disabled on this server.");
                return false;
            }

            // GROUNDS RULE — foreign grounds always win, ward or no ward.
            int foreign = GroundsMap.ForeignGroundsAt(checkPos, ConfigValues.LocalFactionId);
            if (foreign != 0)
            {
                if (canBypass) return true;
                __instance.Message(MessageHud.MessageType.TopLeft,
                    "These grounds belong to " + ConfigValues.GetFactionName(foreign) + ".");
                return false;
            }

            // Own grounds skip both the Wilds limits and the ward permission check, because
            // neither branch below applies.
            bool isOwnGrounds = GroundsMap.IsOwnGroundsAt(checkPos, ConfigValues.LocalFactionId);

            // Where-rules:
            //   • Own grounds → any piece.
            //   • Wilds (no ward, no own grounds): blocked unless
            //     AllowBuildingInWilds is on, then limited to AllowedOutsideWard.
            //   • Inside a ward: only players permitted in that ward.
            if (!insideWard && !isOwnGrounds)
            {
                if (!ConfigValues.AllowBuildingInWilds.Value)
                {
                    if (canBypass) return true;
                    __instance.Message(MessageHud.MessageType.TopLeft,
                        "Building in the Wilds is currently disabled.");
                    return false;
                }
                if (!AllowedOutsideWard.Contains(pieceName))
                {
                    if (canBypass) return true;
                    __instance.Message(MessageHud.MessageType.TopLeft,
                        "Permanent industry is restricted to Faction Hubs.");
                    return false;
                }
            }
            else if (insideWard && !isOwnGrounds && !WardIsLoveHelper.IsPermittedInWard(ward, __instance))
            {
                if (canBypass) return true;
                __instance.Message(MessageHud.MessageType.TopLeft,
                    "You are not permitted to build in this ward.");
                return false;
            }

            return true;
        }

        /////////////////////////////////////////////
        /// ---------  ENEMY-WARD: BLOCK USE  ------///
        /////////////////////////////////////////////

        // Returning false skips the original method; __result becomes its
        // return value.
        [HarmonyPatch(typeof(Door), "Interact")]
        [HarmonyPrefix]
        private static bool OnDoorInteract(Door __instance, object[] __args, ref bool __result)
        {
            // Only the local player's interactions are gated. Other players' Interact calls pass
            // through here unchanged.
            if (!BlockUseInForeignGrounds(__instance, __args)) return true;
            __result = false;
            return false; // skip the original (prevents the open animation)
        }

        [HarmonyPatch(typeof(Container), "Interact")]
        [HarmonyPrefix]
        private static bool OnContainerInteract(Container __instance, object[] __args, ref bool __result)
        {
            if (!BlockUseInForeignGrounds(__instance, __args)) return true;
            __result = false;
            return false; // skip the original (chest UI)
        }

        // Shared gate for Door/Container.Interact: true when the local player
        // tries to use something on foreign grounds without admin bypass.
        private static bool BlockUseInForeignGrounds(UnityEngine.Component target, object[] args)
        {
            if (target == null) return false;
            // The first Interact argument is taken to be the interacting character. A missing or
            // non-Player argument means no block.
            if (args == null || args.Length == 0) return false;
            Player player = args[0] as Player;
            if (player == null) return false;
            if (player != Player.m_localPlayer) return false;

            // Uses the target's position rather than the player's, so reaching across a border
            // still counts.
            int foreign = GroundsMap.ForeignGroundsAt(target.transform.position, ConfigValues.LocalFactionId);
            if (foreign == 0) return false;
            if (HasLocalHostAdminBypass(player)) return false;

            player.Message(MessageHud.MessageType.TopLeft,
                "These grounds belong to " + ConfigValues.GetFactionName(foreign) + ".");
            return true;
        }

        // The server-granted bypass, or the local singleplayer/listen-server
        // host when admin bypass is enabled.
        private static bool HasLocalHostAdminBypass(Player player)
        {
            // Once the host check passes, the result is cached in LocalCanBypass. It is cleared
            // only when ZRoutedRpc is re-created or the server sends false.
            if (ConfigValues.LocalCanBypass) return true;
            if (player == null
                || player != Player.m_localPlayer
                || ConfigValues.AdminBypassEnabled == null
                || !ConfigValues.AdminBypassEnabled.Value
                || ZNet.instance == null
                || !ZNet.instance.IsServer()
                || ZNet.instance.IsDedicated())
                return false;
            ConfigValues.LocalCanBypass = true;
            Plugin.Log.LogInfo("Admin building bypass enabled for local singleplayer/listen-server host.");
            return true;
        }

        // === Freeze hook: block ALL movement while local player is frozen ===
        // SetControls passes input from the keyboard/controller to the
        // player. We zero out every input so the player can't move, jump,
        // attack or run while frozen.
        [HarmonyPatch(typeof(Player), "SetControls", new Type[] {
            typeof(Vector3), typeof(bool), typeof(bool), typeof(bool),
            typeof(bool), typeof(bool), typeof(bool), typeof(bool),
            typeof(bool), typeof(bool), typeof(bool), typeof(bool)
        })]
        [HarmonyPrefix]
        private static void OnPlayerSetControls(
            Player __instance,
            ref Vector3 movedir, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold, ref bool jump,
            ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
        {
            // Only rewrites the local player's input. Remote players are driven by their own
            // clients.
            if (__instance == null) return;
            if (__instance != Player.m_localPlayer) return;
            if (!ConfigValues.LocalIsFrozen) return;

            movedir = Vector3.zero;
            attack = false;
            attackHold = false;
            secondaryAttack = false;
            secondaryAttackHold = false;
            block = false;
            blockHold = false;
            jump = false;
            crouch = false;
            run = false;
            autoRun = false;
            dodge = false;
        }

        // === Freeze hook: skip player physics updates while frozen ===
        [HarmonyPatch(typeof(Character), "CustomFixedUpdate", new Type[] { typeof(float) })]
        [HarmonyPrefix]
        private static bool OnCharacterCustomFixedUpdate(Character __instance, float dt)
        {
            // This skips physics for every Player on this client while the local player is frozen,
            // not only the local player.
            if (__instance is Player && ConfigValues.LocalIsFrozen)
                return false;
            return true;
        }

        // Block creature AI: BaseAI.UpdateAI drives creature decision-making.
        // During a world freeze AI is disabled on every client.
        [HarmonyPatch(typeof(BaseAI), "UpdateAI", new Type[] { typeof(float) })]
        [HarmonyPrefix]
        private static bool OnBaseAIUpdateAI(BaseAI __instance, ref bool __result, float dt)
        {
            // __result false tells callers that no AI update happened this tick.
            if (ConfigValues.WorldIsFrozen)
            {
                __result = false;
                return false;
            }
            return true;
        }

        // Ships stop moving during a world freeze.
        [HarmonyPatch(typeof(Ship), "CustomFixedUpdate", new Type[] { typeof(float) })]
        [HarmonyPrefix]
        private static bool OnShipCustomFixedUpdate(Ship __instance, float fixedDeltaTime)
        {
            if (ConfigValues.WorldIsFrozen)
                return false;
            return true;
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        private static bool OnCharacterRPCDamage(Character __instance, long sender, HitData hit)
        {
            // Drop damage on the local player during freeze OR within the
            // 5s post-unfreeze grace window, without affecting non-player
            // characters.
            if (__instance == null) return true;
            // Only the local player is protected; hits on creatures and other players apply
            // normally.
            if (__instance != Player.m_localPlayer)
                return true;
            if (ConfigValues.LocalIsFrozen
                || Time.time < ConfigValues.LocalDamageImmunityUntilTime)
            {
                Plugin.Log.LogInfo("Freeze immunity blocked a hit (frozen="
                    + ConfigValues.LocalIsFrozen
                    + ", graceUntil=" + ConfigValues.LocalDamageImmunityUntilTime
                    + ", now=" + Time.time + ")");
                // Skipping the original discards the hit completely, including any knockback or
                // effects it carried.
                return false;
            }
            return true;
        }
    }
}
