/*
 * Draws a marker for each grounds entry: a tinted translucent bubble, a pole and a
 * faction-coloured flag. Refresh always destroys the previous roots and their materials first,
 * then builds one root per entry, unless the list is null or this is a dedicated server.
 * GroundsMap.Apply calls it with each new list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimHouseholds.Utils
{
    /// <summary>
    /// Builds a tinted bubble, pole and flag at each grounds center.
    /// Nothing is built on a dedicated server.
    /// </summary>
    public static class GroundsVisuals
    {
        /// <summary>
        /// Every root built by the last Refresh, so the next one can destroy them.
        /// </summary>
        private static readonly List<GameObject> _roots = new List<GameObject>();

        // -----------------------------------------------------------------
        // Rebuild all visuals from the given grounds list
        // -----------------------------------------------------------------
        public static void Refresh(IList<GroundsEntry> grounds)
        {
            foreach (var root in _roots)
            {
                // The null check covers objects Unity already destroyed, such as on a scene
                // change. Each material was made for its renderer in SetColor, so it goes too.
                if (root == null) continue;
                foreach (var renderer in root.GetComponentsInChildren<Renderer>()) Object.Destroy(renderer.sharedMaterial);
                Object.Destroy(root);
            }
            _roots.Clear();

            // Old visuals are already gone at this point, so a null list clears the markers.
            if (grounds == null) return;
            // A dedicated server keeps no visuals, but its previous roots were still cleared.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;

            foreach (var g in grounds)
            {
                _roots.Add(Build(g));
            }
        }

        private static GameObject Build(GroundsEntry g)
        {
            Color color = FactionColor(g.factionId);
            // The root sits at the grounds centre, and the parts below are offset from it in local
            // space.
            var root = new GameObject($"VH_Grounds_{g.factionId}");
            root.transform.position = g.Center;

            // A unit sphere has diameter 1, so a scale of 100 gives diameter 100 and radius 50,
            // matching GroundsMap.Radius. Alpha 0.2 tints the faction colour.
            SetColor(
                Primitive(PrimitiveType.Sphere, root.transform, "GroundsBubble", Vector3.zero, Vector3.one * 100f),
                new Color(color.r, color.g, color.b, 0.2f));
            // A unit cylinder is 2 tall, so a Y scale of 6 makes it 12 tall. Centred at y 6, it
            // spans 0 to 12 above the centre.
            SetColor(
                Primitive(PrimitiveType.Cylinder, root.transform, "GroundsPole", new Vector3(0f, 6f, 0f), new Vector3(0.3f, 6f, 0.3f)),
                new Color(0.35f, 0.25f, 0.15f, 1f));
            // A 2.4-wide flag centred at x 1.2 runs from the pole axis to x 2.4, near the pole top
            // at y 10.5.
            SetColor(
                Primitive(PrimitiveType.Cube, root.transform, "GroundsFlag", new Vector3(1.2f, 10.5f, 0f), new Vector3(2.4f, 1.4f, 0.1f)),
                new Color(color.r, color.g, color.b, 1f));

            return root;
        }

        private static GameObject Primitive(PrimitiveType type, Transform parent, string name, Vector3 localPosition, Vector3 localScale)
        {
            var go = GameObject.CreatePrimitive(type);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.transform.localScale = localScale;

            // Visual only — no collision.
            var collider = go.GetComponent<Collider>();
            // Destroy is deferred to the end of the frame, but the marker parts never collide.
            if (collider != null) Object.Destroy(collider);

            return go;
        }

        private static void SetColor(GameObject go, Color color)
        {
            var renderer = go.GetComponent<Renderer>();
            if (renderer == null) return;

            // Each call makes a new Material, which Refresh later destroys through sharedMaterial.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Standard");
            renderer.material = new Material(shader) { color = color };
        }

        public static Color FactionColor(int factionId)
        {
            switch (factionId)
            {
                // Ids 1 to 3 map to red, white and blue, as in GroundsMap.TryParseFaction. Any
                // other id, 0 included, is grey.
                case 1:  return new Color(1f, 0f, 0f);
                case 2:  return new Color(1f, 1f, 1f);
                case 3:  return new Color(0f, 0f, 1f);
                default: return new Color(0.5f, 0.5f, 0.5f);
            }
        }
    }
}
