/*
 * Detects when the local player puts an item into a household chest and has the server record the
 * deposit. Harmony postfixes on Inventory.MoveItemToThis and AddItem call RecordDeposit.
 * RecordDeposit checks that the target is the open container's inventory and that its ZDO carries
 * the vh_household_chest flag, then sends VH_ChestDeposit and queues a PendingConsume. The server
 * handler checks faction, chest, item and count, records the deposit, posts and broadcasts it,
 * acks, and may run completion and freeze. The client's ack handler dequeues the oldest pending
 * entry and, on success when configured, removes the items from the chest again.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using ValheimHouseholds.Utils;

namespace ValheimHouseholds.Chest
{
    [HarmonyPatch]
    public class ChestDepositPatches
    {
        /// <summary>
        /// m_currentContainer is a private InventoryGui field read by reflection.
        /// GetCurrentContainer yields null when there is no GUI, the field lookup failed, or no
        /// container is open.
        /// </summary>
        private static readonly FieldInfo _currentContainerField = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        private static Container GetCurrentContainer()
        {
            if (InventoryGui.instance == null) return null;
            return _currentContainerField?.GetValue(InventoryGui.instance) as Container;
        }
        /// <summary>
        /// This client-side queue is matched to acks purely by order: each sent deposit enqueues
        /// one entry and each ack dequeues one. Acks are therefore assumed to arrive in request
        /// order.
        /// </summary>
        private static readonly Queue<PendingConsume> _pendingConsumes = new Queue<PendingConsume>();
        /// <summary>
        /// This counts nesting depth across the four patched methods. Prefixes increment it and
        /// postfixes decrement it in finally, so when one patched method calls another, only the
        /// outermost call (depth 1) records.
        /// </summary>
        private static int _patchDepth = 0;

        public static void RegisterRpcHandlers(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>("VH_ChestDeposit", (sender, pkg) => HandleChestDeposit(sender, pkg));
            rpc.Register<ZPackage>("VH_ChestDepositAck", (sender, pkg) => HandleChestDepositAck(pkg));
        }

        // ======================================================================
        // Server-side RPC handler
        // ======================================================================

        private static void HandleChestDeposit(long sender, ZPackage pkg)
        {
            // Only the server records deposits; any other peer that receives this route ignores
            // it.
            if (!ZNet.instance.IsServer()) return;

            try
            {
                int protocol = pkg.ReadInt();
                // The version 2 layout is container ZDOID, item name and count, as written by
                // SendDepositRpc. Any other version is rejected with a failed ack.
                if (protocol != 2)
                {
                    Plugin.Log.LogWarning($"VH_ChestDeposit: unsupported protocol version {protocol} (expected 2)");
                    SendDepositAck(sender, false);
                    return;
                }

                ZDOID containerZdoid = pkg.ReadZDOID();
                string itemName = pkg.ReadString();
                int count = pkg.ReadInt();

                var peer = ZNet.instance.GetPeer(sender);
                if (peer == null) { Plugin.Log.LogWarning($"VH_ChestDeposit: peer {sender} not found"); SendDepositAck(sender, false); return; }
                string playerName = peer.m_playerName;

                // Faction 0 means the player is unassigned. Such deposits are rejected only when
                // ChestIgnoreNonFactionPlayers is on; otherwise they are recorded under faction 0.
                int factionId = HouseholdData.GetFactionId(playerName);
                if (factionId == 0 && ConfigValues.ChestIgnoreNonFactionPlayers.Value)
                {
                    Plugin.Log.LogInfo($"[ChestDeposit] Ignoring deposit from unassigned player {playerName}");
                    SendDepositAck(sender, false);
                    return;
                }

                ZDO containerZdo = ZDOMan.instance.GetZDO(containerZdoid);
                // The household flag is checked again here on the server's copy of the ZDO,
                // independently of the client-side check in RecordDeposit.
                if (containerZdo == null || !containerZdo.GetBool("vh_household_chest", false))
                {
                    Plugin.Log.LogWarning($"VH_ChestDeposit: container {containerZdoid} not found or not a household chest");
                    SendDepositAck(sender, false);
                    return;
                }

                if (!IsItemDetected(itemName))
                {
                    Plugin.Log.LogInfo($"[ChestDeposit] Item '{itemName}' not in detected list");
                    SendDepositAck(sender, false);
                    return;
                }

                // One deposit moves one stack, so its count runs from 1 to the item's stack size.
                int maxStack = ZNetScene.instance?.GetPrefab(itemName)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_maxStackSize ?? 1;
                // maxStack falls back to 1 when the prefab or its ItemDrop is missing, so only a
                // count of 1 passes then. For a 50-stack item, counts 1 to 50 pass and 0 or 51
                // fail.
                if (count < 1 || count > maxStack)
                {
                    Plugin.Log.LogWarning($"VH_ChestDeposit: count {count} of '{itemName}' is not one stack");
                    SendDepositAck(sender, false);
                    return;
                }

                string factionName = ConfigValues.GetFactionName(factionId);

                ChestState.RecordDeposit(factionId, itemName, count);
                Plugin.Log.LogInfo($"[ChestDeposit] {factionName} ({factionId}) deposited {count}× {itemName}");
                DiscordPoster.PostChestDeposit(factionName, itemName, count, playerName);

                if (ConfigValues.ChestBroadcastInGame.Value)
                    BroadcastDepositToAll(factionName, itemName, count);

                // The success ack goes out before the completion check runs.
                SendDepositAck(sender, true);

                if (CheckCompletionThreshold(factionId))
                    HandleCompletion(factionId);
            }
            catch (Exception ex)
            {
                // Any exception during reading or processing replies with a failed ack, so the
                // client's pending queue still advances.
                Plugin.Log.LogError($"VH_ChestDeposit handler error: {ex.Message}");
                SendDepositAck(sender, false);
            }
        }

        /// <summary>
        /// The ack carries a single bool and goes only to the peer that sent the deposit.
        /// </summary>
        private static void SendDepositAck(long sender, bool success)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(success);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "VH_ChestDepositAck", pkg);
        }

        // ======================================================================
        // Client-side: receive server acknowledgment, then optionally consume
        // from chest only after the server has recorded the deposit.
        // ======================================================================

        private static void HandleChestDepositAck(ZPackage pkg)
        {
            try
            {
                bool success = pkg.ReadBool();
                // An ack with nothing pending is ignored. Otherwise the oldest entry is removed
                // even on failure or with consuming off, which keeps the queue aligned with later
                // acks.
                if (_pendingConsumes.Count == 0) return;
                var pending = _pendingConsumes.Dequeue();
                if (!success || !ConfigValues.ChestConsumeOnDeposit.Value) return;
                ConsumeFromChest(pending);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"VH_ChestDepositAck handler error: {ex.Message}");
            }
        }

        private static void ConsumeFromChest(PendingConsume pending)
        {
            // Unity's overloaded == also treats a container destroyed since the deposit as null.
            if (pending.container == null) return;

            Inventory inv = pending.container.GetInventory();
            ItemDrop.ItemData found = null;
            // Takes the first stack whose prefab name, with "(Clone)" removed, matches. If the
            // chest holds several stacks of that item, this may not be the stack that was just
            // deposited.
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                string name = item.m_dropPrefab?.name?.Replace("(Clone)", "") ?? "";
                if (name == pending.itemName) { found = item; break; }
            }

            if (found == null)
            {
                Plugin.Log.LogWarning($"[ChestConsume] Could not find '{pending.itemName}' in chest; item may have been moved");
                return;
            }

            inv.RemoveItem(found, pending.count);
            // The coin sound spawns at the chest's position; if the sfx_coins prefab is not found,
            // nothing plays.
            PlayConsumeEffect(pending.container.transform.position);
            Plugin.Log.LogInfo($"[ChestConsume] Consumed {pending.count}× {pending.itemName} from chest");
        }

        private static void PlayConsumeEffect(Vector3 position)
        {
            GameObject pingPrefab = ZNetScene.instance?.GetPrefab("sfx_coins");
            if (pingPrefab != null)
                UnityEngine.Object.Instantiate(pingPrefab, position, Quaternion.identity);
        }

        // ======================================================================
        // Helpers
        // ======================================================================

        private static bool IsItemDetected(string itemName)
        {
            // ChestDetectedItems is a comma-separated list, and an empty or blank list detects
            // nothing.
            string items = ConfigValues.ChestDetectedItems.Value;
            if (string.IsNullOrWhiteSpace(items)) return false;

            string mode = ConfigValues.ChestMatchMode.Value;
            foreach (string entry in items.Split(','))
            {
                string trimmed = entry.Trim();
                if (string.IsNullOrEmpty(trimmed)) continue;

                // Any mode other than "Contains" means an exact, case-sensitive match. Entry
                // "Wood" in Contains mode matches both "FineWood" and "Wood"; in exact mode it
                // matches only "Wood".
                if (mode == "Contains")
                {
                    if (itemName.Contains(trimmed)) return true;
                }
                else
                {
                    if (itemName == trimmed) return true;
                }
            }
            return false;
        }

        private static bool CheckCompletionThreshold(int factionId)
        {
            // Passes the current freeze mode and detected-item list from config to ChestState's
            // completion rule.
            return ChestState.IsCompletionReached(
                factionId,
                ConfigValues.ChestFreezeMode.Value,
                ConfigValues.ChestDetectedItems.Value);
        }

        /// <summary>
        /// Called by ChestCommands.RunTest for simulation path, bypassing the
        /// normal RPC flow.
        /// </summary>
        public static void TriggerCompletion(int factionId)
        {
            HandleCompletion(factionId);
        }

        private static void HandleCompletion(int factionId)
        {
            // With ChestFreezeOnlyOnce on, a faction for which HasCompletedDeposits already
            // returns true is skipped entirely: no mark, broadcast, post or freeze.
            if (ConfigValues.ChestFreezeOnlyOnce.Value && ChestState.HasCompletedDeposits(factionId)) return;
            ChestState.MarkCompletion(factionId);

            string factionName = ConfigValues.GetFactionName(factionId);
            string completionText = ConfigValues.ChestBroadcastCompletionTemplate.Value
                .Replace("{faction}", factionName);

            if (ConfigValues.ChestBroadcastCompletion.Value)
                BroadcastCompletionToAll(completionText);

            DiscordPoster.PostChestCompletion(factionName, completionText);

            // Any freeze mode other than "Off" freezes through FreezeManager, with the faction
            // name filled into the message.
            if (ConfigValues.ChestFreezeMode.Value != "Off")
            {
                string msg = ConfigValues.ChestFreezeMessage.Value.Replace("{faction}", factionName);
                FreezeManager.SetFrozen(true, msg);
            }
        }

        private static void BroadcastDepositToAll(string factionName, string itemName, int count)
        {
            string message = ConfigValues.ChestBroadcastTemplate.Value
                .Replace("{faction}", factionName)
                .Replace("{itemName}", itemName)
                .Replace("{count}", count.ToString());

            // Deposit banners reuse the completion duration setting.
            SendChestBanner(message, ConfigValues.ChestBroadcastCompletionDuration.Value);
        }

        private static void BroadcastCompletionToAll(string completionText)
        {
            SendChestBanner(completionText, ConfigValues.ChestBroadcastCompletionDuration.Value);
        }

        public static void BroadcastBanner(string message, float duration)
        {
            SendChestBanner(message, duration);
        }

        private static void SendChestBanner(string message, float duration)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(message);
            pkg.Write(duration);
            // Target peer 0 addresses every peer, so each client receives the banner.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "VH_ChestBanner", pkg);
        }

        // ======================================================================
        // Patch handlers: record deposits
        // ======================================================================

        // ----- MoveItemToThis(fromInventory, item) -----
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new System.Type[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
        [HarmonyPrefix]
        public static void MoveItemToThis_Prefix() { _patchDepth++; }
        /// <summary>
        /// A true __result means the move succeeded. item.m_stack is read after the call returns.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new System.Type[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
        [HarmonyPostfix]
        public static void MoveItemToThis_Postfix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, bool __result)
        {
            // requirePlayerSource admits only moves whose source is the local player's own
            // inventory.
            try { if (_patchDepth == 1 && __result) RecordDeposit(__instance, fromInventory, item, item.m_stack, requirePlayerSource: true); }
            finally { _patchDepth--; }
        }

        // ----- MoveItemToThis(fromInventory, item, x, y, amount) -----
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new System.Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
        [HarmonyPrefix]
        public static void MoveItemToThisAt_Prefix() { _patchDepth++; }
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new System.Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
        [HarmonyPostfix]
        public static void MoveItemToThisAt_Postfix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, bool __result)
        {
            // This overload records the requested amount instead of the stack size.
            try { if (_patchDepth == 1 && __result) RecordDeposit(__instance, fromInventory, item, amount, requirePlayerSource: true); }
            finally { _patchDepth--; }
        }

        // ----- AddItem(item) -----
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new System.Type[] { typeof(ItemDrop.ItemData) })]
        [HarmonyPrefix]
        public static void AddItem_Prefix() { _patchDepth++; }
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new System.Type[] { typeof(ItemDrop.ItemData) })]
        [HarmonyPostfix]
        public static void AddItem_Postfix(Inventory __instance, ItemDrop.ItemData item, bool __result)
        {
            // AddItem has no source inventory, so null is passed and the player-source check is
            // skipped. The open-container and chest-flag checks still apply.
            try { if (_patchDepth == 1 && __result) RecordDeposit(__instance, null, item, item.m_stack, requirePlayerSource: false); }
            finally { _patchDepth--; }
        }

        // ----- AddItem(item, Vector2i) -----
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new System.Type[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
        [HarmonyPrefix]
        public static void AddItemAt_Prefix() { _patchDepth++; }
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new System.Type[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
        [HarmonyPostfix]
        public static void AddItemAt_Postfix(Inventory __instance, ItemDrop.ItemData item, bool __result)
        {
            try { if (_patchDepth == 1 && __result) RecordDeposit(__instance, null, item, item.m_stack, requirePlayerSource: false); }
            finally { _patchDepth--; }
        }

        // ======================================================================
        // Core recorder
        // ======================================================================

        private static void RecordDeposit(Inventory target, Inventory fromInventory, ItemDrop.ItemData item, int count, bool requirePlayerSource)
        {
            if (item == null || target == null) return;

            // With no local player, such as on a dedicated server, nothing is recorded, so
            // recording happens only on clients.
            var player = Player.m_localPlayer;
            if (player == null) return;

            if (requirePlayerSource && fromInventory != player.GetInventory()) return;

            var container = GetCurrentContainer();
            // The target must be the inventory of the container open in the GUI. Adds to the
            // player's own inventory or to any other inventory do not count.
            if (container?.GetInventory() != target) return;

            var nview = container.GetComponent<ZNetView>();
            var zdo = nview?.GetZDO();
            if (zdo == null || !zdo.GetBool("vh_household_chest", false)) return;

            // The prefab name without "(Clone)" is preferred, because HandleChestDeposit looks
            // prefabs up by it and ConsumeFromChest matches stacks by it. It falls back to the
            // shared name, then to "Unknown".
            string itemName = item.m_dropPrefab?.name?.Replace("(Clone)", "") ?? item.m_shared?.m_name ?? "Unknown";
            // Each sent RPC gets exactly one queued entry, which the next ack to arrive removes.
            SendDepositRpc(zdo.m_uid, itemName, count);
            _pendingConsumes.Enqueue(new PendingConsume { container = container, itemName = itemName, count = count });
        }

        private static void SendDepositRpc(ZDOID containerZdoid, string itemName, int count)
        {
            ZPackage pkg = new ZPackage();
            // The version number must match the check in HandleChestDeposit.
            pkg.Write(2);
            pkg.Write(containerZdoid);
            pkg.Write(itemName);
            pkg.Write(count);
            // This is sent without a target peer id and is handled only where HandleChestDeposit
            // finds itself running on the server.
            ZRoutedRpc.instance.InvokeRoutedRPC("VH_ChestDeposit", pkg);
        }

        /// <summary>
        /// Holds one deposit awaiting its ack. It keeps the Container reference, so a later removal
        /// targets that chest even after the GUI closes.
        /// </summary>
        private struct PendingConsume
        {
            public Container container;
            public string itemName;
            public int count;
        }
    }
}
