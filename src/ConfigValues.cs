using BepInEx.Configuration;

namespace ValheimHouseholds
{
    public static class ConfigValues
    {
        // Freeze-System
        public static ConfigEntry<bool>   AdminBypassEnabled;
        public static ConfigEntry<bool>   AllowBuildingInWilds;

        // Fraktionsnamen
        public static ConfigEntry<string> Faction1Name;
        public static ConfigEntry<string> Faction2Name;
        public static ConfigEntry<string> Faction3Name;

        // Freeze-Modus
        public static ConfigEntry<bool>   FreezeAdmins;

        // Freeze-Banner-Gestaltung
        public static ConfigEntry<string> FreezeBannerText;
        public static ConfigEntry<string> FreezeBannerColor;

        // Discord Webhook
        public static ConfigEntry<string> DiscordWebhookUrl;
        public static ConfigEntry<string> DiscordServerLabel;   // Header-Prefix in Embed
        public static ConfigEntry<bool>   DiscordPostFreezeToggle;

        // Chest-Item-Triggers
        public static ConfigEntry<string> ChestDetectedItems;          // CSV
        /// <summary>
        /// Only the strings "any" and "all" are listed as meaningful here.
        /// </summary>
        public static ConfigEntry<string> ChestMatchMode;              // "any" | "all"
        public static ConfigEntry<bool>   ChestIgnoreNonFactionPlayers;
        public static ConfigEntry<bool>   ChestWebhookOnDeposit;
        public static ConfigEntry<string> ChestWebhookMessageTemplate;
        /// <summary>
        /// The listed modes are "none", "plot", "territory" and "both".
        /// </summary>
        public static ConfigEntry<string> ChestFreezeMode;              // "none"|"plot"|"territory"|"both"
        public static ConfigEntry<string> ChestFreezeMessage;
        public static ConfigEntry<bool>   ChestFreezeOnlyOnce;
        public static ConfigEntry<bool>   ChestBroadcastInGame;         // popup on ALL clients on trigger
        /// <summary>
        /// The placeholders {player}, {faction} and {items} are the ones listed for this template.
        /// </summary>
        public static ConfigEntry<string> ChestBroadcastTemplate;       // {player},{faction},{items}
        public static ConfigEntry<bool>   ChestBroadcastCompletion;     // second popup on completion for initiator
        public static ConfigEntry<string> ChestBroadcastCompletionTemplate;
        /// <summary>
        /// The value is a duration in seconds.
        /// </summary>
        public static ConfigEntry<float>  ChestBroadcastCompletionDuration; // seconds
        public static ConfigEntry<bool>   ChestConsumeOnDeposit;        // remove ALL matching items of the detected set from chest

        // Boss powers are blocked while the player is frozen.
        public static ConfigEntry<bool> BlockBossPowers;

        // ---------------------------------------------------------
        // LOCAL STATE (set by server broadcast, read by client code)
        // ---------------------------------------------------------

        /// <summary>True if THIS player has admin/freeze-bypass.</summary>
        public static bool LocalCanBypass;

        /// <summary>Faction of THIS player: 0=none, 1/2/3, only meaningful when registered.</summary>
        public static int LocalFactionId;

        /// <summary>True if THIS player is currently frozen.</summary>
        public static bool LocalIsFrozen;

        /// <summary>True if the whole server is currently frozen (PvpState.Frozen).</summary>
        public static bool WorldIsFrozen;

        /// <summary>Subtitle banner text, e.g. "Faction 1". Empty hides the banner.</summary>
        public static string LocalBannerSubtitle;

        /// <summary>Local player immunity deadline (Time.time) for restart grace.</summary>
        public static float LocalDamageImmunityUntilTime;

        /// <summary>
        /// Faction names as the server sees them (Faction1..3Name config), synced to clients
        /// so every client can resolve factionId -> name. null until the first sync arrives.
        /// </summary>
        public static string[] SyncedFactionNames;

        // Helper
        public static string GetFactionName(int factionId)
        {
            // Synced names win only when the server has sent a non-blank entry for this id. Ids
            // 1..3 map to array slots 0..2, so a short array falls through to the local config.
            if (SyncedFactionNames != null && factionId >= 1 && factionId <= SyncedFactionNames.Length)
            {
                string synced = SyncedFactionNames[factionId - 1];
                if (!string.IsNullOrWhiteSpace(synced)) return synced;
            }
            // This is the fallback before the first sync or for a blank synced name. Any id
            // outside 1..3, including 0 for "no faction", yields "Unknown".
            switch (factionId)
            {
                case 1: return Faction1Name.Value;
                case 2: return Faction2Name.Value;
                case 3: return Faction3Name.Value;
                default: return "Unknown";
            }
        }
    }
}
