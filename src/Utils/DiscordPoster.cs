/*
 * Builds Discord webhook messages for chest deposits, chest completions and freeze toggles, each
 * gated by its own config switch and by a non-blank webhook URL. Every message then goes through
 * FireAndForget, which wraps it in a one-field JSON body with JsonEscape and posts it on a
 * thread-pool task through one shared HttpClient. Callers return at once, and failures only
 * produce log warnings. Player-supplied names and reasons pass through SafeText before they are
 * placed into the text.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using ValheimHouseholds;

namespace ValheimHouseholds.Utils
{
    /// <summary>
    /// Fire-and-forget Discord webhook posting for encounter chest events
    /// (a deposit, a completion) and freeze on/off.
    /// </summary>
    internal static class DiscordPoster
    {
        /// <summary>
        /// One client is shared by every post, and its 10-second timeout limits how long a
        /// background post can hang before it throws and is logged.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        public static void PostChestDeposit(string factionName, string itemName, int count, string playerName)
        {
            if (!ConfigValues.ChestWebhookOnDeposit.Value)
                return;

            string url = ConfigValues.DiscordWebhookUrl.Value;
            if (string.IsNullOrWhiteSpace(url))
                return;

            // Placeholders are replaced one after another by plain string replace. For example,
            // the template "{player} gave {count} {itemName} to {faction}" with player Bo, count
            // 3, item Wood and faction Elk becomes "Bo gave 3 Wood to Elk".
            string content = ConfigValues.ChestWebhookMessageTemplate.Value
                .Replace("{faction}", SafeText(factionName))
                .Replace("{itemName}", SafeText(itemName))
                .Replace("{count}", count.ToString())
                .Replace("{player}", SafeText(playerName))
                .Replace("{serverLabel}", SafeText(ConfigValues.DiscordServerLabel.Value ?? ""));

            FireAndForget(url, content);
        }

        public static void PostChestCompletion(string factionName, string completionText)
        {
            if (!ConfigValues.ChestBroadcastCompletion.Value)
                return;

            string url = ConfigValues.DiscordWebhookUrl.Value;
            if (string.IsNullOrWhiteSpace(url))
                return;

            // The sanitized completion text is wrapped in bold markers behind a fixed prefix.
            string content = $"**[ValheimHouseholds] {SafeText(completionText)}**";
            FireAndForget(url, content);
        }

        /// <summary>
        /// Announces a server-wide freeze on/off toggle.
        /// </summary>
        public static void PostFreezeToggle(bool frozen, string reason)
        {
            if (!ConfigValues.DiscordPostFreezeToggle.Value)
                return;

            string url = ConfigValues.DiscordWebhookUrl.Value;
            if (string.IsNullOrWhiteSpace(url))
                return;

            string serverLabel = ConfigValues.DiscordServerLabel.Value ?? "";
            var sb = new StringBuilder();
            // A frozen message has a header line with an optional label in backticks, then a
            // newline and either the sanitized reason or a fixed fallback. An unfrozen message is
            // the header alone.
            if (frozen)
            {
                sb.Append("**[ValheimHouseholds] World FROZEN**");
                if (!string.IsNullOrEmpty(serverLabel))
                    sb.Append(" `").Append(serverLabel).Append("`");
                sb.Append('\n');
                if (!string.IsNullOrEmpty(reason))
                    sb.Append("Reason: ").Append(SafeText(reason));
                else
                    sb.Append("No reason given.");
            }
            else
            {
                sb.Append("**[ValheimHouseholds] World unfrozen**");
                if (!string.IsNullOrEmpty(serverLabel))
                    sb.Append(" `").Append(serverLabel).Append("`");
            }

            FireAndForget(url, sb.ToString());
        }

        private static void FireAndForget(string url, string content)
        {
            // The JSON is assembled by hand, so JsonEscape must cover every character that could
            // end or break the string literal holding the content field.
            string json = "{\"content\":\"" + JsonEscape(content) + "\"}";
            // The task is discarded on purpose. Everything inside is caught and logged, so the
            // caller never waits and no exception escapes the task.
            _ = Task.Run(async () =>
            {
                try
                {
                    using (var body = new StringContent(json, Encoding.UTF8, "application/json"))
                    using (HttpResponseMessage resp = await _client.PostAsync(url, body).ConfigureAwait(false))
                    {
                        if (!resp.IsSuccessStatusCode)
                        {
                            // A non-success status is only logged, and the post is not retried.
                            Plugin.Log.LogWarning($"DiscordPoster: webhook returned {(int)resp.StatusCode} {resp.ReasonPhrase}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This catches timeouts, network errors and malformed URLs alike, and logs
                    // only the exception type and message.
                    Plugin.Log.LogWarning($"DiscordPoster: post failed: {ex.GetType().Name}: {ex.Message}");
                }
            });
        }

        private static string JsonEscape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length + 16);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 32) sb.Append($"\\u{(int)c:X4}");
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Neutralize Discord markdown/mention injection from player-controlled
        /// strings (faction name, player character name) before they're
        /// interpolated into the webhook content.
        /// </summary>
        private static string SafeText(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Removing backticks stops names from opening or closing code spans. Putting a
            // zero-width space after each @ keeps Discord from resolving mentions such as
            // @everyone.
            return s.Replace("`", "").Replace("@", "@\u200B");
        }
    }
}
