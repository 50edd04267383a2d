/*
 * A component on each household chest. On the client that owns the chest it writes a flag to the
 * chest's networked ZDO. On every client, pressing F while looking at the chest within 5 units
 * shows a message and a pet effect above it, at most once per second. The effect is made locally
 * and is not sent over the network.
 */
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimHouseholds.Chest
{
    public class HouseholdChestMarker : MonoBehaviour
    {
        private const KeyCode PetKey = KeyCode.F;
        private const float PetRange = 5f;
        private const float PetCooldown = 1f;
        private const float PetEffectHeight = 1.5f;
        private const string PetEffectPrefabName = "fx_boar_pet";
        /// <summary>
        /// Starts far in the past so the first press is never held back by the cooldown.
        /// </summary>
        private float _lastPetTime = -999f;
        private ZNetView? _nview;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            if (_nview == null)
                return;

            // Only the owner writes the flag, so one peer sets it and the others receive it
            // through the ZDO.
            if (!_nview.IsOwner())
                return;

            // Mark this chest on its ZDO.
            var zdo = _nview.GetZDO();
            zdo?.Set("vh_household_chest", true);
        }

        private void Update()
        {
            if (!Input.GetKeyDown(PetKey))
                return;
            // Compared in Time.time seconds: with a cooldown of 1, a press 0.4 s after the last
            // one is ignored.
            if (Time.time - _lastPetTime < PetCooldown)
                return;
            if (!IsTargetedByLocalPlayer())
                return;

            _lastPetTime = Time.time;
            ShowPetFeedback();
        }

        private bool IsTargetedByLocalPlayer()
        {
            if (Player.m_localPlayer == null)
                return false;
            var cam = Camera.main;
            if (cam == null)
                return false;

            // The ray starts at the camera, not the player, and stops at the first collider hit
            // within range, so anything closer in view blocks it.
            if (!Physics.Raycast(cam.transform.position, cam.transform.forward,
                out var hit, PetRange))
                return false;

            // GetComponentInParent lets the chest's child colliders count. Comparing with this
            // means only the chest in view responds when several are loaded.
            return hit.collider != null &&
                   hit.collider.GetComponentInParent<HouseholdChestMarker>() == this;
        }

        private void ShowPetFeedback()
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "*Licks you*");

            if (ZNetScene.instance == null)
                return;

            // Resolve the game's boar pet FX from the prefab registry.
            var petEffectPrefab = ZNetScene.instance.GetPrefab(PetEffectPrefabName);
            if (petEffectPrefab == null)
            {
                Plugin.Log.LogWarning("HouseholdChest: vanilla pet effect '" + PetEffectPrefabName + "' was not found.");
                return;
            }

            // Inline EffectList draws it above the chest as local feedback.
            var effects = new EffectList();
            effects.m_effectPrefabs = new[]
            {
                new EffectList.EffectData
                {
                    m_prefab = petEffectPrefab,
                    m_enabled = true,
                    m_variant = -1,
                    m_attach = false,
                    m_follow = false
                }
            };
            // Placed 1.5 units above the chest's pivot, with no rotation.
            effects.Create(transform.position + Vector3.up * PetEffectHeight,
                Quaternion.identity);
        }
    }
}
