/*
 * Keeps the freeze flag, reason and start time in static properties, and spreads each change.
 * SetFrozen acts only on a real change: it saves a JSON file in the BepInEx config folder, sends
 * the state to every peer, raises OnFreezeChanged, posts through DiscordPoster and logs.
 * LoadOnStartup restores only a saved frozen state, without broadcasting, raising the event or
 * posting. SendFreezeToPeer can also be called for a single peer.
 */
using System;
using System.IO;
using BepInEx;
using UnityEngine;
using Jotunn.Managers;

namespace ValheimHouseholds.Utils
{
    public static class FreezeManager
    {
        private const string FreezeStateFileName = "FreezeState.json";

        [Serializable]
        private class FreezeState
        {
            /// <summary>
            /// JsonUtility serialises these field names as they are, so renaming one stops existing
            /// saved files from loading that value.
            /// </summary>
            public bool isFrozen;
            /// <summary>
            /// DateTime ticks of the UTC start time, or 0 when not frozen.
            /// </summary>
            public long frozenSinceUtcTicks;
            public string reason;
        }

        public static bool IsFrozen    { get; private set; }
        public static DateTime? FrozenSince { get; private set; }
        public static string Reason    { get; private set; }

        /// <summary>
        /// Receives the new IsFrozen value and Reason, where Reason is null after an unfreeze.
        /// </summary>
        public static event Action<bool, string> OnFreezeChanged;

        private static string FreezeStatePath =>
            Path.Combine(BepInEx.Paths.ConfigPath, FreezeStateFileName);

        // -----------------------------------------------------------------
        // Toggle — persists, broadcasts and announces the new state
        // -----------------------------------------------------------------
        public static void SetFrozen(bool value, string reason = null)
        {
            // Setting the same value again is a no-op, so freezing while already frozen does not
            // replace the reason.
            if (IsFrozen == value) return;

            IsFrozen    = value;
            // Reason and start time are cleared on unfreeze, so the saved file holds null and 0
            // ticks.
            Reason      = value ? reason : null;
            FrozenSince = value ? DateTime.UtcNow : (DateTime?)null;

            // The file is saved before peers are told, so the state on disk already matches what
            // clients receive.
            SaveState();
            BroadcastFreezeToAll();

            OnFreezeChanged?.Invoke(IsFrozen, Reason);

            DiscordPoster.PostFreezeToggle(IsFrozen, Reason);

            Plugin.Log.LogInfo(
                $"FreezeManager: {(value ? "FROZEN" : "UNFROZEN")} reason={reason ?? "none"}");
        }

        // -----------------------------------------------------------------
        // Startup — restore a saved freeze from disk
        // -----------------------------------------------------------------
        public static void LoadOnStartup()
        {
            try
            {
                if (!File.Exists(FreezeStatePath)) return;
                var json = File.ReadAllText(FreezeStatePath);
                var state = JsonUtility.FromJson<FreezeState>(json);
                // A missing file or one saying unfrozen leaves the properties at their defaults.
                if (state == null || !state.isFrozen) return;

                // Restore freeze state but do NOT post to Discord on startup restore
                IsFrozen = true;
                Reason   = state.reason;
                // The ticks were saved from DateTime.UtcNow, so they are read back as UTC.
                FrozenSince = new DateTime(state.frozenSinceUtcTicks, DateTimeKind.Utc);

                Plugin.Log.LogInfo(
                    $"FreezeManager: Restored freeze state — frozenSince={FrozenSince} reason={Reason ?? "none"}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"FreezeManager.LoadOnStartup failed: {ex.Message}");
            }
        }

        // -----------------------------------------------------------------
        // Server → all clients: send freeze state
        // -----------------------------------------------------------------
        public static void BroadcastFreezeToAll()
        {
            // Runs only on a server with routed RPC ready. On clients this does nothing.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer != null) SendFreezeToPeer(peer);
            }
            Plugin.Log.LogInfo($"Broadcast freeze={IsFrozen} to {ZNet.instance.GetPeers().Count} peer(s)");
        }

        public static void SendFreezeToPeer(ZNetPeer peer)
        {
            if (peer == null || ZRoutedRpc.instance == null) return;
            try
            {
                bool frozen = IsFrozen;
                // Admins are exempted unless FreezeAdmins is on. For example, with the server
                // frozen, FreezeAdmins off and an admin peer, the peer receives false, true.
                bool shouldClientFreeze = IsFrozen && (ConfigValues.FreezeAdmins.Value || !AuthHelper.IsAdmin(peer));
                string reason = IsFrozen ? (Reason ?? "") : "";
                var pkg = new ZPackage();
                // The write order is bool, bool, string, and whatever handles VH_FreezeSync must
                // read in that same order.
                pkg.Write(shouldClientFreeze);
                pkg.Write(frozen);
                pkg.Write(reason);
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "VH_FreezeSync", pkg);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"SendFreezeToPeer failed: {ex.Message}");
            }
        }

        // -----------------------------------------------------------------
        // Disk helpers
        // -----------------------------------------------------------------
        private static void SaveState()
        {
            try
            {
                var state = new FreezeState
                {
                    isFrozen            = IsFrozen,
                    frozenSinceUtcTicks = FrozenSince.HasValue ? FrozenSince.Value.Ticks : 0L,
                    reason              = Reason
                };
                var json = JsonUtility.ToJson(state);
                // The JSON goes to a .tmp file first and is then moved over the real path. The old
                // file is deleted first because File.Move throws if the target exists.
                var tmp  = FreezeStatePath + ".tmp";
                if (File.Exists(FreezeStatePath)) File.Delete(FreezeStatePath);
                File.WriteAllText(tmp, json);
                File.Move(tmp, FreezeStatePath);
            }
            catch (Exception ex)
            {
                // A failed save is only logged. The in-memory state and the broadcast still go
                // ahead.
                Plugin.Log.LogError($"FreezeManager.SaveState failed: {ex.Message}");
            }
        }
    }
}
