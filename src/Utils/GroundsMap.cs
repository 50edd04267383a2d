using System.Collections.Generic;
using UnityEngine;

namespace ValheimHouseholds.Utils
{
    /// <summary>
    /// Client-side cache of the grounds list. Applying a new list
    /// also refreshes the 3D grounds visuals.
    /// </summary>
    public static class GroundsMap
    {
        /// <summary>Radius (in metres) around each grounds center that counts as "on".</summary>
        public const float Radius = 50f;

        /// <summary>
        /// Always replaced, never changed in place, so a snapshot handed out earlier keeps the old
        /// list.
        /// </summary>
        private static List<GroundsEntry> _grounds = new List<GroundsEntry>();

        // -----------------------------------------------------------------
        // Apply a fresh list from the server (client-side only)
        // -----------------------------------------------------------------
        public static void Apply(IList<GroundsEntry> fresh)
        {
            // A copy is taken so later changes to the caller's list don't reach this cache. Null
            // clears all grounds.
            _grounds = fresh != null
                ? new List<GroundsEntry>(fresh)
                : new List<GroundsEntry>();

            // Refresh 3D visuals from the new grounds list.
            GroundsVisuals.Refresh(_grounds);
        }

        // -----------------------------------------------------------------
        // Snapshot for UI code (read-only access)
        // -----------------------------------------------------------------
        public static IReadOnlyList<GroundsEntry> Snapshot() => _grounds;

        // -----------------------------------------------------------------
        // Returns the faction id of grounds that contain pos and belong
        // to a DIFFERENT faction than ownFactionId. Returns 0 if pos is
        // not inside any other faction's grounds.
        // -----------------------------------------------------------------
        public static int ForeignGroundsAt(Vector3 pos, int ownFactionId)
        {
            foreach (var g in _grounds)
            {
                // Faction 0 (unassigned) matches no real grounds, so any faction's grounds count
                // as foreign for it.
                if (g.factionId == ownFactionId) continue;
                // The first match wins. Overlapping grounds report whichever comes first in the
                // server's list.
                if (Contains(g, pos)) return g.factionId;
            }
            return 0;
        }

        // -----------------------------------------------------------------
        // True when pos is inside one of ownFactionId's own grounds.
        // -----------------------------------------------------------------
        public static bool IsOwnGroundsAt(Vector3 pos, int ownFactionId)
        {
            // An unassigned player has no own grounds, even if some entry has faction id 0.
            if (ownFactionId == 0) return false;
            foreach (var g in _grounds)
            {
                if (g.factionId != ownFactionId) continue;
                if (Contains(g, pos)) return true;
            }
            return false;
        }

        public static bool TryParseFaction(string text, out int factionId)
        {
            // Names are matched case-insensitively and ignore whitespace, so " Red " and "1" both
            // give 1.
            switch ((text ?? "").Trim().ToLowerInvariant())
            {
                case "red":   case "1": factionId = 1; return true;
                case "white": case "2": factionId = 2; return true;
                case "blue":  case "3": factionId = 3; return true;
                default:                factionId = 0; return false;
            }
        }

        /// <summary>
        /// Distance is measured flat on the ground (x and z only), so height doesn't matter.
        /// Squared distances are compared to avoid a square root.
        /// </summary>
        private static bool Contains(GroundsEntry g, Vector3 pos)
        {
            float dx = pos.x - g.x;
            float dz = pos.z - g.z;
            // For example, dx=30, dz=40 gives 900+1600=2500 ≤ 2500, which is exactly on the edge
            // and counts as inside.
            return dx * dx + dz * dz <= Radius * Radius;
        }
    }
}
