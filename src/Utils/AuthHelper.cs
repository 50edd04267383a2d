using UnityEngine;

namespace ValheimHouseholds.Utils
{
    /// <summary>
    /// Admin permission checks. Only meaningful on the host (dedicated server or the
    /// host of an online session); returns false everywhere else.
    /// </summary>
    public static class AuthHelper
    {
        /// <summary>
        /// True if this peer is authorized as an admin on the host.
        /// </summary>
        public static bool IsAdmin(ZNetPeer peer)
        {
            if (peer == null || ZNet.instance == null || !ZNet.instance.IsServer())
                return false;

            // A peer without a socket or host name is never treated as admin.
            var hostName = peer.m_socket?.GetHostName() ?? "";
            if (string.IsNullOrEmpty(hostName))
                return false;

            // Wrap the lookup so an admin check never becomes an unhandled exception.
            try { return ZNet.instance.IsAdmin(hostName); }
            catch { return false; }
        }
    }
}
