using System;
using System.Collections.Generic;

namespace ValheimHouseholds
{
    /// <summary>
    /// Small, thread-safe, mod-global playerName → factionId map.
    /// Reads and writes are guarded by a lock.
    /// </summary>
    public static class FactionMap
    {
        /// <summary>
        /// Names compare case-insensitively: "Bob" and "bob" share one entry.
        /// </summary>
        private static readonly Dictionary<string, int> _map =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _lock = new object();

        /// <summary>Fires on the thread that called Replace(); subscribers must be thread-safe.</summary>
        public static event Action Changed;

        /// <summary>
        /// Returns the faction id for the given player name or 0 (unassigned) if unknown.
        /// Thread-safe.
        /// </summary>
        public static int GetFactionId(string playerName)
        {
            if (string.IsNullOrEmpty(playerName)) return 0;
            lock (_lock) return _map.TryGetValue(playerName, out var fid) ? fid : 0;
        }

        /// <summary>Atomically replaces the entire map and fires the Changed event.</summary>
        public static void Replace(IEnumerable<KeyValuePair<string, int>> fresh)
        {
            lock (_lock)
            {
                // Clearing and refilling under one lock means readers see either the old map or
                // the new one. A null input leaves it empty; empty names and ids outside 1..3 are
                // dropped, and a later duplicate name overwrites an earlier one.
                _map.Clear();
                if (fresh != null)
                    foreach (var kv in fresh)
                        if (!string.IsNullOrEmpty(kv.Key) && kv.Value >= 1 && kv.Value <= 3)
                            _map[kv.Key] = kv.Value;
            }
            // Raised after the lock is released, so handlers never run while holding it.
            Changed?.Invoke();
        }
    }
}
