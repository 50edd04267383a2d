/*
 * Keeps a per-faction tally of items deposited in household chests and stores it as hand-written
 * JSON in the BepInEx config folder. Initialize loads the file and then starts a file watcher, so
 * hand edits are read back after a 500 ms debounce. RecordDeposit, MarkCompletion and Reset change
 * the in-memory list under _lock, and each one rewrites the whole file through Save. Save stamps
 * _lastSave, which the watcher uses to tell its own writes from outside edits. The parser is a
 * small substring scanner that follows the layout Save writes, with the items array before
 * completionAnnouncedUtcTicks in each faction object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;

namespace ValheimHouseholds.Chest
{
    public static class ChestState
    {
        private static readonly string _statePath = Path.Combine(Paths.ConfigPath, "HouseholdChestDeposits.json");
        /// <summary>
        /// Load swaps this list out whole. Every other writer changes it in place while holding
        /// _lock.
        /// </summary>
        private static List<FactionDeposits> _deposits = new List<FactionDeposits>();
        /// <summary>
        /// MinValue means that before the first Save no change event is ever taken for a
        /// self-write.
        /// </summary>
        private static DateTime _lastSave = DateTime.MinValue;
        private static FileSystemWatcher? _watcher;
        /// <summary>
        /// A one-shot timer that reloads the file. Each change event reschedules it.
        /// </summary>
        private static System.Threading.Timer? _reloadTimer;
        /// <summary>
        /// Shared by the mutating API calls and the timer's reload, which runs on a thread-pool
        /// thread.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// One item name's running count within a faction, with the UTC tick time of its first
        /// deposit.
        /// </summary>
        public class ItemDeposit
        {
            public string name;
            public int count;
            public long firstDepositUtcTicks;
        }

        /// <summary>
        /// completionAnnouncedUtcTicks stays 0 until MarkCompletion runs, and HasCompletedDeposits
        /// treats any value above 0 as announced.
        /// </summary>
        public class FactionDeposits
        {
            public int factionId;
            public List<ItemDeposit> items = new List<ItemDeposit>();
            public long completionAnnouncedUtcTicks;
        }

        public static void Initialize()
        {
            // Loading comes before the watcher starts, so the first tally comes from the file and
            // only later edits trigger reloads.
            Load();
            SetupWatcher();
        }

        private static void Load()
        {
            // A missing file leaves an empty tally. The file is parsed into a new list that is
            // swapped in whole, so an unreadable file keeps the tally as it was.
            if (!File.Exists(_statePath))
            {
                _deposits = new List<FactionDeposits>();
                Plugin.Log.LogInfo("HouseholdChestDeposits.json not found; starting fresh");
                return;
            }

            try
            {
                var json = File.ReadAllText(_statePath);
                var loaded = new List<FactionDeposits>();
                ParseJson(json, loaded);
                _deposits = loaded;
                Plugin.Log.LogInfo($"Loaded chest deposits: {_deposits.Count} factions");
            }
            catch (Exception ex)
            {
                // Only logged: the previous tally stays in use, and the next Save overwrites the
                // unreadable file with it.
                Plugin.Log.LogWarning($"Failed to load HouseholdChestDeposits.json: {ex.Message}");
            }
        }

        /// <summary>
        /// Minimal JSON parsing for our schema
        /// </summary>
        private static void ParseJson(string json, List<FactionDeposits> deposits)
        {
            json = json.Trim();
            if (!json.StartsWith("{") || !json.EndsWith("}"))
                return;

            int factionDepositsStart = json.IndexOf("\"factionDeposits\"");
            if (factionDepositsStart < 0)
                return;

            int arrayStart = json.IndexOf("[", factionDepositsStart);
            // The closing bracket is found with LastIndexOf, so the nested items arrays stay
            // inside the slice. The outer array's ']' is the last one in the file.
            int arrayEnd = json.LastIndexOf("]");
            if (arrayStart < 0 || arrayEnd < 0)
                return;

            var arrayContent = json.Substring(arrayStart + 1, arrayEnd - arrayStart - 1);
            var objects = SplitJsonArray(arrayContent);

            foreach (var obj in objects)
            {
                var d = ParseFactionJson(obj.Trim());
                if (d != null)
                    deposits.Add(d);
            }
        }

        /// <summary>
        /// Splits array content into its top-level elements by tracking brace depth. Braces and
        /// commas inside quoted strings are ignored. For example, {"a":1},{"b":{"c":2}} becomes two
        /// pieces, because the inner comma sits at depth 1. Whitespace around the pieces is kept,
        /// so callers trim them.
        /// </summary>
        private static List<string> SplitJsonArray(string arrayJson)
        {
            var result = new List<string>();
            var current = new StringBuilder();
            int braceCount = 0;
            bool inString = false;
            bool escapeNext = false;

            foreach (char c in arrayJson)
            {
                if (escapeNext)
                {
                    current.Append(c);
                    escapeNext = false;
                    continue;
                }
                // The backslash is kept and the next character is copied verbatim, so an escaped
                // quote does not toggle inString.
                if (c == '\\')
                {
                    escapeNext = true;
                    current.Append(c);
                    continue;
                }
                if (c == '"')
                {
                    inString = !inString;
                    current.Append(c);
                    continue;
                }

                if (!inString)
                {
                    if (c == '{')
                        braceCount++;
                    else if (c == '}')
                        braceCount--;
                    else if (c == ',' && braceCount == 0)
                    {
                        if (current.Length > 0)
                            result.Add(current.ToString());
                        current.Clear();
                        continue;
                    }
                }

                current.Append(c);
            }

            // A trailing piece made only of whitespace, such as the newline before ']', is
            // dropped.
            if (!string.IsNullOrWhiteSpace(current.ToString()))
                result.Add(current.ToString());

            return result;
        }

        /// <summary>
        /// Parse a single faction deposits object
        /// </summary>
        private static FactionDeposits? ParseFactionJson(string json)
        {
            // Never returns null. Fields that are missing or fail to parse keep their defaults, so
            // a faction object without an id loads with factionId 0.
            var d = new FactionDeposits();

            var factionIdStr = ExtractJsonValue(json, "\"factionId\"");
            if (int.TryParse(factionIdStr, out var fid))
                d.factionId = fid;

            var announceStr = ExtractJsonValue(json, "\"completionAnnouncedUtcTicks\"");
            if (long.TryParse(announceStr, out var ts))
                d.completionAnnouncedUtcTicks = ts;

            // Parse items array
            int itemsStart = json.IndexOf("\"items\"");
            if (itemsStart >= 0)
            {
                int arrayStart = json.IndexOf("[", itemsStart);
                // The items array ends at the first ']' after its '['. In the layout Save writes,
                // item objects contain no brackets.
                int arrayEnd = json.IndexOf("]", arrayStart);
                if (arrayStart >= 0 && arrayEnd > arrayStart)
                {
                    var arrayContent = json.Substring(arrayStart + 1, arrayEnd - arrayStart - 1);
                    var objects = SplitJsonArray(arrayContent);
                    foreach (var obj in objects)
                    {
                        var item = ParseItemJson(obj.Trim());
                        if (item != null)
                            d.items.Add(item);
                    }
                }
            }

            return d;
        }

        /// <summary>
        /// Parse a single item object: { name, count, firstDepositUtcTicks }
        /// </summary>
        private static ItemDeposit? ParseItemJson(string json)
        {
            // The name stays null when it is missing or empty. When firstDepositUtcTicks is
            // missing or unparsable it becomes the load time, so hand-added entries date from the
            // reload.
            var i = new ItemDeposit();

            var name = ExtractJsonString(json, "\"name\"");
            if (!string.IsNullOrEmpty(name))
                i.name = name;

            var countStr = ExtractJsonValue(json, "\"count\"");
            if (int.TryParse(countStr, out var count))
                i.count = count;

            var firstTicksStr = ExtractJsonValue(json, "\"firstDepositUtcTicks\"");
            if (long.TryParse(firstTicksStr, out var ts))
                i.firstDepositUtcTicks = ts;
            else
                i.firstDepositUtcTicks = DateTime.UtcNow.Ticks;

            return i;
        }

        /// <summary>
        /// Finds the first occurrence of the key, then reads the value after the colon that follows
        /// it. A quoted value is returned without its quotes. A bare value runs up to the next ','
        /// or '}' and is trimmed, so "count": 12, gives "12". A missing key or colon gives "",
        /// which the callers' TryParse rejects, leaving the field at its default.
        /// </summary>
        private static string ExtractJsonValue(string json, string key)
        {
            int keyIndex = json.IndexOf(key);
            if (keyIndex < 0)
                return "";

            int colonIndex = json.IndexOf(":", keyIndex);
            if (colonIndex < 0)
                return "";

            int valueStart = colonIndex + 1;
            while (valueStart < json.Length && char.IsWhiteSpace(json[valueStart]))
                valueStart++;

            int valueEnd = valueStart;
            if (json[valueEnd] == '"')
            {
                valueEnd = json.IndexOf('"', valueStart + 1);
                return json.Substring(valueStart + 1, valueEnd - valueStart - 1);
            }
            else
            {
                while (valueEnd < json.Length && json[valueEnd] != ',' && json[valueEnd] != '}')
                    valueEnd++;
                return json.Substring(valueStart, valueEnd - valueStart).Trim();
            }
        }

        /// <summary>
        /// Returns the text between the first pair of quotes after the key's colon, exactly as it
        /// appears in the file.
        /// </summary>
        private static string ExtractJsonString(string json, string key)
        {
            int keyIndex = json.IndexOf(key);
            if (keyIndex < 0)
                return "";

            int colonIndex = json.IndexOf(":", keyIndex);
            if (colonIndex < 0)
                return "";

            int quoteStart = json.IndexOf('"', colonIndex);
            if (quoteStart < 0)
                return "";

            int quoteEnd = json.IndexOf('"', quoteStart + 1);
            if (quoteEnd < 0)
                return "";

            return json.Substring(quoteStart + 1, quoteEnd - quoteStart - 1);
        }

        private static void SetupWatcher()
        {
            try
            {
                var dir = Path.GetDirectoryName(_statePath);
                var fileName = Path.GetFileName(_statePath);

                // Watches only the state file. Writes by Save also trigger this watcher, but Save
                // resets the debounce, so they cause no reload.
                _reloadTimer = new System.Threading.Timer(_ => { lock (_lock) Load(); });
                // Size and LastWrite cover both the truncation and the rewrite of a save, so
                // either raises Changed.
                _watcher = new FileSystemWatcher(dir!, fileName)
                {
                    NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite,
                    EnableRaisingEvents = true,
                };

                _watcher.Changed += (_, __) =>
                {
                    // Change events within 500 ms of the last save are its own and dropped.
                    if ((DateTime.UtcNow - _lastSave).TotalMilliseconds < 500)
                        return;
                    // An editor's save empties the file and then writes it, firing several events:
                    // each one restarts the timer, so the file is read once, 500 ms after the last.
                    _reloadTimer!.Change(500, System.Threading.Timeout.Infinite);
                };

                Plugin.Log.LogInfo("Watching HouseholdChestDeposits.json for changes");
            }
            catch (Exception ex)
            {
                // The tally keeps working without the watcher, but outside edits to the file are
                // not read back.
                Plugin.Log.LogError($"Failed to setup chest state watcher: {ex.Message}");
            }
        }

        /// <summary>
        /// API: Record a deposit and save
        /// </summary>
        public static void RecordDeposit(int factionId, string itemName, int count)
        {
            // Only factions 1 to 3 are recorded, the same range GetStatus lists. Other ids are
            // ignored without a log entry.
            if (factionId <= 0 || factionId > 3)
                return;

            // Locked, as is a reload, so a reload on the watcher's thread cannot drop the deposit.
            lock (_lock)
            {
                // A faction's entry is created by its first deposit, and the same holds for items
                // below. Item names are matched by exact, case-sensitive comparison.
                var faction = _deposits.FirstOrDefault(f => f.factionId == factionId);
                if (faction == null)
                {
                    faction = new FactionDeposits { factionId = factionId };
                    _deposits.Add(faction);
                }

                var item = faction.items.FirstOrDefault(i => i.name == itemName);
                if (item == null)
                {
                    item = new ItemDeposit { name = itemName, count = 0, firstDepositUtcTicks = DateTime.UtcNow.Ticks };
                    faction.items.Add(item);
                }

                item.count += count;
                // Saving inside the lock means each deposit rewrites the whole file and moves
                // _lastSave forward.
                Save();
            }
        }

        /// <summary>
        /// API: Check if completion has already been announced for a faction
        /// </summary>
        public static bool HasCompletedDeposits(int factionId)
        {
            // Reports only whether completion was announced (MarkCompletion was called), not
            // whether items are present; IsCompletionReached checks the items.
            var faction = _deposits.FirstOrDefault(f => f.factionId == factionId);
            if (faction == null)
                return false;

            if (faction.completionAnnouncedUtcTicks > 0)
                return true; // Already announced

            return false;
        }

        /// <summary>
        /// API: Mark completion (for tracking)
        /// </summary>
        public static void MarkCompletion(int factionId)
        {
            lock (_lock)
            {
                // A faction with no entry yet gets no mark, and nothing is saved for it.
                var faction = _deposits.FirstOrDefault(f => f.factionId == factionId);
                if (faction != null)
                {
                    faction.completionAnnouncedUtcTicks = DateTime.UtcNow.Ticks;
                    Save();
                }
            }
        }

        /// <summary>
        /// API: Get status report for admins / status cmd
        /// </summary>
        public static string GetStatus()
        {
            var sb = new StringBuilder();
            sb.AppendLine("=== Household Chest Deposits ===");

            // Always lists factions 1 to 3 under their configured names, including factions with
            // no entry.
            for (int factionId = 1; factionId <= 3; factionId++)
            {
                var faction = _deposits.FirstOrDefault(f => f.factionId == factionId);
                var factionName = ConfigValues.GetFactionName(factionId);

                if (faction == null || faction.items.Count == 0)
                {
                    sb.AppendLine($"{factionName}: (no deposits)");
                    continue;
                }

                // Items appear in list order, which is first-deposit order or file order, for
                // example "X x12, Y x3".
                var itemsList = string.Join(", ", faction.items.Select(it => $"{it.name} x{it.count}"));
                sb.AppendLine($"{factionName}: {itemsList}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// API : Check if freeze/completion condition has been met for a faction.
        /// The completion-detection items are treated as a required set:
        /// Any completes when one of them is present; All when every one is.
        /// </summary>
        public static bool IsCompletionReached(int factionId, string freezeMode, string detectedItemsConfig)
        {
            // Returns false for a blank item list, mode "Off", an unknown mode, or a faction
            // without an entry. Example: the config " X, ,Y " gives the set {X, Y}. With deposits
            // X x2 and Y x0, "Any" is true but "All" is false, because a count must be above 0 to
            // count as present.
            if (string.IsNullOrWhiteSpace(detectedItemsConfig))
                return false;

            if (freezeMode == "Off")
                return false;

            var faction = _deposits.FirstOrDefault(f => f.factionId == factionId);
            if (faction == null)
                return false;

            var requiredItems = new HashSet<string>();
            // Names are trimmed and empty entries dropped. Duplicates collapse in the set, so they
            // do not add to what "All" requires.
            var detectedItems = detectedItemsConfig.Split(',');
            foreach (var item in detectedItems)
            {
                var itemName = item.Trim();
                if (!string.IsNullOrEmpty(itemName))
                    requiredItems.Add(itemName);
            }

            if (requiredItems.Count == 0)
                return false;

            if (freezeMode == "Any")
            {
                // Completes when ANY required item is present in chest
                return faction.items.Any(it => requiredItems.Contains(it.name) && it.count > 0);
            }
            else if (freezeMode == "All")
            {
                // Completes when ALL required items are present in chest
                return requiredItems.All(required =>
                    faction.items.Any(deposited => deposited.name == required && deposited.count > 0));
            }

            return false; // Unknown mode
        }

        /// <summary>
        /// API : Reset chest deposits
        /// </summary>
        public static void Reset(int factionIdOrZero)
        {
            lock (_lock)
            {
                // 0 clears every faction. Any other id removes only that faction's entry,
                // including its completion mark, so HasCompletedDeposits returns false for it
                // afterwards.
                if (factionIdOrZero == 0)
                {
                    _deposits.Clear();
                }
                else
                {
                    _deposits.RemoveAll(f => f.factionId == factionIdOrZero);
                }

                Save();
            }
        }

        /// <summary>
        /// Save deposits to disk
        /// </summary>
        private static void Save()
        {
            // Writes the layout ParseJson reads, with factionId, then items, then
            // completionAnnouncedUtcTicks. It is called only from methods that hold _lock.
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("{");
                sb.AppendLine("  \"factionDeposits\": [");

                for (int i = 0; i < _deposits.Count; i++)
                {
                    var d = _deposits[i];
                    sb.AppendLine("    {");
                    sb.AppendLine($"      \"factionId\": {d.factionId},");
                    sb.AppendLine("      \"items\": [");

                    for (int j = 0; j < d.items.Count; j++)
                    {
                        var it = d.items[j];
                        sb.AppendLine("        {");
                        sb.AppendLine($"          \"name\": \"{it.name}\",");
                        sb.AppendLine($"          \"count\": {it.count},");
                        sb.AppendLine($"          \"firstDepositUtcTicks\": {it.firstDepositUtcTicks}");
                        sb.Append("        }");
                        // Commas go only between elements, so no element has a trailing comma.
                        if (j < d.items.Count - 1) sb.AppendLine(",");
                        else sb.AppendLine();
                    }

                    sb.AppendLine("      ],");
                    sb.AppendLine($"      \"completionAnnouncedUtcTicks\": {d.completionAnnouncedUtcTicks}");
                    sb.Append("    }");
                    if (i < _deposits.Count - 1) sb.AppendLine(",");
                    else sb.AppendLine();
                }

                sb.AppendLine("  ]");
                sb.AppendLine("}");

                // Stamped before writing, so the watcher drops the change event this write raises
                // rather than reading back what was just written.
                _lastSave = DateTime.UtcNow;
                File.WriteAllText(_statePath, sb.ToString());
            }
            catch (Exception ex)
            {
                // After a failed write, memory stays ahead of the file until a later Save
                // succeeds.
                Plugin.Log.LogWarning($"Failed to save HouseholdChestDeposits.json: {ex.Message}");
            }
        }
    }
}
