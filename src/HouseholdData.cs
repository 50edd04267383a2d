/*
 * Keeps the server's household records in a single shared instance, stored as hand-written JSON in
 * the BepInEx config folder: the persisted PvP state, each player's faction number, and one
 * grounds centre per faction. Load must run first, because it reads or creates the file and starts
 * a file watcher; until then the static accessors see a null instance. Every mutator and reader
 * takes the same lock, and each change is written to disk at once. Edits made to the file from
 * outside are picked up by the watcher, reparsed, swapped in whole, and then pushed to clients
 * through the Patches broadcasts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace ValheimHouseholds
{
    /// <summary>
    /// One player-to-faction row; the lookups below match its name case-insensitively, and rows
    /// with an empty name are dropped on load.
    /// </summary>
    [Serializable]
    public class PlayerAssignment
    {
        public string name;
        public int factionId;
    }

    /// <summary>
    /// A faction's grounds centre, kept as three separate floats so the serializer can write them
    /// as plain x, y and z keys; Center builds a new vector on each read.
    /// </summary>
    [Serializable]
    public class GroundsEntry
    {
        public int factionId;
        public float x, y, z;

        public Vector3 Center => new Vector3(x, y, z);
    }

    [Serializable]
    public class HouseholdData
    {
        /// <summary>
        /// The watcher below watches exactly this directory and file name.
        /// </summary>
        private static readonly string DataFilePath = Path.Combine(Paths.ConfigPath, "ValheimHouseholds.json");
        /// <summary>
        /// Guards _instance and every list inside it; all public members take it, and the helpers
        /// ending in Locked expect it to be held already.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Created once by InitWatcher; once it is non-null, later Load calls do not add a second
        /// watcher.
        /// </summary>
        private static FileSystemWatcher _watcher;
        private static System.Threading.Timer _reloadTimer;

        // ---------------------------------------------------------
        // PvP-Zustand (persistent, server-authoritative)
        public PvpState pvpState;

        // Fraktion: playerName -> factionId (1,2,3)
        public List<PlayerAssignment> playerAssignments = new List<PlayerAssignment>();

        // Gebiete je Fraktion
        public List<GroundsEntry> grounds = new List<GroundsEntry>();

        /// <summary>
        /// The live data shared by all callers; null until Load has run, and replaced as a whole
        /// object on hot-reload rather than edited in place.
        /// </summary>
        private static HouseholdData _instance;

        // ---------------------------------------------------------
        // LOAD & SAVE
        // ---------------------------------------------------------
        public static void Load()
        {
            lock (_lock)
            {
                try
                {
                    if (File.Exists(DataFilePath))
                    {
                        _instance = DeserializeManual(File.ReadAllText(DataFilePath)) ?? new HouseholdData();
                        NormalizeAfterLoad(_instance);
                    }
                    else
                    {
                        _instance = new HouseholdData();
                        // A missing file is written out at once with the empty defaults.
                        SaveLocked();
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Failed to load HouseholdData: " + ex.Message);
                    // On a read or parse failure the data starts empty in memory and the file is
                    // left as it is, until the next mutator's save overwrites it.
                    _instance = new HouseholdData();
                }

                // Runs on every Load, but InitWatcher returns early once a watcher exists.
                InitWatcher();
            }
        }

        public static void Save()
        {
            lock (_lock)
            {
                SaveLocked();
            }
        }

        /// <summary>
        /// Caller must hold _lock. The whole file is rewritten each time, which also fires the
        /// watcher and leads to a reload of this same content 500 ms later. Write errors are only
        /// logged, so the in-memory change stays even when the disk copy is stale.
        /// </summary>
        private static void SaveLocked()
        {
            try
            {
                string json = SerializeManual(_instance);
                File.WriteAllText(DataFilePath, json);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Failed to save HouseholdData: " + ex.Message);
            }
        }

        // ---------------------------------------------------------
        // MANUAL JSON
        // ---------------------------------------------------------

        private static string SerializeManual(HouseholdData d)
        {
            // The output has a fixed shape: pvpState as its enum number, then both arrays with
            // each object on its own line; DeserializeManual reads exactly this layout back.
            StringBuilder sb = new StringBuilder(256);
            sb.Append("{\n");
            sb.Append("  \"pvpState\": ").Append((int)d.pvpState).Append(",\n");

            sb.Append("  \"playerAssignments\": [");
            for (int i = 0; i < d.playerAssignments.Count; i++)
            {
                PlayerAssignment a = d.playerAssignments[i];
                if (i > 0) sb.Append(",");
                // A null row is written as an empty name with faction 0, and loading drops rows
                // with an empty name.
                sb.Append("\n    { \"name\": ").Append(Quote(a != null ? a.name : null))
                  .Append(", \"factionId\": ").Append(a != null ? a.factionId : 0)
                  .Append(" }");
            }
            // An empty list is written as [] on one line; otherwise the closing bracket goes on
            // its own indented line.
            if (d.playerAssignments.Count > 0) sb.Append("\n  ");
            sb.Append("],\n");

            sb.Append("  \"grounds\": [");
            for (int i = 0; i < d.grounds.Count; i++)
            {
                GroundsEntry g = d.grounds[i];
                if (i > 0) sb.Append(",");
                // The "R" format keeps enough digits for the float to read back exactly, and the
                // invariant culture keeps '.' as the decimal separator under any system locale,
                // for example 12.5 and not 12,5.
                sb.Append("\n    { \"factionId\": ").Append(g.factionId)
                  .Append(", \"x\": ").Append(g.x.ToString("R", CultureInfo.InvariantCulture))
                  .Append(", \"y\": ").Append(g.y.ToString("R", CultureInfo.InvariantCulture))
                  .Append(", \"z\": ").Append(g.z.ToString("R", CultureInfo.InvariantCulture))
                  .Append(" }");
            }
            if (d.grounds.Count > 0) sb.Append("\n  ");
            sb.Append("]\n");
            sb.Append("}\n");
            return sb.ToString();
        }

        private static HouseholdData DeserializeManual(string json)
        {
            HouseholdData d = new HouseholdData();
            // Blank or whitespace-only text gives an empty record with the default pvpState rather
            // than an error.
            if (string.IsNullOrWhiteSpace(json)) return d;

            // pvpState
            // This is a plain text search with no JSON structure behind it. The first "pvpState"
            // substring anywhere wins, even one inside a player name.
            int pvpKeyIdx = json.IndexOf("\"pvpState\"", StringComparison.Ordinal);
            if (pvpKeyIdx >= 0)
            {
                int colon = json.IndexOf(':', pvpKeyIdx);
                if (colon > 0)
                {
                    int end = colon + 1;
                    while (end < json.Length && (char.IsDigit(json[end]) || json[end] == '-' || char.IsWhiteSpace(json[end]))) end++;
                    int parsed;
                    if (int.TryParse(json.Substring(colon + 1, end - colon - 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                        d.pvpState = (PvpState)parsed;
                }
            }

            // playerAssignments objekts
            string arrBody = ExtractArray(json, "playerAssignments");
            foreach (string obj in EnumerateObjects(arrBody))
            {
                string name = ExtractString(obj, "name");
                int fid = ExtractInt(obj, "factionId");
                // Rows without a name are skipped. A missing or unreadable factionId becomes 0 and
                // the row is kept, because this loop does no range check.
                if (!string.IsNullOrEmpty(name))
                    d.playerAssignments.Add(new PlayerAssignment { name = name, factionId = fid });
            }

            // grounds objects
            string grArr = ExtractArray(json, "grounds");
            foreach (string obj in EnumerateObjects(grArr))
            {
                int fid = ExtractInt(obj, "factionId");
                // Grounds for factions outside 1 to 3 are dropped here; missing coordinates read
                // as 0.
                if (fid < 1 || fid > 3) continue;
                d.grounds.Add(new GroundsEntry
                {
                    factionId = fid,
                    x = ExtractFloat(obj, "x"),
                    y = ExtractFloat(obj, "y"),
                    z = ExtractFloat(obj, "z")
                });
            }

            return d;
        }

        // Hilfen

        private static string Quote(string s)
        {
            // Null becomes the empty JSON string "".
            if (s == null) return "\"\"";
            StringBuilder sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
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
                        if (c < 32)
                            sb.Append("\\u").Append(((int)c).ToString("X4"));
                        else
                            sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Returns the text between the first '[' after the key and its matching ']', without the
        /// brackets; nested arrays raise the depth so their ']' does not end the match. A missing
        /// key, colon or bracket, or an array that never closes, yields "", which EnumerateObjects
        /// treats as no entries.
        /// </summary>
        private static string ExtractArray(string json, string key)
        {
            int k = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (k < 0) return "";
            int colon = json.IndexOf(':', k);
            if (colon < 0) return "";
            int start = json.IndexOf('[', colon);
            if (start < 0) return "";
            int depth = 0;
            for (int i = start; i < json.Length; i++)
            {
                char c = json[i];
                if (c == '[') depth++;
                else if (c == ']')
                {
                    depth--;
                    if (depth == 0) return json.Substring(start + 1, i - start - 1);
                }
            }
            return "";
        }

        /// <summary>
        /// Yields each top-level {...} object in the array body, braces included. Quote tracking
        /// keeps braces inside string values, such as a player name containing '{', from changing
        /// the depth; a backslash skips the next char so an escaped quote does not end the string.
        /// </summary>
        private static IEnumerable<string> EnumerateObjects(string arrayBody)
        {
            if (string.IsNullOrEmpty(arrayBody)) yield break;
            int depth = 0, start = -1;
            bool inString = false;
            bool escape = false;
            for (int i = 0; i < arrayBody.Length; i++)
            {
                char c = arrayBody[i];
                if (escape) { escape = false; continue; }
                if (c == '\\') { escape = true; continue; }
                if (c == '"') { inString = !inString; continue; }
                if (inString) continue;

                if (c == '{')
                {
                    if (depth == 0) start = i;
                    depth++;
                }
                else if (c == '}')
                {
                    depth--;
                    if (depth == 0 && start >= 0)
                    {
                        yield return arrayBody.Substring(start, i - start + 1);
                        start = -1;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the first quoted value after the key's colon and undoes the escapes that Quote
        /// writes. Returns null when the key, colon or opening quote is missing, or when no closing
        /// quote follows.
        /// </summary>
        private static string ExtractString(string obj, string key)
        {
            int k = obj.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (k < 0) return null;
            int colon = obj.IndexOf(':', k);
            if (colon < 0) return null;
            int start = obj.IndexOf('"', colon + 1);
            if (start < 0) return null;
            StringBuilder sb = new StringBuilder();
            for (int i = start + 1; i < obj.Length; i++)
            {
                char c = obj[i];
                if (c == '\\' && i + 1 < obj.Length)
                {
                    char next = obj[i + 1];
                    switch (next)
                    {
                        case '\\': sb.Append('\\'); break;
                        case '"': sb.Append('"'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u' when i + 5 < obj.Length && int.TryParse(obj.Substring(i + 2, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code):
                            sb.Append((char)code); i += 4; break;
                        // Any other escaped char is kept as itself, so \/ reads back as /.
                        default: sb.Append(next); break;
                    }
                    // Skips the char after the backslash, so an escaped quote never closes the
                    // string.
                    i++;
                }
                else if (c == '"')
                {
                    return sb.ToString();
                }
                else
                {
                    sb.Append(c);
                }
            }
            return null;
        }

        /// <summary>
        /// Skips whitespace after the colon, then takes one optional sign and then digits, so
        /// "factionId": 2 } gives 2. A missing key, a sign with no digits, or a value beyond the
        /// int range all give 0, which callers read as no faction.
        /// </summary>
        private static int ExtractInt(string obj, string key)
        {
            int k = obj.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (k < 0) return 0;
            int colon = obj.IndexOf(':', k);
            if (colon < 0) return 0;
            int end = colon + 1;
            while (end < obj.Length && char.IsWhiteSpace(obj[end])) end++;
            int start = end;
            if (end < obj.Length && (obj[end] == '-' || obj[end] == '+')) end++;
            while (end < obj.Length && char.IsDigit(obj[end])) end++;
            if (end == start) return 0;
            int parsed;
            return int.TryParse(obj.Substring(start, end - start), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : 0;
        }

        /// <summary>
        /// Takes the longest run of digits, signs, '.', 'E' and 'e' after the colon, so -12.5 and
        /// 1E+05 both parse; parsing is culture-invariant to match the "R" output of
        /// SerializeManual. Anything unreadable or missing gives 0f.
        /// </summary>
        private static float ExtractFloat(string obj, string key)
        {
            int k = obj.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (k < 0) return 0f;
            int colon = obj.IndexOf(':', k);
            if (colon < 0) return 0f;
            int end = colon + 1;
            while (end < obj.Length && char.IsWhiteSpace(obj[end])) end++;
            int start = end;
            while (end < obj.Length && (char.IsDigit(obj[end]) || obj[end] == '-' || obj[end] == '+' || obj[end] == '.' || obj[end] == 'E' || obj[end] == 'e')) end++;
            if (end == start) return 0f;
            float parsed;
            return float.TryParse(obj.Substring(start, end - start), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ? parsed : 0f;
        }

        /// <summary>
        /// Hands out the shared instance itself, not a copy, so the lock covers only reading the
        /// reference; ListGrounds and ListAssignments return copies instead. Returns null before
        /// Load.
        /// </summary>
        public static HouseholdData Get()
        {
            lock (_lock)
            {
                return _instance;
            }
        }

        /// <summary>
        /// Applies to loaded data the same rules the parser keeps, and replaces lists that are
        /// null. Duplicate names are not merged, so lookups find the first one.
        /// </summary>
        private static void NormalizeAfterLoad(HouseholdData data)
        {
            if (data.playerAssignments == null) data.playerAssignments = new List<PlayerAssignment>();
            data.playerAssignments.RemoveAll(e => e == null || string.IsNullOrEmpty(e.name));

            if (data.grounds == null) data.grounds = new List<GroundsEntry>();
            data.grounds.RemoveAll(g => g == null || g.factionId < 1 || g.factionId > 3);
        }

        // ---------------------------------------------------------
        // MUTATORS (speichern nach jeder Aenderung)
        // ---------------------------------------------------------

        public static void SetGrounds(int factionId, Vector3 center)
        {
            lock (_lock)
            {
                // Removing any earlier entry for this faction first leaves one centre per faction
                // after each call; the factionId is not range-checked here.
                _instance.grounds.RemoveAll(g => g.factionId == factionId);
                _instance.grounds.Add(new GroundsEntry { factionId = factionId, x = center.x, y = center.y, z = center.z });
                SaveLocked();
            }
        }

        public static bool ClearGrounds(int factionId)
        {
            lock (_lock)
            {
                int removed = _instance.grounds.RemoveAll(g => g.factionId == factionId);
                // The file is rewritten only when an entry was actually removed, and the return
                // value tells the caller whether there was anything to clear.
                if (removed > 0) SaveLocked();
                return removed > 0;
            }
        }

        public static List<GroundsEntry> ListGrounds()
        {
            lock (_lock)
            {
                // Sorted by faction and copied field by field, so callers can change or keep the
                // list without touching the stored entries or holding the lock.
                return _instance.grounds.OrderBy(g => g.factionId).Select(g => new GroundsEntry
                {
                    factionId = g.factionId, x = g.x, y = g.y, z = g.z
                }).ToList();
            }
        }

        /// <summary>Case-insensitive Lookup, gibt 0 zurueck wenn nichts vorhanden.</summary>
        public static int GetFactionId(string playerName)
        {
            // Null or empty names return 0 without taking the lock.
            if (string.IsNullOrEmpty(playerName)) return 0;
            lock (_lock)
            {
                PlayerAssignment e = FindAssignmentLocked(playerName);
                return e != null ? e.factionId : 0;
            }
        }

        /// <summary>
        /// Fraktion zuweisen. Case-insensitiv; liefert den kanonischen Spielernamen zurueck
        /// (bevorzugt den uebergebenen "Case-Hint" wenn vorhanden).
        /// </summary>
        public static (bool ok, string canonicalName) SetFaction(string playerName, int factionId, string canonicalCaseHint = null)
        {
            if (string.IsNullOrWhiteSpace(playerName)) return (false, null);
            if (factionId < 1 || factionId > 3) return (false, null);
            lock (_lock)
            {
                // With a hint, the stored name takes the hint's spelling; otherwise it takes the
                // trimmed input. The lookup below uses the untrimmed input.
                string canonical = !string.IsNullOrEmpty(canonicalCaseHint) ? canonicalCaseHint : playerName.Trim();
                PlayerAssignment existing = FindAssignmentLocked(playerName);
                if (existing == null)
                {
                    _instance.playerAssignments.Add(new PlayerAssignment { name = canonical, factionId = factionId });
                }
                else
                {
                    existing.factionId = factionId;
                    // Without a hint, an existing row keeps its stored spelling. With "BOB"
                    // stored, SetFaction("bob", 2, "Bob") renames the row to "Bob" with faction 2
                    // and returns "Bob", while SetFaction("bob", 2) returns "BOB".
                    if (!string.IsNullOrEmpty(canonicalCaseHint)) existing.name = canonicalCaseHint;
                    canonical = existing.name;
                }
                // The file is saved even when the faction did not change.
                SaveLocked();
                return (true, canonical);
            }
        }

        public static bool RemoveFaction(string playerName)
        {
            if (string.IsNullOrEmpty(playerName)) return false;
            lock (_lock)
            {
                // Removes every case-insensitive match, so duplicate rows for one player are all
                // removed.
                int removed = _instance.playerAssignments.RemoveAll(e => e != null && string.Equals(e.name, playerName, StringComparison.OrdinalIgnoreCase));
                if (removed > 0) SaveLocked();
                return removed > 0;
            }
        }

        public static List<PlayerAssignment> ListAssignments()
        {
            lock (_lock)
            {
                // Ordered by faction and then by name ignoring case, and copied so the stored rows
                // cannot be changed through the result.
                return _instance.playerAssignments
                    .OrderBy(e => e.factionId)
                    .ThenBy(e => e.name, StringComparer.OrdinalIgnoreCase)
                    .Select(e => new PlayerAssignment { name = e.name, factionId = e.factionId })
                    .ToList();
            }
        }

        /// <summary>
        /// Caller must hold _lock. A linear, case-insensitive ordinal search that returns the first
        /// matching row, or null.
        /// </summary>
        private static PlayerAssignment FindAssignmentLocked(string playerName)
        {
            for (int i = 0; i < _instance.playerAssignments.Count; i++)
            {
                PlayerAssignment e = _instance.playerAssignments[i];
                if (e == null) continue;
                if (string.Equals(e.name, playerName, StringComparison.OrdinalIgnoreCase))
                    return e;
            }
            return null;
        }

        // Hot-Reload via FileSystemWatcher; Aenderungen werden danach an alle Clients gesendet.
        private static void InitWatcher()
        {
            try
            {
                // If the constructor below throws, _watcher stays null and the next Load tries
                // again.
                if (_watcher != null) return;
                string dir = Path.GetDirectoryName(DataFilePath);
                string file = Path.GetFileName(DataFilePath);
                // Watches only this one file, for content writes and size changes.
                _watcher = new FileSystemWatcher(dir, file)
                {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size,
                    EnableRaisingEvents = true
                };
                // Each change event restarts the timer, so a burst of events (an editor empties the
                // file, then writes it) is read once, whole, 500 ms after its last event.
                _reloadTimer = new System.Threading.Timer(_ => OnFileChanged());
                // The timer was built with no due time, so it stays idle until this first Change;
                // each call sets a single run 500 ms ahead with no repeat.
                FileSystemEventHandler restartTimer = (_, __) => _reloadTimer.Change(500, System.Threading.Timeout.Infinite);
                _watcher.Changed += restartTimer;
                // Created is handled too, for the case where the file is removed and then written
                // anew.
                _watcher.Created += restartTimer;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("FileSystemWatcher failed to start: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread from the timer, so it takes the same lock as the other
        /// callers before swapping the instance.
        /// </summary>
        private static void OnFileChanged()
        {
            // Called by the reload timer. FileSystemWatcher often raises several events for one
            // write, and our own SaveLocked also triggers it; the timer collapses such bursts into
            // one reload.
            lock (_lock)
            {
                try
                {
                    HouseholdData loaded = DeserializeManual(File.ReadAllText(DataFilePath)) ?? new HouseholdData();
                    NormalizeAfterLoad(loaded);
                    // The new object replaces the old one only after parsing and normalizing
                    // succeed; any exception leaves the previous data in use.
                    _instance = loaded;
                    Plugin.Log.LogInfo("HouseholdData hot-reloaded from file");
                    // Hot-Reload an alle verbunden Clients spiegeln
                    Patches.BroadcastFactionAssignmentsToAll();
                    Patches.BroadcastGroundsToAll();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("HouseholdData hot-reload failed: " + ex.Message);
                }
            }
        }
    }
}
