using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using ValheimHouseholds.Chest;
using ValheimHouseholds.Bosses;
using ValheimHouseholds.Utils;
using UnityEngine;
using ValheimHouseholds.Portal;
using ValheimHouseholds.Tents;
using ValheimHouseholds.Wagon;

namespace ValheimHouseholds
{
    /// <summary>
    /// The Jotunn dependency makes Jotunn load first, so the PrefabManager events subscribed in
    /// Awake exist when they are used.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID is also the Harmony id that OnDestroy unpatches by, and BepInEx names this
        /// plugin's config file after it, so changing it orphans the existing settings file.
        /// </summary>
        public const string GUID = "com.velterix.valheimhouseholds";
        public const string NAME = "ValheimHouseholds";
        public const string VERSION = "1.0.17";

        private static Harmony _harmony;
        internal static ManualLogSource Log;
        internal static GameObject PrefabRoot;

        // Config hot-reload support: FileSystemWatcher + main-thread poller
        private System.IO.FileSystemWatcher _configWatcher;
        /// <summary>
        /// Written by the watcher's background thread and read by Update on the main thread;
        /// volatile keeps the main thread from reading a stale value.
        /// </summary>
        private volatile bool           _pendingConfigReload;

        public void Awake()
        {
            // Assigned before anything else because every later step, including the config
            // handlers, logs through it.
            Log = Logger;

            // Prefab staging area — an inactive, persistent parent for cloned prefabs.
            PrefabRoot = new GameObject("ValheimHouseholds_Prefabs");
            // An inactive parent keeps cloned prefabs under it from running their components or
            // showing in the world; DontDestroyOnLoad keeps them across scene loads.
            PrefabRoot.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(PrefabRoot);

            // Admin bypass
            WardIsLoveHelper.InitializeFromPlugin();

            // Player-settable config
            ConfigValues.AdminBypassEnabled     = Config.Bind("General", "AdminBypassEnabled", false,
                "If true, admins can place any piece anywhere regardless of ward restrictions");
            ConfigValues.AllowBuildingInWilds = Config.Bind("General", "AllowBuildingInWilds", true,
    "If false, players cannot build outside any ward or their own faction grounds — useful for expeditions");

            // Faction names are configurable so servers can rebrand the three factions.
            ConfigValues.Faction1Name = Config.Bind("Factions", "Faction1Name", "Ironforge (Red Team)",
                "Display name for faction 1");
            ConfigValues.Faction2Name = Config.Bind("Factions", "Faction2Name", "Frosthelm (White Team)",
                "Display name for faction 2");
            ConfigValues.Faction3Name = Config.Bind("Factions", "Faction3Name", "Stormwind (Blue Team)",
                "Display name for faction 3");

            // Faction equipment config
            FactionEquipmentConfig.Initialize(Info.Metadata);

            // Freeze feature
            ConfigValues.FreezeAdmins          = Config.Bind("Freeze", "FreezeAdmins", false,
                "If true, vh_freeze also freezes admins. Default false so admins remain mobile for Ghostmode camera work.");
            ConfigValues.FreezeBannerText      = Config.Bind("Freeze", "FreezeBannerText", "WORLD FROZEN",
                "Persistent center-screen text shown to all frozen clients.");
            ConfigValues.FreezeBannerColor     = Config.Bind("Freeze", "FreezeBannerColor", "#FF3333",
                "Hex color for the freeze banner.");

            // Discord webhook (optional). Set the URL to enable; leave blank to disable.
            ConfigValues.DiscordWebhookUrl      = Config.Bind("Discord", "WebhookUrl", "",
                "Discord webhook URL to post freeze/unfreeze notifications. Leave blank to disable.");
            ConfigValues.DiscordServerLabel     = Config.Bind("Discord", "ServerLabel", "",
                "Short server name shown in Discord messages, e.g. 'VelteRix S01'. Optional.");
            ConfigValues.DiscordPostFreezeToggle = Config.Bind("Discord", "PostFreezeToggle", true,
                "If true, post a message to the webhook whenever the world is frozen or unfrozen.");

            // --- Chest detection ---
            ConfigValues.ChestDetectedItems = Config.Bind(
                "Chest", "DetectedItems", "",
                "Comma-separated item PREFAB names to watch for in Household Chests. " +
                "Empty = mod inert. Example: ArmorWolfChest, TrophyBonemass");

            ConfigValues.ChestMatchMode = Config.Bind(
                "Chest", "MatchMode", "Exact",
                "Exact (default) or Contains. Exact requires full prefab name match. " +
                "Contains matches any prefab whose name includes the listed keyword.");

            ConfigValues.ChestIgnoreNonFactionPlayers = Config.Bind(
                "Chest", "IgnoreNonFactionPlayers", true,
                "If true (default), deposits by unassigned players are silently ignored. " +
                "Set false to record all players regardless of faction assignment.");

            ConfigValues.ChestWebhookOnDeposit = Config.Bind(
                "Chest", "WebhookOnDeposit", true,
                "If true, post a Discord message for every detected item deposited. " +
                "Reuses [Discord] WebhookUrl. " +
                "Tokens: {faction} {itemName} {count} {player} {serverLabel}");

            ConfigValues.ChestWebhookMessageTemplate = Config.Bind(
                "Chest", "WebhookMessageTemplate",
                "**[ValheimHouseholds]** {faction} deposited **{count}× {itemName}** into a Household Chest.",
                "Discord message template for per-deposit posts. " +
                "Tokens: {faction} {itemName} {count} {player} {serverLabel}");

            ConfigValues.ChestFreezeMode = Config.Bind(
                "Chest", "FreezeMode", "Off",
                "Off | Any | All. " +
                "Off = never freeze. " +
                "Any = freeze when first qualifying deposit arrives (first-to-deposit wins). " +
                "All = freeze when a faction has deposited every item in DetectedItems.");

            ConfigValues.ChestFreezeMessage = Config.Bind(
                "Chest", "FreezeMessage",
                "{faction} has claimed all spoils!",
                "Center-screen freeze banner text when completion triggers a world freeze. " +
                "Token: {faction} = winning faction name. Also used as the Discord freeze post.");

            ConfigValues.ChestFreezeOnlyOnce = Config.Bind(
                "Chest", "FreezeOnlyOnce", true,
                "If true (default), freeze fires at most once per faction. Prevents double-freeze " +
                "on server restart or repeated deposits after /vh_unfreeze.");

            ConfigValues.ChestBroadcastInGame = Config.Bind(
                "Chest", "BroadcastInGame", true,
                "If true, show a center-screen banner to all players on each detected deposit.");

            ConfigValues.ChestBroadcastTemplate = Config.Bind(
                "Chest", "BroadcastTemplate",
                "{faction} deposited {itemName} into the Household Chest.",
                "Center-screen banner text for per-deposit events. " +
                "Tokens: {faction} {itemName} {count} {player}");

            ConfigValues.ChestBroadcastCompletion = Config.Bind(
                "Chest", "BroadcastCompletion", true,
                "If true, show a center-screen banner to all players when a faction completes " +
                "the deposit set. Fires even when FreezeMode = Off.");

            ConfigValues.ChestBroadcastCompletionTemplate = Config.Bind(
                "Chest", "BroadcastCompletionTemplate",
                "{faction} has claimed all spoils!",
                "Center-screen banner text shown to all players on completion. Token: {faction}");

            ConfigValues.ChestBroadcastCompletionDuration = Config.Bind(
                "Chest", "BroadcastCompletionDuration", 10.0f,
                "Seconds the center-screen completion banner is displayed before disappearing.");

            ConfigValues.ChestConsumeOnDeposit = Config.Bind(
                "Chest", "ConsumeOnDeposit", true,
                "If true, the chest consumes (removes) a credited item after deposit is confirmed " +
                "by the server. Prevents rivals from withdrawing and re-depositing to steal credit. " +
                "Set false for display/museum chest presets.");

            // --- Boss power enforcement ---
            ConfigValues.BlockBossPowers = Config.Bind(
                "Bosses", "BlockBossPowers", true,
                "If true, boss (guardian) powers cannot be set, activated, or displayed on " +
                "the HUD, and item stands cannot activate them. Applies to all players, including admins.");

            // Rebroadcast bypass state when admin toggles the setting from an admin client
            ConfigValues.AdminBypassEnabled.SettingChanged += (_, __) =>
            {
                // SettingChanged also fires when Update reloads the file from disk, so editing the
                // file rebroadcasts just as an in-game change does.
                Log.LogInfo($"AdminBypassEnabled changed to {ConfigValues.AdminBypassEnabled.Value} — broadcasting to peers");
                Patches.BroadcastAdminBypassToAll();
            };

            // Rebroadcast freeze state on server when FreezeAdmins toggles, so admins update
            ConfigValues.FreezeAdmins.SettingChanged += (_, __) =>
            {
                // Also raised by a hot-reload, so the new freeze state reaches peers without a
                // restart.
                Log.LogInfo($"FreezeAdmins changed to {ConfigValues.FreezeAdmins.Value} — rebroadcasting freeze state");
                ValheimHouseholds.Utils.FreezeManager.BroadcastFreezeToAll();
            };

            // Set up config watcher FIRST, so reload works even if later init fails partially
            SetupConfigWatcher();

            HouseholdData.Load();
            ValheimHouseholds.Utils.FreezeManager.LoadOnStartup();

            // Chest state
            ValheimHouseholds.Chest.ChestState.Initialize();

            // Harmony — explicit PatchAll per type with diagnostic logging so the log tells us
            // exactly which patch classes the runtime accepted (vs silently skipping).
            _harmony = new Harmony(GUID);
            // Each class is patched in its own try, so one class that fails to apply does not stop
            // the others from patching.
            PatchOrLog(typeof(Patches));
            PatchOrLog(typeof(FactionCommands));
            PatchOrLog(typeof(ValheimHouseholds.Chest.ChestDepositPatches));
            PatchOrLog(typeof(ValheimHouseholds.Bosses.BossPowerPatches));

            // Chest console commands
            try
            {
                // A failure here is logged and swallowed so the rest of Awake, including piece
                // registration, still runs.
                ValheimHouseholds.Chest.ChestCommands.Register();
                Log.LogInfo("Chest console commands registered");
            }
            catch (System.Exception e)
            {
                Log.LogError($"ChestCommands.Register failed: {e}");
            }

            // These run only once vanilla prefabs exist, because the registrations need those
            // prefabs.
            PrefabManager.OnVanillaPrefabsAvailable += FactionShirts.Register;
            PrefabManager.OnVanillaPrefabsAvailable += FactionArmorSets.Register;

            // Register custom pieces after vanilla prefabs load
            PrefabManager.OnVanillaPrefabsAvailable += () =>
            {
                // Each piece has its own try so one failed registration does not skip the pieces
                // after it.
                try   { HouseholdChestPiece.Register(); }
                catch (System.Exception e) { Log.LogError($"HouseholdChestPiece.Register failed: {e}"); }

                try   { HouseholdSortingPortalPiece.Register(); }
                catch (System.Exception e) { Log.LogError($"HouseholdSortingPortalPiece.Register failed: {e}"); }

                try   { HouseholdWagonPiece.Register(); }
                catch (System.Exception e) { Log.LogError($"HouseholdWagonPiece.Register failed: {e}"); }

                try   { HouseholdTentPiece.Register(); }
                catch (System.Exception e) { Log.LogError($"HouseholdTentPiece.Register failed: {e}"); }
            };

            // Freeze banner UI — persistent component on this plugin's GameObject
            gameObject.AddComponent<FreezeBanner>();
            // Chest deposit banner UI — separate component on same GameObject
            gameObject.AddComponent<ChestBanner>();

            Log.LogInfo("ValheimHouseholds 1.0.17 loaded successfully");
        }

        // =====================================================
        // Config file watcher — enables live config reload without server restart.
        // FileSystemWatcher fires on a background thread; we set a volatile flag and
        // do the actual Config.Reload() from the main thread via Update().
        // =====================================================
        private void SetupConfigWatcher()
        {
            try
            {
                string configPath = Config.ConfigFilePath;
                string dir  = System.IO.Path.GetDirectoryName(configPath);
                string file = System.IO.Path.GetFileName(configPath);
                // Watches only this plugin's config file, and only for content and size changes.
                _configWatcher = new System.IO.FileSystemWatcher(dir, file)
                {
                    NotifyFilter       = System.IO.NotifyFilters.LastWrite | System.IO.NotifyFilters.Size,
                    EnableRaisingEvents = true,
                };
                // Runs on a thread-pool thread, so it only sets a flag and never touches Config or
                // Unity objects.
                _configWatcher.Changed += (_, __) =>
                {
                    // Debounce — some editors write the file multiple times in quick succession
                    // Each event restarts the 500 ms wait that Update keeps. With writes at 0 ms
                    // and 300 ms, one reload happens at 800 ms, and it reads the second write.
                    _lastConfigChange = System.DateTime.UtcNow;
                    _pendingConfigReload = true;
                };
                Log.LogInfo($"Watching config file for live reload: {configPath}");
            }
            catch (System.Exception e)
            {
                // Without the watcher only live reload is lost; the plugin keeps loading.
                Log.LogError($"FileSystemWatcher setup failed: {e.Message}");
            }
        }

        /// <summary>
        /// The time of the last change event; Update reloads 500 ms after it.
        /// </summary>
        private System.DateTime _lastConfigChange = System.DateTime.MinValue;

        // Wraps Harmony.PatchAll for one class with logging — so if any patch class fails to
        // apply, we see a clear error instead of a silent dead feature.
        private void PatchOrLog(System.Type t)
        {
            // PatchAll(Type) applies only the patches declared in that one class, so the log line
            // maps to exactly one class.
            try { _harmony.PatchAll(t); Log.LogInfo($"Harmony.PatchAll({t.Name}) succeeded"); }
            catch (System.Exception e) { Log.LogError($"Harmony.PatchAll({t.Name}) failed: {e}"); }
        }

        public void Update()
        {
            // Update runs every frame; the common case must stay a single flag read.
            if (!_pendingConfigReload) return;
            // Waits until the file has had no change event for 500 ms, so a save in several writes
            // is read whole.
            if ((System.DateTime.UtcNow - _lastConfigChange).TotalMilliseconds < 500) return;
            // The flag is cleared before reloading, so a file change that arrives during the
            // reload sets it again and triggers another reload once its wait is over.
            _pendingConfigReload = false;
            try
            {
                // Reload raises SettingChanged for changed entries here, on the main thread, so
                // the handlers registered in Awake run safely.
                Config.Reload();
                Log.LogInfo("[ValheimHouseholds] Config hot-reloaded from disk.");
            }
            catch (System.Exception e)
            {
                Log.LogError($"Config.Reload failed: {e.Message}");
            }
        }

        public void OnDestroy()
        {
            // The watcher is disposed first so no reload can be queued while patches and data are
            // being torn down.
            _configWatcher?.Dispose();
            _harmony?.UnpatchAll(GUID);
            HouseholdData.Save();
            if (PrefabRoot != null) Destroy(PrefabRoot);
        }
    }
}
