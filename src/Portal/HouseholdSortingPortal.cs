/*
 * Keeps a portal piece's own teleport logic running for the local player in place of the vanilla
 * TeleportWorld routine. Awake finds the custom visual child and its interaction point and hides
 * every other renderer and light. Start stops TeleportWorld's UpdatePortal invoke. Each frame, the
 * owning client re-stamps the ZDO flag and internal tag, and twice a second the target-found
 * effect is switched on or off by whether a destination exists. Standing within the radius for two
 * seconds looks up the local faction name through ConfigValues, scans the portal ZDOs for a wooden
 * portal tagged with that name, and teleports there. Failure messages share one cooldown
 * timestamp.
 */
using System;

using UnityEngine;

namespace ValheimHouseholds.Portal
{
    /// <summary>
    /// Attached to the CustomPiece prefab for HouseholdSortingPortal.
    /// Sends the local player to their faction's tagged portal after
    /// standing at the interaction point for a short time.
    /// </summary>
    public class HouseholdSortingPortal : MonoBehaviour
    {
        /// <summary>
        /// Forced onto this portal's "tag" key. Household portals are kept out of the search by the
        /// vh_household_portal flag, not by this value.
        /// </summary>
        private const string INTERNAL_TAG = "__vh_hub__";
        /// <summary>
        /// Seconds of continuous presence needed. Any frame outside ProximityRadius sets the count
        /// back to zero.
        /// </summary>
        private const float StandTimeBeforeWarp = 2.0f;
        private const float ProximityRadius = 2.5f;
        /// <summary>
        /// Seconds between centre-screen messages. A message asked for sooner is dropped, not
        /// queued.
        /// </summary>
        private const float MessageCooldown = 4.0f;

        /// <summary>
        /// The -999 start makes the first message pass the cooldown check at once.
        /// </summary>
        private float _lastMessageTime = -999f;
        /// <summary>
        /// Same -999 start, so the first Update runs UpdateConnectedVisual without waiting.
        /// </summary>
        private float _lastVisualCheck = -999f;
        private float _standTime = 0f;
        /// <summary>
        /// Connected state from the previous check, so the connect effect plays only on a
        /// false-to-true change.
        /// </summary>
        private bool _wasConnected = false;

        private TeleportWorld _tw;
        private ZNetView _nview;
        private Transform _visualRoot;
        private Transform _interactionPoint;

        private void Awake()
        {
            _tw = GetComponent<TeleportWorld>();
            _nview = GetComponent<ZNetView>();

            // This child name is the one HouseholdSortingPortalPiece.AttachVisual gives the
            // instantiated visual.
            _visualRoot = transform.Find("HouseholdSortingPortal_Visual");
            // Falls back from PortalInteractionPoint to the visual root, then to this transform,
            // so Update's distance check always has a transform to measure against.
            _interactionPoint =
                _visualRoot != null
                    ? _visualRoot.Find("PortalInteractionPoint") ?? _visualRoot
                    : transform;

            // Must run after _visualRoot is set, because IsCustomVisual reads it. With no visual
            // child, every renderer and light gets hidden.
            HideVanillaVisuals();
        }

        private void Start()
        {
            LockInternalTag();

            if (_tw != null)
            {
                // Cancels TeleportWorld's pending UpdatePortal invokes. The target-found object is
                // then driven only by UpdateConnectedVisual.
                _tw.CancelInvoke("UpdatePortal");
            }
        }

        private void LockInternalTag()
        {
            // Only the ZDO owner writes. Other clients return and get the owner's values through
            // ZDO sync.
            if (_nview == null || !_nview.IsValid())
                return;

            if (!_nview.IsOwner())
                return;

            var zdo = _nview.GetZDO();
            if (zdo == null)
                return;

            // TryFindPortalByTag skips any portal ZDO carrying this flag, so no household portal
            // is ever chosen as a destination.
            zdo.Set("vh_household_portal", true);

            // Reading first means the ZDO is written only when the tag actually differs, not on
            // every frame.
            if (zdo.GetString("tag", "") != INTERNAL_TAG)
                zdo.Set("tag", INTERNAL_TAG);
        }

        private void Update()
        {
            // Runs every frame, so a tag a player types into this portal is overwritten on the
            // next frame the owner runs.
            LockInternalTag();

            // Throttled to about every 0.5 s, because each check scans all portal ZDOs.
            if (Time.time - _lastVisualCheck > 0.5f)
            {
                _lastVisualCheck = Time.time;
                UpdateConnectedVisual();
            }

            var player = Player.m_localPlayer;
            if (player == null)
                return;

            if (player.IsTeleporting())
                return;

            if (player.InCutscene())
                return;

            if (player.IsDead())
                return;

            // Stepping outside the radius resets the timer, so the two seconds must be continuous.
            if (Vector3.Distance(player.transform.position, _interactionPoint.position) > ProximityRadius)
            {
                _standTime = 0f;
                return;
            }

            _standTime += Time.deltaTime;

            if (_standTime < StandTimeBeforeWarp)
                return;

            // Reset before the checks below. A failed lookup is retried only after another full
            // two seconds of standing, and its message is further limited by MessageCooldown.
            _standTime = 0f;

            int factionId = ConfigValues.LocalFactionId;

            // A faction id of 0 means the local player has no faction.
            if (factionId == 0)
            {
                ShowMessage("You are unassigned — no destination portal.");
                return;
            }

            string factionName = ConfigValues.GetFactionName(factionId);

            if (string.IsNullOrWhiteSpace(factionName))
            {
                ShowMessage("Faction name not configured.");
                return;
            }

            if (!TryFindPortalByTag(factionName, out Vector3 pos, out Quaternion rot))
            {
                ShowMessage($"No portal found tagged \"{factionName}\". Ask an admin to place one.");
                return;
            }

            // Destination is the doorway position and rotation from TryFindPortalByTag, already
            // offset from the portal ring.
            player.TeleportTo(pos, rot, true);
        }

        private void UpdateConnectedVisual()
        {
            if (_tw == null)
                return;

            // Depends on the local player's faction, so each client can show a different state for
            // the same portal.
            bool connected = LocalPlayerHasDestination();

            if (_tw.m_target_found != null)
            {
                _tw.m_target_found.SetActive(connected);
            }

            if (connected && !_wasConnected && _tw.m_connected != null)
            {
                // Plays once on the transition, at this portal's own position and rotation.
                _tw.m_connected.Create(transform.position, transform.rotation, null, 1f, -1, default(ZDOID));
            }

            _wasConnected = connected;
        }

        /// <summary>
        /// Runs the same faction-to-portal chain as Update's warp path, but quietly and without the
        /// position.
        /// </summary>
        private static bool LocalPlayerHasDestination()
        {
            if (Player.m_localPlayer == null)
                return false;

            int factionId = ConfigValues.LocalFactionId;
            if (factionId == 0)
                return false;

            string factionName = ConfigValues.GetFactionName(factionId);
            if (string.IsNullOrWhiteSpace(factionName))
                return false;

            return TryFindPortalByTag(
                factionName,
                out _,
                out _
            );
        }

        private void ShowMessage(string text)
        {
            // Compared against the single shared timestamp, so different messages also block each
            // other for four seconds.
            if (Time.time - _lastMessageTime < MessageCooldown)
                return;

            _lastMessageTime = Time.time;

            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(
                    MessageHud.MessageType.Center,
                    text,
                    0,
                    null,
                    false
                );
            }
        }

        /// <summary>
        /// Linear scan of every portal ZDO. It returns the first match found in the enumeration
        /// order of GetPortals' values, and the outputs stay zero and identity on failure.
        /// </summary>
        private static bool TryFindPortalByTag(
            string tag,
            out Vector3 pos,
            out Quaternion rot
        )
        {
            pos = Vector3.zero;
            rot = Quaternion.identity;

            if (string.IsNullOrEmpty(tag))
                return false;

            if (ZDOMan.instance == null)
                return false;

            // Vanilla/Jotunn portal piece prefab name. Do not change this unless
            // your placed household portal piece prefab is definitely different.
            int portalHash = "portal_wood".GetStableHashCode();

            var portals = ZDOMan.instance.GetPortals();
            if (portals == null)
                return false;

            foreach (var list in portals.Values)
            {
                if (list == null)
                    continue;

                for (int i = 0; i < list.Count; i++)
                {
                    var z = list[i];
                    if (z == null)
                        continue;

                    // Only ZDOs of the portal_wood prefab count. Other portal types with a
                    // matching tag are skipped.
                    if (z.GetPrefab() != portalHash)
                        continue;

                    // Never warp back to a VH household portal.
                    if (z.GetBool("vh_household_portal", false))
                        continue;

                    // Ordinal and case-insensitive, so a portal tagged "stormwind (blue team)"
                    // matches a configured "Stormwind (Blue Team)".
                    if (!string.Equals(
                            z.GetString("tag", ""),
                            tag,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Position and rotation come straight from the ZDO, so a target portal can be
                    // found even when it is not loaded nearby.
                    pos = z.GetPosition();
                    rot = z.GetRotation();

                    // Offset so the player stands at the portal doorway,
                    // not spawns inside the portal ring.
                    pos += rot * Vector3.forward * 0.5f + Vector3.up * 0.5f;

                    return true;
                }
            }

            return false;
        }

        private void HideVanillaVisuals()
        {
            try
            {
                // The true argument includes inactive children, so disabled parts of the vanilla
                // model are hidden as well.
                Renderer[] renderers = GetComponentsInChildren<Renderer>(true);

                for (int i = 0; i < renderers.Length; i++)
                {
                    if (renderers[i] == null) continue;
                    if (IsCustomVisual(renderers[i].transform)) continue;
                    renderers[i].enabled = false;
                }

                Light[] lights = GetComponentsInChildren<Light>(true);

                for (int i = 0; i < lights.Length; i++)
                {
                    if (lights[i] == null) continue;
                    if (IsCustomVisual(lights[i].transform)) continue;
                    lights[i].enabled = false;
                }
            }
            catch (Exception ex)
            {
                // Any exception only logs a warning. Some vanilla renderers may then stay visible.
                Plugin.Log.LogWarning($"HouseholdSortingPortal: HideVanillaVisuals failed: {ex.Message}");
            }
        }

        private bool IsCustomVisual(Transform candidate)
        {
            // Transform.IsChildOf also returns true for the root itself. A null _visualRoot makes
            // every candidate count as vanilla.
            return _visualRoot != null && (candidate == _visualRoot || candidate.IsChildOf(_visualRoot));
        }
    }
}
