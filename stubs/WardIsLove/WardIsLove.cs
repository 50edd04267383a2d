// Stand-in for the optional ward plug-in: its API finds the ward whose radius holds a point, and a
// ward permits the player ids on its list.
using System.Collections.Generic;
using UnityEngine;

namespace WardIsLove.Util
{
    public class WardMonoscript : MonoBehaviour
    {
        public static List<WardMonoscript> m_allAreas = new List<WardMonoscript>();
        public float m_radius = 20f;
        public List<long> m_permitted = new List<long>();

        private void Awake() => m_allAreas.Add(this);
        private void OnDestroy() => m_allAreas.Remove(this);

        public bool IsPermitted(long playerID) => m_permitted.Contains(playerID);
    }
}

namespace WardIsLove.API
{
    public class API
    {
        /// <summary>The ward whose radius (measured flat, on x and z) holds the point, or null.</summary>
        public GameObject GetWardObject(Vector3 point)
        {
            foreach (var ward in Util.WardMonoscript.m_allAreas)
            {
                Vector3 p = ward.transform.position;
                float dx = p.x - point.x, dz = p.z - point.z;
                if (dx * dx + dz * dz < ward.m_radius * ward.m_radius) return ward.gameObject;
            }
            return null;
        }
    }
}
